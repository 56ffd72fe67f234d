/*
 * Settings record carrying the path of the selected site folder.
 */
namespace LicenseUpdater.Business;

public record AppSettings(string SelectedSiteFolder)
{
}
