/*
 * Turns a site folder path into a connection string wrapped in a ServiceLayerResponse.
 */
using ServiceLayer;

namespace LicenseUpdater.Business.Interfaces;

public interface IConnectionStringParser
{
    ServiceLayerResponse<string> ReadFromCoreWebConfig(string folderPath);
}
