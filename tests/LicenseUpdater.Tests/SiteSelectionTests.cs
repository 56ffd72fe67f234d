using LicenseUpdater.Business;

namespace LicenseUpdater.Tests;

public class SiteSelectionTests
{
    [Fact]
    public async Task FolderWithoutWebConfigIsNotASite()
    {
        using var site = new TestSite();

        var response = await site.Selector.RetrieveConnectionString(site.Folder);

        Assert.Equal("Not a valid Obverel Site", Assert.Single(response.Information).Description);
        Assert.Equal(site.Folder, response.Data?.Folder);
    }

    [Fact]
    public void WebConfigGivesTheSiteConnectionStringOnly()
    {
        using var site = new TestSite();
        var parser = new ConnectionStringParser();

        site.WriteWebConfig("Other-Database", "Server=elsewhere");
        Assert.Equal("No connection string found", Assert.Single(parser.ReadFromCoreWebConfig(site.Folder).Information).Description);

        site.WriteWebConfig("ObveRel-Database", "Server=127.0.0.1,1433;Database=Obverel");
        Assert.Equal("Server=127.0.0.1,1433;Database=Obverel", parser.ReadFromCoreWebConfig(site.Folder).Data);
    }

    [Fact]
    public void SettingsRememberTheSiteFolder()
    {
        var appData = Directory.CreateTempSubdirectory("obverel-appdata-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);

        Assert.Null(new SettingsManager<AppSettings>().LoadSettings());
        new SettingsManager<AppSettings>().SaveSettings(new AppSettings("/sites/obverel"));

        Assert.Equal("/sites/obverel", new SettingsManager<AppSettings>().LoadSettings()?.SelectedSiteFolder);
        Directory.Delete(appData, true);
    }
}
