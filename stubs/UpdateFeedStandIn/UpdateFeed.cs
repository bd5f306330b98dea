// Stand-in for an update feed, for tests and test runs only. No update feed address exists in
// the product (its UpdateSettings.ManifestUrl is empty by default), so this serves one on the
// loopback address: GET /manifest.json returns an update manifest for the installer file it is
// given (version, an installer URL on this server, the file's SHA-256 computed at start), and
// GET /installer/<name> returns that file as it is on disk at request time.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace UpdateFeedStandIn;

public sealed class UpdateFeed : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _installerPath;
    private readonly byte[] _manifestJson;
    private readonly Task _serveLoop;
    private readonly string _installerUrlPath;

    public UpdateFeed(string installerPath, string version, string? installerArguments = null)
    {
        _installerPath = Path.GetFullPath(installerPath);
        var sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(_installerPath)));

        var port = FindFreePort();
        BaseUrl = $"http://127.0.0.1:{port}/";
        ManifestUrl = BaseUrl + "manifest.json";
        _installerUrlPath = "/installer/" + Uri.EscapeDataString(Path.GetFileName(_installerPath));
        _manifestJson = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string?>
        {
            ["version"] = version,
            ["installerUrl"] = BaseUrl.TrimEnd('/') + _installerUrlPath,
            ["sha256"] = sha256,
            ["installerArguments"] = installerArguments,
        });

        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _serveLoop = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public string ManifestUrl { get; }


    public void Dispose()
    {
        _listener.Close();
        try
        {
            _serveLoop.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            try
            {
                var path = context.Request.Url?.AbsolutePath ?? "/";
                byte[]? body = path == "/manifest.json" ? _manifestJson
                    : path == _installerUrlPath ? await File.ReadAllBytesAsync(_installerPath).ConfigureAwait(false)
                    : null;
                context.Response.StatusCode = body is null ? 404 : 200;
                if (body is not null)
                {
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // The client went away or the file could not be read; the response is closed.
            }
            finally
            {
                context.Response.Close();
            }
        }
    }

    private static int FindFreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
