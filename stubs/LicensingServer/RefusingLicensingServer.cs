// Stand-in for the Obverel licensing server, which cannot be reached here. It listens on loopback only and
// answers the two calls that LicenseServer makes (POST api/v1.0/License/Authorize and License/Details) with a
// refusal in the ServiceLayerResponse shape: no data, one error. It never signs or grants anything.
using System.Net;
using System.Text.Json;
using ServiceLayer;

namespace LicensingServer;

public sealed class RefusingLicensingServer : IDisposable
{
    public const string Refusal = "The licensing server refused the request.";

    private static readonly string[] _paths = { "/api/v1.0/License/Authorize", "/api/v1.0/License/Details" };

    private readonly HttpListener _listener = new();

    public RefusingLicensingServer(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Serve();
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            if (context.Request.HttpMethod == "POST" && _paths.Contains(context.Request.Url?.AbsolutePath))
            {
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(
                    new ServiceLayerResponse<object>().AddInfo(InformationType.Error, Refusal)));
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
