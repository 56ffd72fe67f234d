using LicenseKey.Common.Models;
using LicenseUpdater.Business.LicenseServer.Models;
using LicensingServer;
using ServiceLayer;

namespace LicenseUpdater.Tests;

public sealed class AutomaticRenewalTests : IDisposable
{
    private readonly RefusingLicensingServer _server;

    public AutomaticRenewalTests()
    {
        var port = TestSite.FreePort();
        _server = new RefusingLicensingServer(port);
        Environment.SetEnvironmentVariable("LICENSING_SERVER_URL", $"http://127.0.0.1:{port}");
    }

    [Fact]
    public async Task RenewalShowsTheLicensingServersRefusal()
    {
        using var site = new TestSite();

        var response = await site.Updater.GetNewAuthorization("", 42, new LicenseKeyDetails(), "the-key", "11.2", Guid.NewGuid());

        Assert.Equal(RefusingLicensingServer.Refusal, Assert.Single(response.Information).Description);
        Assert.Null(Assert.IsType<ServiceLayerResponse<CombinedAuthorizeResponse>>(response).Data);
    }

    [Fact]
    public async Task NewDetailsShowTheLicensingServersRefusal()
    {
        var response = await TestSite.LicenseServer.GetNewDetails(new LicenseServerDetailsRequest(new[] { 42UL }, "11.2", Guid.NewGuid(), DateTimeOffset.Now), CancellationToken.None);

        Assert.Equal(RefusingLicensingServer.Refusal, Assert.Single(response.Information).Description);
        Assert.Null(response.Data);
    }

    public void Dispose() => _server.Dispose();
}
