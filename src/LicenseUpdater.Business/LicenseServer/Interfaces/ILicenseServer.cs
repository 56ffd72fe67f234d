/*
 * Licence server calls: fetching a new authorization or new licence details online, both
 * cancellable, and synchronously parsing an already signed authorization string for an optional
 * request id. Each result comes wrapped in a ServiceLayerResponse.
 */
using LicenseUpdater.Business.LicenseServer.Models;
using ServiceLayer;

namespace LicenseUpdater.Business.LicenseServer.Interfaces;

public interface ILicenseServer
{
    Task<ServiceLayerResponse<CombinedAuthorizeResponse>> GetNewAuthorization(LicenseServerAuthorizationRequest request, CancellationToken cancellationToken = default);

    ServiceLayerResponse<CombinedAuthorizeResponse> ParseAuthorizationResponse(Guid? requestId, string signedAuthorization);

    Task<ServiceLayerResponse<DetailsResponseDetails>> GetNewDetails(LicenseServerDetailsRequest request, CancellationToken cancellationToken = default);
}
