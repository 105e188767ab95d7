/*
 * Implements the HTTP plumbing that every release client uses. DataAsync reads a whole response,
 * returns the data member of a success envelope and turns any non-success status into a
 * ReleaseChannelException. SendJsonAsync sends a request, runs DataAsync and deserializes with
 * UpdateJson.Options. OpenRangeAsync starts a streamed, optionally resumed download. Transport
 * errors and timeouts not caused by the caller's token are rethrown as ReleaseChannelException,
 * while caller cancellation propagates as is.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraraRix.Update.Http;

/// <summary>Pomocnicze operacje wspólne dla kanału w Chmurze i hosta szkolnego.</summary>
internal static class UpdateHttp
{
    /// <summary>Koperta odpowiedzi API: sukces to { data }, błąd to { error: { code, message } }.</summary>
    public static async Task<JsonNode?> DataAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // The body is read fully into memory, which suits small JSON envelopes but not file
        // downloads.
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        JsonNode? root = null;
        // A blank body gives null. Unparseable text also leaves root null, so an error status
        // still yields a message of the form "HTTP 502".
        try { root = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); }
        catch (JsonException) { /* nie-JSON: w kopercie błędów zamienimy na ReleaseChannelException */ }

        if (!response.IsSuccessStatusCode)
        {
            var error = root?["error"];
            throw new ReleaseChannelException(error?["message"]?.GetValue<string>() ?? $"HTTP {(int)response.StatusCode}",
                (int)response.StatusCode, error?["code"]?.GetValue<string>());
        }
        // Null when the body was empty, not JSON, or had no data member.
        return root?["data"];
    }

    public static async Task<T?> SendJsonAsync<T>(HttpClient http, HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            // The response is disposed once the envelope has been read, because the data is fully
            // materialized by then.
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            var data = await DataAsync(response, ct).ConfigureAwait(false);
            // A null data node becomes default(T), so for reference types callers see null.
            return data is null ? default : data.Deserialize<T>(UpdateJson.Options);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // ReleaseChannelException from DataAsync is not in the filter and passes through
            // unchanged, keeping its status and code.
            throw new ReleaseChannelException(ex.Message, innerException: ex);
        }
    }

    /// <summary>Startuje pobieranie od podanego miejsca. Serwer mógł nie poprzeć zapytania o zakres;
    /// wtedy plik przychodzi całość i start od zera.</summary>
    public static async Task<DownloadResponse> OpenRangeAsync(HttpClient http, HttpRequestMessage request, long offset, CancellationToken ct)
    {
        // For offset 1000 this sends "Range: bytes=1000-". Offset 0 sends no Range header and asks
        // for the whole file.
        if (offset > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, null);

        HttpResponseMessage response;
        // ResponseHeadersRead returns once headers arrive, so the body can be streamed instead of
        // buffered.
        try { response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        { throw new ReleaseChannelException(ex.Message, innerException: ex); }

        if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // Plik na serwerze jest krótszy niż to, co już pobrano.
            response.Dispose();
            return new DownloadResponse(Stream.Null, false, null, null) { RangeNotSatisfiable = true };
        }

        if (!response.IsSuccessStatusCode)
        {
            // DataAsync throws for any non-success status, carrying the envelope's message and
            // code. The finally disposes the response in every case.
            try { await DataAsync(response, ct).ConfigureAwait(false); } // wyciąga kod błędu
            finally { response.Dispose(); }
            throw new ReleaseChannelException($"HTTP {(int)response.StatusCode}", (int)response.StatusCode);
        }

        // A resume counts only when the server returns 206 starting exactly at offset. For
        // example, offset 1000 answered with 200 and the full file gives resumed false, and the
        // data starts at byte 0.
        var resumed = response.StatusCode == System.Net.HttpStatusCode.PartialContent
                      && response.Content.Headers.ContentRange?.From == offset;
        // For "bytes 1000-4999/5000" the total is 5000. Without a Content-Range length,
        // Content-Length is used, and the total may be null.
        var total = response.Content.Headers.ContentRange?.Length ?? response.Content.Headers.ContentLength;
        // The response is not disposed here. It travels with its stream inside DownloadResponse.
        var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        return new DownloadResponse(stream, resumed, total, response);
    }

    /// <summary>
    /// Exactly one slash joins the two parts, e.g. Join("srv/", "/api/v1") gives "srv/api/v1".
    /// </summary>
    public static string Join(string server, string path) => server.TrimEnd('/') + "/" + path.TrimStart('/');
}
