/*
 * Reports the running assembly's version as display text.
 */
using System.Reflection;
using LicenseUpdater.Business.Interfaces;

namespace LicenseUpdater.Business;

public class ToolVersionReader : IToolVersionReader
{
    public string GetCurrentVersion()
    {
        var version = Assembly.GetExecutingAssembly()?.GetName()?.Version ?? new Version("1.0");
        return version.Revision != 0 ? $"v{version}" : "In Development";
    }
}
