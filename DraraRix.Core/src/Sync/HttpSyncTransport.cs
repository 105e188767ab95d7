/*
 * Posts an outbox batch to the cloud's sync push path, waiting at most 30 seconds, and returns the
 * cloud's acknowledgement object. Every failure is turned into one of two exceptions. A 409
 * becomes SyncAuthorityConflict. Unreachability, server errors, 429 and any other refusal become
 * SyncUnavailable.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using DraraRix.Core.Data;
using DraraRix.Core.Services;

namespace DraraRix.Core.Sync;

/// <summary>
/// Carries an outbox batch to the cloud's push endpoint.
/// </summary>
public sealed class HttpSyncTransport : ISyncTransport
{
    private readonly IOutboundHttp http;
    private readonly string baseUrl;
    private readonly string token;

    public HttpSyncTransport(IOutboundHttp http, string baseUrl, string token)
    {
        this.http = http;
        this.baseUrl = baseUrl;
        this.token = token;
    }

    public async Task<JsonObject> SendAsync(JsonObject batch, CancellationToken ct = default)
    {
        OutboundResponse response;
        try
        {
            response = await http.SendAsync(
                Cloud.Request(HttpMethod.Post, baseUrl, "/api/v1/sync/push", token, batch),
                TimeSpan.FromSeconds(30), ct);
        }
        catch (OutboundUnreachable unreachable)
        {
            throw new SyncUnavailable("The cloud could not be reached: " + unreachable.Message, unreachable);
        }

        // This check comes before the generic refusal below, so an identity clash stops syncing
        // instead of being reported as an outage. The message is read from the top level first,
        // then from under error.
        if (response.Status == 409)
        {
            var reason = PhpJson.Str(response.Json, "message")
                ?? PhpJson.Str(response.Json?["error"], "message")
                ?? "Another computer is registered as this campus.";
            throw new SyncAuthorityConflict(reason);
        }

        // Server errors and 429 answers are reported as a passing outage, not as a refusal of the
        // batch.
        if (response.ServerError || response.Status == 429)
        {
            throw new SyncUnavailable("The cloud answered " + response.Status + ".");
        }

        if (!response.Successful)
        {
            // Any other unsuccessful status reads error.message first and then the top-level
            // message, the reverse of the 409 order. It falls back to an empty string.
            throw new SyncUnavailable("The cloud refused the batch (" + response.Status + "): "
                + (PhpJson.Str(response.Json?["error"], "message") ?? PhpJson.Str(response.Json, "message") ?? ""));
        }

        // A success whose data is missing or is not a JSON object still counts as unavailable.
        return response.Data as JsonObject
            ?? throw new SyncUnavailable("The cloud answered without an acknowledgement.");
    }
}
