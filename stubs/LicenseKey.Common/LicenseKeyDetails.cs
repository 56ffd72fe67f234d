namespace LicenseKey.Common.Models;

public class LicenseKeyDetails
{
    public bool IsTeam { get; set; }

    public int AgentsCount { get; set; }
}

public class SerializableLicenseKeyDetails : LicenseKeyDetails
{
}
