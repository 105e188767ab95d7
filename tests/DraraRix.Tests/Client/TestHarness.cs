using System.Net;
using System.Text;
using DraraRix.Client.Http;

namespace DraraRix.Client.Tests;

// Test helpers for the client: a fake server behind an HttpMessageHandler, and an in-memory session.

public static class TestHarness
{
    /// <summary>A name only; no request leaves the fake handler.</summary>
    public const string DefaultBackendUri = "http://campus.test";
}

/// <summary>One request as the handler saw it.</summary>
public sealed record CapturedRequest(string Method, RequestPath? Path, Uri? Uri, string? Body,
    IReadOnlyDictionary<string, string> Headers);

/// <summary>
/// A request's path and query, read as a string; EndsWith also matches the path alone, so a route
/// can be picked out of the requests whatever its query.
/// </summary>
public sealed record RequestPath(string Value)
{
    public bool EndsWith(string end) => Value.EndsWith(end, StringComparison.Ordinal)
        || Value.Split('?')[0].EndsWith(end, StringComparison.Ordinal);

    public static implicit operator string?(RequestPath? p) => p?.Value;

    public override string ToString() => Value;
}

/// <summary>
/// Answers from a queue, else with the default below, and keeps every request. A 2xx JSON body is
/// sent inside the server's <c>{"data": …}</c> envelope; any other body is sent as given.
/// </summary>
public sealed class CapturingHandler : HttpMessageHandler
{
    private readonly Queue<Func<HttpResponseMessage>> _answers = new();

    public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
    public string ResponseBody { get; set; } = "";
    public string ContentType { get; set; } = "application/json";
    public List<CapturedRequest> Requests { get; } = new();

    public void EnqueueJson(string body, HttpStatusCode status = HttpStatusCode.OK) =>
        _answers.Enqueue(() => Answer(status, body));

    public void EnqueueStatus(HttpStatusCode status) => _answers.Enqueue(() => new HttpResponseMessage(status));

    public void EnqueueFailure(Exception e) => _answers.Enqueue(() => throw e);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var headers = request.Headers.ToDictionary(h => h.Key, h => string.Join(",", h.Value));
        Requests.Add(new CapturedRequest(request.Method.Method, request.RequestUri is { } u ? new RequestPath(u.PathAndQuery) : null, request.RequestUri,
            request.Content is null ? null : await request.Content.ReadAsStringAsync(ct), headers));
        return _answers.Count > 0 ? _answers.Dequeue()() : Answer(StatusCode, ResponseBody);
    }

    private HttpResponseMessage Answer(HttpStatusCode status, string body)
    {
        var ok = (int)status is >= 200 and < 300 && body.Length > 0 && ContentType == "application/json";
        return new HttpResponseMessage(status)
        {
            Content = new StringContent(ok ? "{\"data\":" + body + "}" : body, Encoding.UTF8, ContentType),
        };
    }
}

public sealed record SchoolTenantId(string Value);

public sealed record UserId(string Value);

public sealed record SessionState(string Token, UserId User, string Role);

/// <summary>The signed-in school and session, kept in memory.</summary>
public sealed class InMemorySessionStore : ISessionStore
{
    public SchoolTenantId? School { get; private set; }
    public SessionState? Session { get; private set; }
    public string? Token => Session?.Token;

    public void SaveSchool(SchoolTenantId school) => School = school;
    public void SaveSession(SessionState session) => Session = session;
}
