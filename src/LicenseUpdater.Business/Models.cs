/*
 * Records for a site's licensing state and a selected site's folder, connection string and
 * version. Omitted LicenseKey defaults to empty, and KeyDetails to null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LicenseKey.Common.Models;

namespace LicenseUpdater.Business;

public record SiteDetails
(
    string SiteId,
    string UpgradeToken,
    int AgentLicensesLeft,
    string LicenseKey = "",
    LicenseKeyDetails KeyDetails = null
);

public record SiteSelectionResponse(string Folder, string ConnectionString, string Version);
