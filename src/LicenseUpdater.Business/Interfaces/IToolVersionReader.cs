/*
 * Reports the version of this tool as a string.
 */
namespace LicenseUpdater.Business.Interfaces;

public interface IToolVersionReader
{
    string GetCurrentVersion();
}
