/*
 * Declares contracts for sending a JSON sync batch and receiving a JSON reply, and for sending
 * HTTP requests with a per-call timeout.
 */
using System.Text.Json.Nodes;

namespace DraraRix.Core.Sync;

public interface ISyncTransport
{
    Task<JsonObject> SendAsync(JsonObject batch, CancellationToken ct = default);
}

public interface IOutboundHttp
{
    Task<OutboundResponse> SendAsync(System.Net.Http.HttpRequestMessage request,
                                     TimeSpan timeout, CancellationToken ct = default);
}
