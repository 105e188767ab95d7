/*
 * These tests drive the API client against a fake handler that queues canned answers and records
 * each request, so no server is needed. Each test builds a fresh client and handler pair, queues
 * the answers it needs, then checks two things: what the client sent (URL, headers, JSON body) and
 * what it made of the reply. The reply can be unwrapped data, a typed exception with the server's
 * error code, null, or a query string.
 */
using System.Net;
using System.Text.Json;
using DraraRix.Client.Http;

namespace DraraRix.Client.Tests;

public class ApiClientTests
{
    /// <summary>
    /// The handler is returned with the client so a test can queue answers before a call and
    /// inspect the captured requests after it.
    /// </summary>
    private static (ApiClient api, CapturingHandler handler) Build()
    {
        var handler = new CapturingHandler();
        return (new ApiClient(new HttpClient(handler)) { BaseAddress = new Uri("http://first.test") }, handler);
    }

    /// <summary>
    /// The queued reply sends both numbers as JSON strings, so this record shows the client reads
    /// quoted numbers into int and decimal.
    /// </summary>
    private sealed record Posted(int Count, decimal Amount);

    [Fact]
    public async Task A_post_carries_the_token_device_and_key_and_unwraps_the_data()
    {
        var (api, handler) = Build();
        api.Token = "tok-1";
        // The device name holds a non-ASCII character, so the header carries it percent-escaped
        // and the check at 37 unescapes it before comparing.
        api.IdentifyDevice(new DeviceInfo(new string('a', 64), new string('b', 64), "Front desk ۱", "1.2.3"));
        // The handler wraps this 2xx JSON body in the data envelope, which the client must strip
        // to produce the record.
        handler.EnqueueJson("""{"count":"3","amount":"1200.50"}""");

        var posted = await api.PostAsync<Posted>("payments", new { amount = 12.5m, note = (string?)null }, idempotencyKey: "k-1");

        Assert.Equal(new Posted(3, 1200.50m), posted);
        var req = Assert.Single(handler.Requests);
        Assert.Equal("http://first.test/api/v1/payments", req.Uri!.ToString());
        Assert.Equal("Bearer tok-1", req.Headers["Authorization"]);
        Assert.Equal(new string('a', 64), req.Headers["X-DraraRix-Device"]);
        Assert.Equal(new string('b', 64), req.Headers["X-DraraRix-Hardware"]);
        Assert.Equal("Front desk ۱", Uri.UnescapeDataString(req.Headers["X-DraraRix-Device-Name"]));
        Assert.Equal("1.2.3", req.Headers["X-DraraRix-App-Version"]);
        Assert.Equal("k-1", req.Headers["Idempotency-Key"]);
        // The decimal goes out as the string "12.5", and the null property is written rather than
        // dropped.
        Assert.Equal("""{"amount":"12.5","note":null}""", req.Body);

        // The desktop points the same client at another server while it runs.
        api.BaseAddress = new Uri("http://second.test/campus");
        handler.EnqueueJson("{}");
        await api.GetAsync<JsonElement>("me");
        // A base address with a path keeps it, and the api/v1 prefix is appended after it.
        Assert.Equal("http://second.test/campus/api/v1/me", handler.Requests[1].Uri!.ToString());
        // The comparison ignores a trailing slash, so it holds whether or not the stored address
        // ends with one.
        Assert.Equal("http://second.test/campus", api.BaseAddress.ToString().TrimEnd('/'));
    }

    [Fact]
    public async Task A_refusal_becomes_an_ApiException_with_the_servers_code()
    {
        var (api, handler) = Build();
        // The 403 body is sent unwrapped because the handler only wraps 2xx answers, and the
        // client turns it into the 403 subtype. The numeric arg 3 is read back as the string "3".
        handler.EnqueueJson("""{"error":{"code":"licence.required","message":"Activate first.","template":"Activate :n.","args":{"n":3}}}""",
            HttpStatusCode.Forbidden);
        // This 404 with no body answers the photo request below.
        handler.EnqueueStatus(HttpStatusCode.NotFound);

        var e = await Assert.ThrowsAsync<ForbiddenException>(() => api.PostAsync<JsonElement>("students", new { }));
        Assert.Equal(("licence.required", 403, "Activate first.", "Activate :n.", "3"),
            (e.Code, e.Status, e.Message, e.Template, e.Args!["n"]));
        // An attachment that is not there is null, not an error.
        Assert.Null(await api.GetBytesAsync("students/x/photo", true));
    }

    [Fact]
    public async Task Network_failures_timeouts_and_unreadable_answers_are_ApiExceptions()
    {
        var (api, handler) = Build();
        handler.EnqueueFailure(new HttpRequestException("reset", null, HttpStatusCode.BadGateway));
        var down = await Assert.ThrowsAsync<ApiException>(() => api.PostAsync<JsonElement>("payments", new { }));
        // A transport failure is reported with the code "network" and flagged OutcomeUnknown.
        Assert.Equal(("network", true), (down.Code, down.OutcomeUnknown));

        handler.EnqueueFailure(new TaskCanceledException());
        Assert.Equal("timeout", (await Assert.ThrowsAsync<ApiException>(() => api.GetAsync<JsonElement>("me"))).Code);

        // Setting the content type to HTML stops the handler wrapping the body, and it stays set
        // for any later answer on this handler.
        handler.ContentType = "text/html";
        handler.EnqueueJson("<html>proxy</html>");
        Assert.Equal("bad_response", (await Assert.ThrowsAsync<ApiException>(() => api.GetAsync<JsonElement>("me"))).Code);
    }

    [Fact]
    public void A_page_query_sends_only_what_it_holds()
    {
        Assert.Equal("page=1&per_page=20", new PageQuery().ToQueryString());
        // The null argument is left out entirely. The "after" value is escaped ("/" becomes %2F),
        // and q is trimmed and escaped ("&" becomes %26).
        Assert.Equal("page=2&per_page=50&after=x%2F1&q=a%26b", new PageQuery(2, 50, "x/1", null, " a&b ").ToQueryString());
    }
}
