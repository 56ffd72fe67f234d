/*
 * Details request naming site ids by number, with new version, request id and request time.
 */
namespace LicenseUpdater.Business.LicenseServer.Models;

public record LicenseServerDetailsRequest(IEnumerable<ulong> SiteIds, string NewVersion, Guid RequestId,
    DateTimeOffset RequestedAt);
