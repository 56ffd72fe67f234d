/*
 * Carries a single string, the signed details from the license server.
 */
namespace LicenseUpdater.Business.LicenseServer.Models;

public record LicenseServerDetailsResponse(string SignedDetails);
