/*
 * Single-site form of the batch authorization request, holding one site instead of a sequence.
 */
namespace LicenseUpdater.Business.LicenseServer.Models;

public record LicenseServerAuthorizeSiteRequest(LicenseServerAuthorizeSite Site, string NewVersion, Guid RequestId,
    DateTimeOffset RequestedAt);
