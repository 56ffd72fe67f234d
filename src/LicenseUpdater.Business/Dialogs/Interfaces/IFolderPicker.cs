/*
 * Dialog operations that each return a chosen folder or file path, or null.
 */
namespace LicenseUpdater.Business.Dialogs.Interfaces;

public interface IFolderPicker
{
    string? OpenWebsiteFolder();

    string? CreateRequestFile(string siteId);

    string? OpenResponseFile(string siteId);
}
