/*
 * Wraps a single signed authorization string; as a record it compares by value.
 */
namespace LicenseUpdater.Business.LicenseServer.Models;

public record LicenseServerAuthorizationResponse(string SignedAuthorization);
