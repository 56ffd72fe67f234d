using System.Text;
using System.Text.Json;

namespace LicenseUpdater.Tests;

public class ManualRenewalTests
{
    [Fact]
    public async Task SaveRequestWritesTheRequestWhereThePickerPoints()
    {
        using var site = new TestSite();
        var token = Guid.NewGuid();

        await site.Updater.SaveAuthorizationRequest(42, "the-key", "11.2", token);
        Assert.Empty(Directory.GetFiles(site.Folder));

        site.PickedPath = Path.Combine(site.Folder, "obverel-license-request-42.json");
        await site.Updater.SaveAuthorizationRequest(42, "the-key", "11.2", token);

        var request = JsonDocument.Parse(File.ReadAllText(site.PickedPath)).RootElement;
        Assert.Equal(42UL, request.GetProperty("site").GetProperty("siteId").GetUInt64());
        Assert.Equal("the-key", request.GetProperty("site").GetProperty("licenseKey").GetString());
        Assert.Equal(token, request.GetProperty("site").GetProperty("token").GetGuid());
        Assert.Equal("11.2", request.GetProperty("newVersion").GetString());
        Assert.NotEqual(Guid.Empty, request.GetProperty("requestId").GetGuid());
    }

    [Fact]
    public async Task LoadResponseNeedsAFile()
    {
        using var site = new TestSite();

        var response = await site.Updater.ParseManualResponse("", 42);

        Assert.Equal("No activation file selected.", Assert.Single(response.Information).Description);
    }

    [Fact]
    public async Task LoadResponseRefusesAnAuthorizationThatTheLicensingServerDidNotSign()
    {
        using var site = new TestSite();
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var forged = Part("""{"alg":"RS256","typ":"JWT"}""") + "." +
            Part($$"""{"LicenseKey":"a-key","Token":"{{Guid.NewGuid()}}","RequestId":"{{Guid.NewGuid()}}"}""") + "." +
            Part(new string('x', 256));
        site.PickedPath = Path.Combine(site.Folder, "obverel-license-42.json");
        File.WriteAllText(site.PickedPath, JsonSerializer.Serialize(new { authorization = forged }));

        var response = await site.Updater.ParseManualResponse("", 42);

        Assert.Null(response.Data);
        Assert.Equal("Unable to validate licensing service authorization response.", Assert.Single(response.Information).Description);
    }
}
