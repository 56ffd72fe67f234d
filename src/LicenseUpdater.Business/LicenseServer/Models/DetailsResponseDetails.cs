/*
 * Immutable details for one site: optional last-modified date, install flag, license details and
 * request id.
 */
using LicenseKey.Common.Models;

namespace LicenseUpdater.Business.LicenseServer.Models;

public record DetailsResponseDetails(ulong SiteId, DateTime? LastModifiedDate, bool CanInstall,
    SerializableLicenseKeyDetails LicenseDetails, Guid RequestId);
