/*
 * Reads a site's database connection string from the `core/web.config` under a chosen folder. It
 * returns the string as response data, or an error entry when the config file is missing or lacks
 * the named entry.
 */
using LicenseUpdater.Business.Interfaces;
using ServiceLayer;
using System.Configuration;

namespace LicenseUpdater.Business;

public class ConnectionStringParser : IConnectionStringParser
{
    /// <summary>
    /// Name of the connection string entry looked up in the config file's `connectionStrings`
    /// section.
    /// </summary>
    private const string _connectionStringName = "ObveRel-Database";

    public ServiceLayerResponse<string> ReadFromCoreWebConfig(string folderPath)
    {
        var webConfigPath = Path.Combine(folderPath, "core", "web.config");
        if (!File.Exists(webConfigPath))
        {
            return new ServiceLayerResponse<string>().AddInfo(InformationType.Error, "Not a valid Obverel Site");
        }

        // Opening the mapped file with the exe-configuration API lets an arbitrary web.config be
        // read without hosting it in a web application.
        var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = webConfigPath };
        var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
        // `OfType` is needed because the collection is non-generic, and this check avoids relying
        // on the indexer's behaviour for a missing name.
        if (config.ConnectionStrings.ConnectionStrings.OfType<ConnectionStringSettings>().Any(m => m.Name == _connectionStringName))
        {
            return new(config.ConnectionStrings.ConnectionStrings[_connectionStringName].ConnectionString);
        }

        return new ServiceLayerResponse<string>().AddInfo(InformationType.Error, "No connection string found");
    }
}
