/*
 * Pairs parsed authorization details with the raw token string, kept side by side.
 */
namespace LicenseUpdater.Business.LicenseServer.Models;

public record CombinedAuthorizeResponse(AuthorizeResponseDetails Parsed, string RawToken);
