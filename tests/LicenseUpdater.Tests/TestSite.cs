using LicenseKey.Common;
using LicenseUpdater.Business;
using LicenseUpdater.Business.Database;
using LicenseUpdater.Business.Dialogs.Interfaces;
using LicenseUpdater.Business.LicenseServer;
using System.Net;
using System.Net.Sockets;

namespace LicenseUpdater.Tests;

/// <summary>
/// A temporary site folder and the real classes joined as the program joins them.
/// Only the folder picker, a WPF dialog in the program, answers for the test.
/// </summary>
public sealed class TestSite : IDisposable, IFolderPicker
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("obverel-site-").FullName;

    /// <summary>What the folder picker answers; null is a cancelled dialog.</summary>
    public string? PickedPath { get; set; }

    public SiteSelector Selector => new(this, new ConnectionStringParser(), new DatabaseInteractor(), new LicenseKeyReader());

    public Business.LicenseUpdater Updater => new(new DatabaseInteractor(), LicenseServer, new SystemTimeProvider(), new LicenseKeyReader(), this);

    public static LicenseServer LicenseServer => new(new LicensingServiceJwtInteractor(new EmbeddedResources()));

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void WriteWebConfig(string connectionName, string connectionString)
    {
        Directory.CreateDirectory(Path.Combine(Folder, "core"));
        File.WriteAllText(Path.Combine(Folder, "core", "web.config"),
            $"""<configuration><connectionStrings><add name="{connectionName}" connectionString="{connectionString}" /></connectionStrings></configuration>""");
    }

    public string? OpenWebsiteFolder() => PickedPath;

    public string? CreateRequestFile(string siteId) => PickedPath;

    public string? OpenResponseFile(string siteId) => PickedPath;

    public void Dispose() => Directory.Delete(Folder, true);
}
