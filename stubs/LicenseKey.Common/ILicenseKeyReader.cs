using LicenseKey.Common.Models;

namespace LicenseKey.Common.Interfaces;

public interface ILicenseKeyReader
{
    SerializableLicenseKeyDetails? Decode(string licenseKey);
}
