using LicenseKey.Common.Models;
using LicenseUpdater.Business.Database;
using Microsoft.Data.Sqlite;
using SqlServer;

namespace LicenseUpdater.Tests;

/// <summary>Choosing a site and applying a licence, which read or write the site's database, against the SQL Server stand-in.</summary>
public sealed class SiteDatabaseTests : IDisposable
{
    private readonly TestSite _site = new();
    private readonly TdsServer _server;
    private readonly string _connectionString;

    public SiteDatabaseTests()
    {
        _server = new TdsServer(0, Path.Combine(_site.Folder, "site.db"));
        _connectionString = $"Server=127.0.0.1,{_server.Port};Database=Obverel;User Id=sa;Password=stand-in;Pooling=false";
        _site.WriteWebConfig("ObveRel-Database", _connectionString);
    }

    private object? Sql(string sql)
    {
        using var database = new SqliteConnection($"Data Source={Path.Combine(_site.Folder, "site.db")};Pooling=false");
        database.Open();
        using var command = database.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    [Fact]
    public async Task SelectingASiteReadsItsVersionAndDetails()
    {
        var site = await _site.Selector.RetrieveConnectionString(_site.Folder);

        Assert.Empty(site.Information);
        Assert.Equal(_connectionString, site.Data?.ConnectionString);
        Assert.Equal("11.2.40000000", site.Data?.Version);

        var details = await _site.Selector.RetrieveSiteDetails(_connectionString);

        Assert.Empty(details.Information);
        Assert.Equal("1001", details.Data?.SiteId);
        Assert.Equal("6f1c2a8e-3b4d-4e5f-8a9b-0c1d2e3f4a5b", details.Data?.UpgradeToken);
        Assert.Equal(10 - 3, details.Data?.AgentLicensesLeft);
        Assert.Equal(10, details.Data?.KeyDetails.AgentsCount);
        Assert.False(details.Data?.KeyDetails.IsTeam);
    }

    [Theory]
    [InlineData(5351)]
    [InlineData(841215433)]
    public async Task SiteOnAnIncompatibleVersionIsRefused(long build)
    {
        Sql($"INSERT INTO Versions (VersionName, FromVersion, BuildNbr, Variant) VALUES ('x', 'Obverel x', {build}, 'x.{build}')");

        var site = await _site.Selector.RetrieveConnectionString(_site.Folder);

        Assert.Equal("Selected site is on incompatible version Obverel x", Assert.Single(site.Information).Description);
    }

    [Fact]
    public async Task KeyThatDoesNotDecodeKeepsTheOtherDetails()
    {
        Sql("UPDATE Parameters SET ParameterValue = 'not a key' WHERE Parameter = 'LicenseKey'");

        var details = await _site.Selector.RetrieveSiteDetails(_connectionString);

        Assert.Contains(details.Information, i => i.Description.StartsWith("Unable to decode existing license: "));
        Assert.Equal("1001", details.Data?.SiteId);
        Assert.Null(details.Data?.KeyDetails);
    }

    [Theory]
    [InlineData(35103265, null)]
    [InlineData(35103266, "ObverelInstallationProcess")]
    public async Task ApplyWritesTheNewLicense(long build, string? modifiedBy)
    {
        Sql($"INSERT INTO Versions (VersionName, FromVersion, BuildNbr, Variant) VALUES ('x', 'x', {build}, 'x')");
        Sql("DELETE FROM Parameters WHERE Parameter = 'SiteID'");
        var token = Guid.NewGuid();

        // The decoded key is handed in, as the program does once the response's authorization has verified.
        var response = await _site.Updater.ApplyManualLicense(_connectionString, "2002", new LicenseKeyDetails { AgentsCount = 10 },
            new LicenseKeyDetails { AgentsCount = 20 }, "new-key", token, "signed-response");

        Assert.Empty(response.Information);
        Assert.Equal("2002", Sql("SELECT ParameterValue FROM Parameters WHERE Parameter = 'SiteID'"));
        Assert.Equal("new-key", Sql("SELECT ParameterValue FROM Parameters WHERE Parameter = 'LicenseKey'"));
        Assert.Equal(token.ToString(), Sql("SELECT ParameterValue FROM Parameters WHERE Parameter = 'UpgradeToken'"));
        Assert.Equal("signed-response", Sql("SELECT ParameterValue FROM Parameters WHERE Parameter = 'SignedResponse'"));
        Assert.Equal(modifiedBy, Sql("SELECT ModifiedBy FROM Parameters WHERE Parameter = 'LicenseKey'") as string);
    }

    [Theory]
    [InlineData(false, true, "1,1,1,1,2,3")]
    [InlineData(true, false, "1,1,2,2,2,3")]
    public async Task ChangingBetweenTeamAndNonTeamMovesUsers(bool wasTeam, bool isTeam, string userTypes)
    {
        await _site.Updater.ApplyManualLicense(_connectionString, "1001", new LicenseKeyDetails { IsTeam = wasTeam },
            new LicenseKeyDetails { IsTeam = isTeam }, "new-key", Guid.NewGuid(), "signed-response");

        Assert.Equal(userTypes, Sql("SELECT group_concat(UserTypeID) FROM (SELECT UserTypeID FROM Users ORDER BY UserID)"));
    }

    [Fact]
    public async Task DatabaseThatCannotBeReachedGivesAnError()
    {
        var response = await new DatabaseInteractor().GetSiteVersion($"Server=127.0.0.1,{TestSite.FreePort()};Connect Timeout=5;Pooling=false");

        Assert.True(response.HasErrors());
    }

    public void Dispose()
    {
        _server.Dispose();
        _site.Dispose();
    }
}
