/*
 * Decodes encoded JWT strings into authorize or details response models, returned directly rather
 * than wrapped in a ServiceLayerResponse.
 */
using LicenseUpdater.Business.LicenseServer.Models;

namespace LicenseUpdater.Business.LicenseServer.Interfaces;

public interface ILicensingServiceJwtInteractor
{
    AuthorizeResponseDetails GetDecodedAuthorizeResponse(string encodedJwt);

    DetailsResponseDetails GetDecodedDetailsResponse(string encodedJwt);
}
