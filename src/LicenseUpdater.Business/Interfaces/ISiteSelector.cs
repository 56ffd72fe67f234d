/*
 * Picks a site, then goes from folder path to connection string to site details, each step wrapped
 * in a ServiceLayerResponse.
 */
using ServiceLayer;

namespace LicenseUpdater.Business.Interfaces;

public interface ISiteSelector
{
    Task<string> SelectSite();

    Task<ServiceLayerResponse<SiteSelectionResponse>> RetrieveConnectionString(string folderPath);

    Task<ServiceLayerResponse<SiteDetails>> RetrieveSiteDetails(string connectionString);
}
