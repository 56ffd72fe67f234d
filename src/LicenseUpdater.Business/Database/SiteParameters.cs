/*
 * Holds the three site values GetSiteInformation reads; SiteId and UpgradeToken may be null.
 */
namespace LicenseUpdater.Business.Database;

public record SiteParameters(string LicenseKey, string SiteId, string UpgradeToken);
