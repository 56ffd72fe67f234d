/*
 * Declares the asynchronous database work on a site: reading its version, remaining agent licences
 * and parameters, writing a new licence, and two bulk user-type updates. Every call is handed the
 * connection string, since the interface holds none.
 */
using ServiceLayer;

namespace LicenseUpdater.Business.Database.Interfaces;

public interface IDatabaseInteractor
{
    Task<ServiceLayerResponse<SiteVersion>> GetSiteVersion(string connectionString);

    Task<ServiceLayerResponse> UpdateLicense(string connectionString, string siteId, string newKey, string upgradeToken, string signedResponse);

    Task<ServiceLayerResponse<int>> GetAgentLicensesLeft(string connectionString);

    Task<ServiceLayerResponse<SiteParameters>> GetSiteInformation(string connectionString);

    Task<ServiceLayerResponse> UpdateUserTypeIDForAllNonSysAdminUsersToAgentUserTypeID(string connectionString);

    Task<ServiceLayerResponse> UpdateUserTypeIDForAllTemplatesToEndUserTypeID(string connectionString);
}
