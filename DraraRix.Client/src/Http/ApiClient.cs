using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace DraraRix.Client.Http;

/// <summary>Where a client built for a signed-in person reads that person's token from.</summary>
public interface ISessionStore
{
    string? Token { get; }
}

/// <summary>
/// The one transport every call goes through: the server root (changeable at run time) with
/// <c>api/v1/</c> added per request, the bearer token, the computer's four headers, and the
/// server's <c>{data}</c> / <c>{error}</c> envelope. Every failure comes out as <see cref="ApiException"/>.
/// </summary>
public sealed class ApiClient
{
    /// <summary>For the calls that do a lot on the server (sync, backup, restore).</summary>
    public static readonly TimeSpan LongRequestTimeout = TimeSpan.FromMinutes(10);

    /// <summary>Any other call: HttpClient's own default.</summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(100);

    private readonly HttpClient _http;
    private readonly ISessionStore? _session;
    private string? _token;
    private DeviceInfo? _device;

    public ApiClient(HttpClient http)
    {
        _http = http;
        // Each request carries its own deadline (DefaultTimeout or the caller's), so the client's
        // own limit must not cut a long one short. A client already in use keeps its own.
        try { _http.Timeout = Timeout.InfiniteTimeSpan; } catch (InvalidOperationException) { }
        BaseAddress = http.BaseAddress;
        Leave = new LeaveClient(this);
        Leave.Scoping = new TeacherScopingService(this);
    }

    public ApiClient(HttpClient http, ISessionStore session) : this(http) => _session = session;

    /// <summary>The server root, given back exactly as set; null until a server is chosen.</summary>
    public Uri? BaseAddress { get; set; }

    /// <summary>The bearer token; when none is set, the session store's.</summary>
    public string? Token
    {
        get => _token ?? _session?.Token;
        set => _token = value;
    }

    /// <summary>True when the server is the cloud rather than a campus host.</summary>
    public bool IsCloud => BaseAddress is { } b
        && string.Equals(b.Host, new Uri(CloudSetup.DefaultCloud).Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>The staff member's own leave and the leave of staff they may act for.</summary>
    public LeaveClient Leave { get; }

    /// <summary>Every later request carries this computer's fingerprint, hardware, name and app version.</summary>
    public void IdentifyDevice(DeviceInfo device) => _device = device;

    public Task<T> GetAsync<T>(string path, CancellationToken ct = default) =>
        SendAsync<T>(HttpMethod.Get, path, null, false, null, null, null, ct);

    /// <summary>
    /// The leave calls' GET: <paramref name="how"/> is the token to call with (null: the session's),
    /// and a refusal or failure reads as null rather than throwing.
    /// </summary>
    public async Task<T?> GetAsync<T>(string path, string? how, TimeSpan? requestTimeout, CancellationToken ct = default)
    {
        try { return await SendAsync<T>(HttpMethod.Get, path, null, false, null, how, requestTimeout, ct).ConfigureAwait(false); }
        catch (ApiException) { return default; }
    }

    public Task<T> PostAsync<T>(string path, object? body, string? idempotencyKey = null,
        TimeSpan? requestTimeout = null, CancellationToken ct = default) =>
        SendAsync<T>(HttpMethod.Post, path, body, true, idempotencyKey, null, requestTimeout, ct);

    public Task<T> PutAsync<T>(string path, object? body, CancellationToken ct = default) =>
        SendAsync<T>(HttpMethod.Put, path, body, true, null, null, null, ct);

    public Task<T> DeleteAsync<T>(string path, CancellationToken ct = default) =>
        SendAsync<T>(HttpMethod.Delete, path, null, false, null, null, null, ct);

    /// <summary>The leave calls' POST: any 4xx refusal comes out as <see cref="ForbiddenException"/>.</summary>
    public async Task<TResponse?> PostAsJsonWithResponseAsync<TRequest, TResponse>(string path, TRequest body,
        string? how, TimeSpan? requestTimeout, CancellationToken ct = default)
    {
        try { return await SendAsync<TResponse>(HttpMethod.Post, path, body, true, null, how, requestTimeout, ct).ConfigureAwait(false); }
        catch (ApiException e) when (e is not ForbiddenException && e.Status is >= 400 and < 500)
        {
            throw new ForbiddenException(e.Code, e.Message, e.Status, e.Template, e.Args, e.Details);
        }
    }

    /// <summary>
    /// The raw body (a file, a photo, a CSV). With <paramref name="missingIsNull"/>, a 404 gives null:
    /// the attachment or photo is simply not there.
    /// </summary>
    public async Task<byte[]?> GetBytesAsync(string path, bool missingIsNull, CancellationToken ct = default)
    {
        using var response = await ExchangeAsync(HttpMethod.Get, path, null, false, null, null, null, ct).ConfigureAwait(false);
        if (missingIsNull && response.StatusCode == HttpStatusCode.NotFound) return null;
        var bytes = await ReadAsync(() => response.Content.ReadAsByteArrayAsync(ct), false).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw Refusal(response, Parse(bytes));
        return bytes;
    }

    /// <summary>The server's args as text, whatever JSON each value is.</summary>
    public static IReadOnlyDictionary<string, string> FlattenArgs(IReadOnlyDictionary<string, JsonElement>? args) =>
        (args ?? new Dictionary<string, JsonElement>()).ToDictionary(
            a => a.Key,
            a => a.Value.ValueKind switch
            {
                JsonValueKind.String => a.Value.GetString()!,
                JsonValueKind.Null or JsonValueKind.Undefined => "",
                _ => a.Value.GetRawText(),
            });

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, bool hasBody,
        string? idempotencyKey, string? how, TimeSpan? requestTimeout, CancellationToken ct)
    {
        using var response = await ExchangeAsync(method, path, body, hasBody, idempotencyKey, how, requestTimeout, ct).ConfigureAwait(false);
        var bytes = await ReadAsync(() => response.Content.ReadAsByteArrayAsync(ct), method != HttpMethod.Get).ConfigureAwait(false);
        var root = Parse(bytes);
        if (!response.IsSuccessStatusCode) throw Refusal(response, root);
        // A 204 (a sign-out, a delete) carries no body and so no data.
        if (bytes.Length == 0) return default!;
        if (root is not { ValueKind: JsonValueKind.Object } r || !r.TryGetProperty("data", out var data))
            throw new ApiException("bad_response", "The server's answer could not be read.", (int)response.StatusCode);
        try { return data.ValueKind == JsonValueKind.Null ? default! : data.Deserialize<T>(Json.Options)!; }
        catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException or FormatException)
        {
            throw new ApiException("bad_response", "The server's answer could not be read.", (int)response.StatusCode, inner: e);
        }
    }

    private async Task<HttpResponseMessage> ExchangeAsync(HttpMethod method, string path, object? body, bool hasBody,
        string? idempotencyKey, string? how, TimeSpan? requestTimeout, CancellationToken ct)
    {
        // A relative root would lose its last segment without the trailing slash.
        var root = BaseAddress is { } b ? new Uri(b.ToString().TrimEnd('/') + "/") : null;
        var relative = "api/v1/" + path.TrimStart('/');
        using var request = new HttpRequestMessage(method, root is null ? new Uri(relative, UriKind.Relative) : new Uri(root, relative));
        if ((how ?? Token) is { Length: > 0 } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (_device is { } d)
        {
            if (d.Fingerprint is { Length: > 0 }) request.Headers.TryAddWithoutValidation("X-DraraRix-Device", d.Fingerprint);
            if (d.Hardware is { Length: > 0 }) request.Headers.TryAddWithoutValidation("X-DraraRix-Hardware", d.Hardware);
            // Percent-encoded, so a name in Urdu travels as UTF-8.
            request.Headers.TryAddWithoutValidation("X-DraraRix-Device-Name", Uri.EscapeDataString(d.Name ?? ""));
            request.Headers.TryAddWithoutValidation("X-DraraRix-App-Version", d.AppVersion ?? "");
        }
        if (idempotencyKey is { Length: > 0 }) request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
        if (hasBody)
            request.Content = new StringContent(JsonSerializer.Serialize(body, body?.GetType() ?? typeof(object), Json.Options),
                Encoding.UTF8, "application/json");

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(requestTimeout ?? DefaultTimeout);
        var write = method != HttpMethod.Get;
        try
        {
            return await _http.SendAsync(request, deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new ApiException("timeout", "The server took too long to answer.", outcomeUnknown: write, inner: e);
        }
        catch (HttpRequestException e)
        {
            // A connection never made cannot have delivered the write.
            var unknown = write && e.HttpRequestError is not (HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError);
            throw new ApiException("network", "The server could not be reached. " + e.Message, outcomeUnknown: unknown, inner: e);
        }
        catch (InvalidOperationException e)
        {
            // No server chosen yet: a relative address with nothing to resolve it against.
            throw new ApiException("not_connected", "No server is set for this computer.", inner: e);
        }
    }

    private static async Task<byte[]> ReadAsync(Func<Task<byte[]>> read, bool write)
    {
        try { return await read().ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException)
        {
            throw new ApiException("network", "The server's answer was cut off. " + e.Message, outcomeUnknown: write, inner: e);
        }
    }

    private static JsonElement? Parse(byte[] bytes)
    {
        if (bytes.Length == 0) return null;
        try { return JsonSerializer.Deserialize<JsonElement>(bytes); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// <c>{"error":{code,message,template,args,details}}</c> as an exception; a body without it (a
    /// proxy's page, a problem-details <c>detail</c>) still gives the status and what text there is.
    /// </summary>
    private static ApiException Refusal(HttpResponseMessage response, JsonElement? root)
    {
        var status = (int)response.StatusCode;
        JsonElement error = default;
        var hasError = root is { ValueKind: JsonValueKind.Object } r && r.TryGetProperty("error", out error)
                       && error.ValueKind == JsonValueKind.Object;
        string? Text(JsonElement e, string name) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        var code = (hasError ? Text(error, "code") : null) ?? $"http_{status}";
        var message = (hasError ? Text(error, "message") : null)
                      ?? (root is { } x ? Text(x, "detail") : null)
                      ?? $"The server answered {status} ({response.ReasonPhrase}).";
        IReadOnlyDictionary<string, string>? args = null;
        if (hasError && error.TryGetProperty("args", out var a) && a.ValueKind == JsonValueKind.Object)
            args = FlattenArgs(a.Deserialize<Dictionary<string, JsonElement>>());
        JsonElement? details = hasError && error.TryGetProperty("details", out var det) ? det : null;
        return status == 403
            ? new ForbiddenException(code, message, status, hasError ? Text(error, "template") : null, args, details)
            : new ApiException(code, message, status, hasError ? Text(error, "template") : null, args, details);
    }
}
