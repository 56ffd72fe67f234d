/*
 * Version description of a site, set only at creation; strings default to empty, not null.
 */
namespace LicenseUpdater.Business.Database;

public record SiteVersion
{
    public string VersionName { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public long Build { get; init; }
    public string FullVersion { get; init; } = "";
}
