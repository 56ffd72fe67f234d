/*
 * Groups license key details, parsed authorize details and a raw token string in one record.
 */
using LicenseKey.Common.Models;

namespace LicenseUpdater.Business.LicenseServer.Models;

public record ParsedManualAuthorizeResponse(SerializableLicenseKeyDetails LicenseDetails, AuthorizeResponseDetails Parsed, string RawToken);
