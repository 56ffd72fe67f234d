/*
 * Batch authorization request covering many sites, stamped with new version, request id and
 * request time.
 */
namespace LicenseUpdater.Business.LicenseServer.Models;

public record LicenseServerAuthorizationRequest(IEnumerable<LicenseServerAuthorizeSite> Sites, string NewVersion,
    Guid RequestId, DateTimeOffset RequestedAt);
