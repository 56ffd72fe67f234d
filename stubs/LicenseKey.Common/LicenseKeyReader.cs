// Stand-in for the maker's LicenseKey.Common library, which no package registry serves.
// Its key format is its own: base64 of the details' JSON, e.g. base64 of {"IsTeam":false,"AgentsCount":10}.
// Anything else throws (bad base64 or JSON) or gives null, which the callers already handle.
// It verifies nothing: the check that a new key is genuine is the signed authorization that the project verifies.
using System.Text;
using System.Text.Json;
using LicenseKey.Common.Interfaces;
using LicenseKey.Common.Models;

namespace LicenseKey.Common;

public class LicenseKeyReader : ILicenseKeyReader
{
    public SerializableLicenseKeyDetails? Decode(string licenseKey)
        => JsonSerializer.Deserialize<SerializableLicenseKeyDetails>(Encoding.UTF8.GetString(Convert.FromBase64String(licenseKey)));
}
