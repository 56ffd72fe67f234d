/*
 * Wires the application by hand at startup, with no container. One instance of each service is
 * built and shared, so the site selector and both request models use the same folder picker,
 * database interactor, key reader, licence server and updater. The two request models also share
 * the default weak-reference messenger. The window gets the site selection model as its data
 * context.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using LicenseKey.Common;
using LicenseUpdater.Business;
using LicenseUpdater.Business.Database;
using LicenseUpdater.Business.Dialogs;
using LicenseUpdater.Business.LicenseServer;
using LicenseUpdater.Models;

namespace LicenseUpdater;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var messenger = WeakReferenceMessenger.Default;
        var folderPicker = new FolderPicker();
        var databaseInteractor = new DatabaseInteractor();
        var licenseKeyReader = new LicenseKeyReader();
        var licenseServer = new LicenseServer(new LicensingServiceJwtInteractor(new EmbeddedResources()));
        // Written with Business. in front because, inside the LicenseUpdater namespace, a bare
        // LicenseUpdater names the namespace rather than the class.
        var licenseUpdater = new Business.LicenseUpdater(databaseInteractor, licenseServer, new SystemTimeProvider(), licenseKeyReader, folderPicker);

        var siteSelectionModel = new SiteSelectionModel(
            new SettingsManager<AppSettings>(),
            new SiteSelector(folderPicker, new ConnectionStringParser(), databaseInteractor, licenseKeyReader),
            new ToolVersionReader(),
            new ManualRequestModel(licenseUpdater, messenger),
            new AutomaticRequestModel(licenseUpdater, licenseServer, messenger));

        new MainWindow { DataContext = siteSelectionModel }.Show();
    }
}
