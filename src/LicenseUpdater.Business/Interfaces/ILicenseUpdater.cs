/*
 * Declares the licence update steps: an online authorization done in one call, and the separate
 * manual steps of saving a request, parsing a response and applying a key.
 */
using LicenseKey.Common.Models;
using LicenseUpdater.Business.LicenseServer.Models;
using ServiceLayer;

namespace LicenseUpdater.Business.Interfaces;

public interface ILicenseUpdater
{
    Task<ServiceLayerResponse> GetNewAuthorization(string connectionString, ulong siteId, LicenseKeyDetails existingKeyDetails, string existingKey, string version, Guid? upgradeToken);

    Task<ServiceLayerResponse> SaveAuthorizationRequest(ulong siteId, string existingKey, string version, Guid? upgradeToken);

    Task<ServiceLayerResponse<ParsedManualAuthorizeResponse>> ParseManualResponse(string connectionString, ulong siteId);

    /// <summary>
    /// Unlike the other methods, takes the site id as a string and requires an upgrade token rather
    /// than an optional one.
    /// </summary>
    Task<ServiceLayerResponse> ApplyManualLicense(string connectionString, string siteId, LicenseKeyDetails existingKey, LicenseKeyDetails newKeyDetails, string newKey, Guid upgradeToken, string signedResponse);
}
