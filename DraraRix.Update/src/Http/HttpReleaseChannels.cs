/*
 * Wraps the shared helpers in UpdateHttp as three endpoint clients: a cloud release channel, a
 * school-host release source and a local campus agent. Each method builds one HttpRequestMessage
 * and hands it to SendJsonAsync, which unwraps the { data } envelope, or to OpenRangeAsync, which
 * streams a file. The host source tags every request with the device fingerprint header. The agent
 * reads its base address and key through delegates each time it builds a request.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace DraraRix.Update.Http;

/// <summary>Kanał w Chmurze: sprawdzenie wydania, raport i pobieranie pliku.</summary>
public sealed class CloudReleaseChannel(HttpClient http) : IReleaseChannel
{
    public Task<CheckAnswer?> CheckAsync(string cloudUrl, CheckRequest request, CancellationToken ct)
        => UpdateHttp.SendJsonAsync<CheckAnswer>(http, new HttpRequestMessage(HttpMethod.Post,
            UpdateHttp.Join(cloudUrl, "api/v1/updates/check")) { Content = JsonContent.Create(request, options: UpdateJson.Options) }, ct);

    /// <summary>
    /// The returned data is thrown away; an error envelope or failed transport still surfaces as a
    /// ReleaseChannelException from SendJsonAsync.
    /// </summary>
    public async Task ReportAsync(string cloudUrl, ReportRequest report, CancellationToken ct)
        => await UpdateHttp.SendJsonAsync<JsonNode>(http, new HttpRequestMessage(HttpMethod.Post,
            UpdateHttp.Join(cloudUrl, "api/v1/updates/report")) { Content = JsonContent.Create(report, options: UpdateJson.Options) }, ct).ConfigureAwait(false);

    /// <summary>
    /// The download address is used exactly as given, with no Join, so it must already be absolute.
    /// </summary>
    public Task<DownloadResponse> OpenDownloadAsync(string url, long offset, CancellationToken ct)
        => UpdateHttp.OpenRangeAsync(http, new HttpRequestMessage(HttpMethod.Get, url), offset, ct);
}

/// <summary>Kanał szkoły: to samo Wydanie, wystawione przez serwer szkolny.
/// Nagłówek X-DraraRix-Device identyfikuje komputer.</summary>
public sealed class HostReleaseSource(HttpClient http) : IHostSource
{
    public const string DeviceHeader = "X-DraraRix-Device";

    /// <summary>
    /// TryAddWithoutValidation sends the fingerprint without header-format checks. The Accept
    /// header asks the host for the JSON envelope that DataAsync parses.
    /// </summary>
    static HttpRequestMessage Request(HttpMethod method, string server, string path, string fingerprint)
    {
        var request = new HttpRequestMessage(method, UpdateHttp.Join(server, path));
        request.Headers.TryAddWithoutValidation(DeviceHeader, fingerprint);
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        return request;
    }

    /// <summary>
    /// Yields null when the host answers with no body or no data member.
    /// </summary>
    public Task<SharedRelease?> ReleaseAsync(string server, string fingerprint, CancellationToken ct)
        => UpdateHttp.SendJsonAsync<SharedRelease>(http, Request(HttpMethod.Get, server, "api/v1/updates/release", fingerprint), ct);

    /// <summary>Plik bierze się z tego hosta.</summary>
    public Task<DownloadResponse> OpenDownloadAsync(string server, string fingerprint, string version, long offset, CancellationToken ct)
        => UpdateHttp.OpenRangeAsync(http, Request(HttpMethod.Get, server,
            "api/v1/updates/release/file?version=" + Uri.EscapeDataString(version), fingerprint), offset, ct);

    /// <summary>
    /// Same envelope handling as the cloud report, but it goes to the host's counter-report
    /// endpoint with the device header attached.
    /// </summary>
    public async Task ReportAsync(string server, string fingerprint, UpdateReport report, CancellationToken ct)
    {
        var request = Request(HttpMethod.Post, server, "api/v1/updates/counter-report", fingerprint);
        request.Content = JsonContent.Create(report, options: UpdateJson.Options);
        await UpdateHttp.SendJsonAsync<JsonNode>(http, request, ct).ConfigureAwait(false);
    }
}

/// <summary>Rozmowa z agentem serwera szkolnego: adres i klucz podaje się z zewnątrz.</summary>
public sealed class LocalCampusAgent(HttpClient http, Func<string?> baseUrl, Func<string?> agentKey) : ICampusAgent
{
    public const string KeyHeader = "X-DraraRix-Agent-Key";

    /// <summary>
    /// Wraps the fixed address in a lambda, so both constructors share the per-request lookup.
    /// </summary>
    public LocalCampusAgent(HttpClient http, string baseUrl, Func<string?> agentKey)
        : this(http, () => baseUrl, agentKey) { }

    /// <summary>
    /// baseUrl() and agentKey() are called on every request, so a changed address or key takes
    /// effect on the next call. A null key is sent as an empty header value.
    /// </summary>
    HttpRequestMessage Request(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, UpdateHttp.Join(baseUrl()!, path));
        request.Headers.TryAddWithoutValidation(KeyHeader, agentKey() ?? "");
        return request;
    }

    public async Task<AgentStatus?> StatusAsync(CancellationToken ct)
    {
        try
        {
            // The linked source fires on the caller's cancellation or after 20 seconds, whichever
            // comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            // When the 20 s limit fires, the token passed down is cancelled, so SendJsonAsync lets
            // TaskCanceledException through unwrapped. The filter below catches it as
            // OperationCanceledException.
            return await UpdateHttp.SendJsonAsync<AgentStatus>(http, Request(HttpMethod.Get, "api/v1/updates/agent"), timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is ReleaseChannelException or OperationCanceledException) && !ct.IsCancellationRequested)
        { return null; } // serwer niedostępny — komputer sam decyduje
    }

    public async Task<BackupResult> BackupAsync(string forVersion, CancellationToken ct)
    {
        var request = Request(HttpMethod.Post, "api/v1/updates/agent/backup");
        // options: null uses default serializer settings, so the body is {"forVersion": ...} with
        // the property name unchanged.
        request.Content = JsonContent.Create(new { forVersion }, options: null);
        // An answer without data is treated as a failed backup, not as a null result.
        return await UpdateHttp.SendJsonAsync<BackupResult>(http, request, ct).ConfigureAwait(false)
               ?? throw new InvalidOperationException("The campus server made no backup.");
    }

    public async Task<IReadOnlyList<UpdateReport>> CounterReportsAsync(CancellationToken ct)
    {
        var request = Request(HttpMethod.Post, "api/v1/updates/agent/counter-reports");
        // POST with no body. A missing data member becomes an empty list.
        return await UpdateHttp.SendJsonAsync<List<UpdateReport>>(http, request, ct).ConfigureAwait(false) ?? [];
    }
}
