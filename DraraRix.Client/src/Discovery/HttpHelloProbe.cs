using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client.Discovery;

/// <summary>
/// Asks an address for its hello with one short GET. The probe makes no decision of its own, it
/// reports what answered, and the logic sits in <see cref="LanDiscovery"/>.
/// </summary>
public sealed class HttpHelloProbe : IHelloProbe, IDisposable
{
    private readonly HttpClient _http;

    public HttpHelloProbe()
    {
        // The proxy is bypassed so each ask goes straight to the LAN address. The four-second
        // connect limit is only a backstop, because callers set their own shorter deadline per
        // ask.
        _http = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(4),
        })
        {
            // The request carries its own deadline so that an address that never answers is given up on quickly.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };

    }

    public async Task<CampusHello?> HelloAsync(string address, int port, CancellationToken ct)
    {
        // An IPv6 literal needs brackets in a URL, so "fe80::1" becomes "[fe80::1]". An address
        // that arrives already bracketed is used as given.
        var host = address.Contains(':') && !address.StartsWith('[') ? $"[{address}]" : address;

        try
        {
            using var response = await _http.GetAsync($"http://{host}:{port}/api/v1/campus/hello", ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;

            await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var envelope = await System.Text.Json.JsonSerializer
                .DeserializeAsync<Envelope>(body, Http.Json.Options, ct)
                .ConfigureAwait(false);
            return envelope?.Data;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException
                                    or System.Text.Json.JsonException
                                    or InvalidOperationException or NotSupportedException
                                    or System.IO.IOException or UriFormatException)
        {
            // A refused connection, a timeout, a cancellation, or a body that is not the expected
            // JSON all read as "nothing answered". Any other exception still propagates.
            return null;
        }
    }

    public void Dispose() => _http.Dispose();

    // The shape the JSON answer wraps; only `data` matters here.
    private sealed record Envelope(CampusHello? Data);
}
