using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;

namespace DraraRix.Core.Sync;

/// <summary>An unreachable host: a failed request or a timeout.</summary>
public sealed class OutboundUnreachable(string message, Exception? inner = null)
    : Exception(message, inner);

/// <summary>
/// The outcome a worker needs from one request: status, body, headers, and the JSON body
/// the host's envelopes come back in.
/// </summary>
public sealed record OutboundResponse(
    int Status,
    string Body,
    IReadOnlyDictionary<string, string>? Headers = null)
{
    /// <summary>
    /// Only 2xx counts as success; 3xx and 4xx are neither successful nor server errors.
    /// </summary>
    public bool Successful => Status is >= 200 and < 300;
    public bool ServerError => Status >= 500;

    /// <summary>The body parsed as JSON, null when absent or not JSON.</summary>
    public JsonNode? Json
    {
        get
        {
            try
            {
                // Parses again on every access; a blank body gives null without parsing.
                return string.IsNullOrWhiteSpace(Body) ? null : JsonNode.Parse(Body);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    /// <summary>The <code>data</code> member of a JSON body, null otherwise.</summary>
    public JsonNode? Data => (Json as JsonObject)?["data"];

    /// <summary>
    /// A 422 whose <code>error.code == invalid</code> with the fixed message "Unknown table."
    /// </summary>
    public bool UnknownTable => Status == 422
        && (Json as JsonObject)?["error"] is JsonObject error
        && error["code"]?.GetValue<string>() == "invalid"
        && error["message"]?.GetValue<string>() == "Unknown table.";
}

/// <summary>
/// Sends one request with a time limit, turning transport
/// failures and timeouts into <see cref="OutboundUnreachable"/>.
/// </summary>
public sealed class HttpOutbound(HttpClient http) : IOutboundHttp
{
    /// <summary>Sends the request, giving up after <paramref name="timeout"/>.</summary>
    public async Task<OutboundResponse> SendAsync(
        HttpRequestMessage request,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        // Linking keeps the caller's token working, while the timeout cancels only this request.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            using var response = await http.SendAsync(request, cts.Token);
            // The body read counts against the same timeout as the send.
            var body = await response.Content.ReadAsStringAsync(cts.Token);
            // Merges response and content headers with case-insensitive keys; a repeated name
            // throws in ToDictionary.
            var headers = response.Headers.Concat(response.Content.Headers)
                .ToDictionary(
                    h => h.Key,
                    h => string.Join(",", h.Value),
                    StringComparer.OrdinalIgnoreCase);
            return new OutboundResponse((int)response.StatusCode, body, headers);
        }
        catch (HttpRequestException e)
        {
            throw new OutboundUnreachable(e.Message, e);
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new OutboundUnreachable("The request timed out.", e);
        }
    }
}
