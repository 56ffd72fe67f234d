/*
 * Guides the choice of a site. `SelectSite` asks for a folder, `RetrieveConnectionString` reads
 * that folder's connection string and checks the database build, and `RetrieveSiteDetails` loads
 * the stored license state. The retrieve methods gather error entries while still attaching
 * whatever data they obtained, so the caller can show partial results and decide whether to
 * continue.
 */
using LicenseKey.Common.Interfaces;
using ServiceLayer;
using LicenseUpdater.Business.Interfaces;
using LicenseUpdater.Business.Database.Interfaces;
using LicenseUpdater.Business.Database;
using LicenseUpdater.Business.Dialogs.Interfaces;

namespace LicenseUpdater.Business;

public class SiteSelector : ISiteSelector
{
    private readonly IFolderPicker _folderPicker;
    private readonly IConnectionStringParser _connectionStringParser;
    private readonly IDatabaseInteractor _databaseInteractor;
    private readonly ILicenseKeyReader _licenseKeyReader;
    /// <summary>
    /// Together with the lowest build, this forms an inclusive range; builds outside it are
    /// reported as incompatible.
    /// </summary>
    private const long _greatestValidBuild = 841215432;
    private const int _lowestValidBuild = 5352;
    public SiteSelector(IFolderPicker folderPicker, IConnectionStringParser connectionStringParser, IDatabaseInteractor databaseInteractor, ILicenseKeyReader licenseKeyReader)
    {
        _folderPicker = folderPicker;
        _connectionStringParser = connectionStringParser;
        _databaseInteractor = databaseInteractor;
        _licenseKeyReader = licenseKeyReader;
    }

    public Task<string> SelectSite()
    {
        // A cancelled picker yields an empty string rather than null.
        return Task.FromResult(_folderPicker.OpenWebsiteFolder() ?? "");
    }

    public async Task<ServiceLayerResponse<SiteSelectionResponse>> RetrieveConnectionString(string folderPath)
    {
        var response = new ServiceLayerResponse<SiteSelectionResponse>();
        var connectionResult = _connectionStringParser.ReadFromCoreWebConfig(folderPath);
        if (connectionResult.HasErrors())
        {
            // The folder path is still returned, with empty connection string and version, so the
            // caller can show which folder failed.
            return response.AddInfo(connectionResult.Information).AddData(new(folderPath, "", ""));
        }

        var serverVersionResponse = await _databaseInteractor.GetSiteVersion(connectionResult.Data);
        if (serverVersionResponse.HasErrors())
        {
            response.AddInfo(serverVersionResponse.Information);
        }
        else if (serverVersionResponse.Data.Build < _lowestValidBuild || serverVersionResponse.Data?.Build > _greatestValidBuild)
        {
            response.AddInfo(InformationType.Error, "Selected site is on incompatible version " + serverVersionResponse.Data?.DisplayName);
        }

        // Data is attached even after a version error, with the version empty when unavailable.
        // The error entries are the signal not to proceed.
        return response.AddData(new SiteSelectionResponse(folderPath, connectionResult.Data, serverVersionResponse?.Data?.FullVersion ?? ""));
    }

    public async Task<ServiceLayerResponse<SiteDetails>> RetrieveSiteDetails(string connectionString)
    {
        ServiceLayerResponse<SiteDetails> response = new();
        var siteDetailsResponse = await _databaseInteractor.GetSiteInformation(connectionString);
        // Both queries run regardless of the first one's outcome, so both failures can be reported
        // together.
        var licensesLeftResponse = await _databaseInteractor.GetAgentLicensesLeft(connectionString);
        if (siteDetailsResponse.HasErrors())
        {
            response.AddInfo(siteDetailsResponse.Information);
        }
        if (licensesLeftResponse.HasErrors())
        {
            response.AddInfo(licensesLeftResponse.Information);
        }

        if (siteDetailsResponse?.Data is { } siteDetails && licensesLeftResponse is not null)
        {
            var agentsLeft = licensesLeftResponse.Data;
            try
            {
                // Decoding can throw for a malformed stored key, which is caught below.
                var decodedKey = _licenseKeyReader.Decode(siteDetails.LicenseKey);

                response.AddData(new SiteDetails(siteDetails.SiteId, siteDetails.UpgradeToken, agentsLeft, siteDetails.LicenseKey, decodedKey));
            }
            catch (Exception ex)
            {
                response.AddInfo(InformationType.Error, "Unable to decode existing license: " + ex.Message);
                // On a decode failure the site id, token and agents left are kept, but the key is
                // blanked and its decoded details are null.
                response.AddData(new SiteDetails(siteDetails.SiteId, siteDetails.UpgradeToken, agentsLeft, "", null));
            }
        }
        return response;
    }
}
