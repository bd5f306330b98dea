// Part of the loopback stand-in for the online gallery APIs (tests and test runs only).
namespace OnlineGalleryStandIn;

/// <summary>
/// Sends https://host/path?query to http://127.0.0.1:PORT/host/path?query and puts the original
/// address back on the request afterwards, so callers that inspect
/// response.RequestMessage.RequestUri still see the provider's https host.
/// </summary>
public sealed class LoopbackRedirectHandler : DelegatingHandler
{
    private readonly int _port;

    public LoopbackRedirectHandler(int port, HttpMessageHandler innerHandler)
        : base(innerHandler)
    {
        _port = port;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Uri original = request.RequestUri ?? throw new InvalidOperationException("The request has no address.");
        request.RequestUri = new Uri($"http://127.0.0.1:{_port}/{original.Host}{original.PathAndQuery}");
        try
        {
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            request.RequestUri = original;
        }
    }
}
