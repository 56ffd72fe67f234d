/*
 * Renews a site's license either online through the license server or manually through request and
 * response files that the user moves by hand. Both paths end in `UpdateLicense`. It first adjusts
 * user types in the database when the license's team flag changes, then stores the new key,
 * upgrade token and signed response. The manual path runs in order: `SaveAuthorizationRequest`
 * writes the request, `ParseManualResponse` reads and decodes the answer without touching the
 * database, and `ApplyManualLicense` commits it.
 */
using LicenseKey.Common.Interfaces;
using LicenseKey.Common.Models;
using LicenseUpdater.Business.Database;
using LicenseUpdater.Business.Database.Interfaces;
using LicenseUpdater.Business.Dialogs.Interfaces;
using LicenseUpdater.Business.Interfaces;
using LicenseUpdater.Business.LicenseServer.Interfaces;
using LicenseUpdater.Business.LicenseServer.Models;
using ServiceLayer;
using System.IO;
using System.Text.Json;

namespace LicenseUpdater.Business;

public class LicenseUpdater : ILicenseUpdater
{
    private readonly IDatabaseInteractor _databaseInteractor;
    private readonly ILicenseServer _licensingServer;
    private readonly ITimeProvider _timeProvider;
    private readonly ILicenseKeyReader _licenseKeyReader;
    private readonly IFolderPicker _folderPicker;
    /// <summary>
    /// Camel-case names apply both when writing request files and when matching properties in
    /// response files. Default-valued properties, such as a null upgrade token, are left out of the
    /// written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonSerializerOptions = new JsonSerializerOptions
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Shape of the manual request file: one site with the same fields the online request sends,
    /// the target version, a fresh request id and a timestamp.
    /// </summary>
    private record ManualAuthorizationRequest(LicenseServerAuthorizeSite Site, string NewVersion, Guid RequestId, DateTimeOffset RequestedAt);

    /// <summary>
    /// A response file is expected to hold one `authorization` property containing the signed
    /// authorization text.
    /// </summary>
    private record LicenseAuthorizationResponse(string Authorization);

    public LicenseUpdater(IDatabaseInteractor databaseInteractor, ILicenseServer licensingServer, ITimeProvider timeProvider, ILicenseKeyReader licenseKeyReader, IFolderPicker folderPicker)
    {
        _databaseInteractor = databaseInteractor;
        _licensingServer = licensingServer;
        _timeProvider = timeProvider;
        _licenseKeyReader = licenseKeyReader;
        _folderPicker = folderPicker;
    }

    public async Task<ServiceLayerResponse> GetNewAuthorization(string connectionString, ulong siteId, LicenseKeyDetails existingKeyDetails, string existingKey, string version, Guid? upgradeToken)
    {
        try
        {
            // The online request always carries exactly one site, a new random request id and the
            // time from the injected provider.
            var authorizeResponse = await _licensingServer.GetNewAuthorization(new LicenseServerAuthorizationRequest(new[] { new LicenseServerAuthorizeSite(siteId, version, existingKey, upgradeToken) }, version, Guid.NewGuid(), _timeProvider.Now()));

            // When the server gives no data, its response is passed back unchanged so its messages
            // reach the caller.
            if (authorizeResponse?.Data is not { } combinedAuthorization)
            {
                return authorizeResponse;
            }

            // The key is decoded before any database write, so an unreadable key leaves the site
            // untouched.
            var decodedNewKeyModel = _licenseKeyReader.Decode(combinedAuthorization.Parsed.LicenseKey);
            if (decodedNewKeyModel is null)
            {
                return new ServiceLayerResponse<SiteVersion>().AddInfo(InformationType.Error, "Unable to decode new license key.");
            }
            // The site id becomes a string because `UpdateLicense` is shared with the manual path,
            // which already receives it as text.
            return await UpdateLicense(connectionString, siteId.ToString(), existingKeyDetails, decodedNewKeyModel, combinedAuthorization.Parsed.LicenseKey, combinedAuthorization.Parsed.Token, combinedAuthorization.RawToken);
        }
        catch (Exception ex)
        {
            // Network, decode and database exceptions all become a single error entry instead of
            // propagating.
            return new ServiceLayerResponse<SiteVersion>().AddInfo(InformationType.Error, ex.Message);
        }
    }

    public async Task<ServiceLayerResponse> SaveAuthorizationRequest(ulong siteId, string existingKey, string version, Guid? upgradeToken)
    {
        ManualAuthorizationRequest request = new(new LicenseServerAuthorizeSite(siteId, version, existingKey, upgradeToken), version, Guid.NewGuid(), _timeProvider.Now());
        // A null path means no file was chosen. Nothing is written and an empty success response
        // is still returned.
        var filePath = _folderPicker.CreateRequestFile(siteId.ToString());
        if (filePath is not null)
        {
            // This write sits outside any try block, so I/O exceptions reach the caller.
            await File.WriteAllTextAsync(filePath, JsonSerializer.Serialize(request, _jsonSerializerOptions));
        }
        return new ServiceLayerResponse();
    }

    public async Task<ServiceLayerResponse<ParsedManualAuthorizeResponse>> ParseManualResponse(string connectionString, ulong siteId)
    {
        try {
            var filePath = _folderPicker.OpenResponseFile(siteId.ToString());
            if (filePath is null)
            {
                return new ServiceLayerResponse<ParsedManualAuthorizeResponse>().AddInfo(InformationType.Error, "No activation file selected.");
            }
            // If the file deserializes to null, an empty string is handed to the parser so that
            // the parser reports the failure.
            var authorizeResponse = JsonSerializer.Deserialize<LicenseAuthorizationResponse>(await File.ReadAllTextAsync(filePath), _jsonSerializerOptions);
            var combinedAuthorization = _licensingServer.ParseAuthorizationResponse(null, authorizeResponse?.Authorization ?? "");

            if (combinedAuthorization?.Data is not null)
            {
                var decodedNewKeyModel = _licenseKeyReader.Decode(combinedAuthorization.Data.Parsed.LicenseKey);
                if (decodedNewKeyModel is null)
                {
                    return new ServiceLayerResponse<ParsedManualAuthorizeResponse>().AddInfo(InformationType.Error, "Unable to parse license from file.");
                }
                // Only parsed and decoded data is returned here; the caller commits it later
                // through `ApplyManualLicense`.
                return new ServiceLayerResponse<ParsedManualAuthorizeResponse>().AddData(new ParsedManualAuthorizeResponse(decodedNewKeyModel, combinedAuthorization.Data.Parsed, combinedAuthorization.Data.RawToken));
            }
            // Forwards the parser's messages without data.
            return new ServiceLayerResponse<ParsedManualAuthorizeResponse>(combinedAuthorization.Information);
        }
        catch(Exception ex)
        {
            return new ServiceLayerResponse<ParsedManualAuthorizeResponse>().AddInfo(InformationType.Error, ex.Message);
        }
    }

    public Task<ServiceLayerResponse> ApplyManualLicense(string connectionString, string siteId, LicenseKeyDetails existingKey, LicenseKeyDetails newKeyDetails, string newKey, Guid upgradeToken, string signedResponse) 
        => UpdateLicense(connectionString, siteId, existingKey, newKeyDetails, newKey, upgradeToken, signedResponse);

    private async Task<ServiceLayerResponse> UpdateLicense(string connectionString, string siteId, LicenseKeyDetails existingKey, LicenseKeyDetails newKeyDetails, string newKey, Guid upgradeToken, string signedResponse)
    {
        // User types are changed before the key is written. If that change fails, the old key
        // stays in place.
        var usersResponse = await UpdateUsers(newKeyDetails.IsTeam, existingKey.IsTeam, connectionString);
        if (usersResponse.HasErrors())
        {
            return usersResponse;
        }
        // The token is stored in the Guid's default hyphenated text form.
        return await _databaseInteractor.UpdateLicense(connectionString, siteId, newKey, upgradeToken.ToString(), signedResponse);
    }

    /// <summary>
    /// The flags come from each key's `IsTeam` value. For example, old false with new true sets
    /// every non-sysadmin user to the agent type, and old true with new false sets templates to the
    /// end-user type. Equal flags change nothing and return success.
    /// </summary>
    private Task<ServiceLayerResponse> UpdateUsers(bool isNewLicenseProductivityModel, bool wasOldLicenseProductivityModel, string connectionString)
    {
        if (isNewLicenseProductivityModel && !wasOldLicenseProductivityModel)
        {
            return _databaseInteractor.UpdateUserTypeIDForAllNonSysAdminUsersToAgentUserTypeID(connectionString);
        }
        else if (!isNewLicenseProductivityModel && wasOldLicenseProductivityModel)
        {
            return _databaseInteractor.UpdateUserTypeIDForAllTemplatesToEndUserTypeID(connectionString);
        }
        return Task.FromResult(new ServiceLayerResponse());
    }
}
