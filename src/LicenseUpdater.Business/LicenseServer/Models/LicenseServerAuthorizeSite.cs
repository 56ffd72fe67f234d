/*
 * One site's authorization entry: site id, old version, license key and optional Guid token.
 */
namespace LicenseUpdater.Business.LicenseServer.Models;

public record LicenseServerAuthorizeSite(ulong SiteId, string OldVersion, string LicenseKey, Guid? Token);
