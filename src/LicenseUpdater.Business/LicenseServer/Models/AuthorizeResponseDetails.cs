/*
 * Payload decoded from a signed authorization: license key, token and request id.
 */
using System.Text.Json.Serialization;
using LicenseKey.Common.Models;

namespace LicenseUpdater.Business.LicenseServer.Models;

public record AuthorizeResponseDetails(string LicenseKey, Guid Token, Guid RequestId);
