/*
 * Sends one text message through a configured gateway and reduces the outcome to a Result.
 * SendAsync picks a driver by name: sandbox answers locally, while http and whatsapp_cloud build a
 * request from the JsonObject config and pass it to the injected IOutboundHttp with a 20-second
 * timeout. Each driver turns the reply into an ok flag, a reference, a short error text and a
 * retry flag. An OutboundUnreachable from the transport becomes a retryable failure in one place.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Messaging;

/// <summary>
/// Turns a delivery gateway into a single "send this text to this number".
/// Three drivers are known:
/// <list type="bullet">
///   <item><description><b>http</b>: GET with the address/message placed in the URL
///     (urlencoded), or POST with a JSON or form-encoded body of the caller's own
///     shape; the optional "Authorization" header is sent if this gateway has one;
///     success is judged by the reply containing the "success_contains" text
///     (any successful reply will do when it is empty).</description></item>
///   <item><description><b>whatsapp_cloud</b>: Meta's Graph API template message.
///     Inputs: phone_number_id, token, template and language; the first 1,000
///     characters go in as one body variable.</description></item>
///   <item><description><b>sandbox</b>: every send "succeeds" with a fake reference.
///     No traffic leaves the machine.</description></item>
/// </list>
/// </summary>
public sealed partial class Gateways(IOutboundHttp http)
{
    /// <summary>
    /// Ref is set on success and Error on failure. Retry is true only for an unreachable transport,
    /// r.ServerError, or HTTP 429 from WhatsApp.
    /// </summary>
    public sealed record Result(bool Ok, string? Ref, string? Error, bool Retry);

    public async Task<Result> SendAsync(string driver, JsonObject config, string channel, string to, string body,
                                        string? sender, CancellationToken ct = default)
    {
        try
        {
            // The sandbox reference is "SANDBOX-" plus 10 hex characters made from 5 random bytes.
            // An unknown driver name fails without retry.
            return driver switch
            {
                "sandbox" => new Result(true, "SANDBOX-" +
                                       Convert.ToHexString(RandomNumberGenerator.GetBytes(5)), null, false),

                "http" => await HttpAsync(config, to, body, sender, ct),

                "whatsapp_cloud" => await WhatsAppAsync(config, to, body, ct),

                _ => new Result(false, null, "Unknown gateway driver " + driver, false),
            };
        }
        catch (OutboundUnreachable ex)
        {
            return new Result(false, null, "No connection to the gateway: " + Cut(ex.Message, 200), true);
        }
    }

    static string Cut(string s, int max) => s.Length <= max ? s : s[..max];

    [GeneratedRegex("<[^>]*>")] private static partial Regex Tags();
    /// <summary>
    /// Removes anything shaped like a tag and trims, so an HTML reply is reduced to its text.
    /// </summary>
    static string Strip(string s) => Tags().Replace(s, "").Trim();

    private async Task<Result> HttpAsync(JsonObject c, string to, string body, string? sender, CancellationToken ct)
    {
        // Keys keep their braces because Replace looks up the whole matched text, braces included.
        var map = new Dictionary<string, string>
        {
            ["{to}"] = to, ["{message}"] = body, ["{sender}"] = sender ?? "", ["{unicode}"] = Templates.IsUnicode(body) ? "1" : "0",
        };
        // Values are percent-encoded for the URL, so "Hi & bye" becomes "Hi%20%26%20bye". The
        // scheme check runs after substitution, so a missing url fails before any request is made.
        var url = Replace(PhpJson.Str(c, "url") ?? "",
                          map.ToDictionary(v => v.Key, v => Uri.EscapeDataString(v.Value)));
        if (!url.StartsWith("https://", StringComparison.Ordinal) && !url.StartsWith("http://", StringComparison.Ordinal))
            return new Result(false, null, "The SMS gateway URL is not set.", false);

        HttpRequestMessage req;
        var method = PhpJson.Str(c, "method") ?? "GET";
        if (method.Equals("POST", StringComparison.OrdinalIgnoreCase))
        {
            var rawBody = PhpJson.Str(c, "body");
            // Each value is JSON-serialized and its surrounding quotes are cut off, so it can sit
            // inside a string literal in the template. Without a configured body, a flat JSON
            // object with all four fields is used.
            var payload = Replace(rawBody is { Length: > 0 } ? rawBody
                : "{\"to\":\"{to}\",\"message\":\"{message}\",\"sender\":\"{sender}\",\"unicode\":\"{unicode}\"}",
                map.ToDictionary(v => v.Key, v => JsonSerializer.Serialize(v.Value, PhpJson.Options)[1..^1]));

            req = new HttpRequestMessage(HttpMethod.Post, url);
            if ((PhpJson.Str(c, "content_type") ?? "json") == "form")
            {
                // For form content, the filled-in JSON is read back and each top-level property
                // becomes a form field. A payload whose top level is not an object yields no
                // fields.
                var pairs = (JsonNode.Parse(payload) as JsonObject)
                    ?.Select(p => new KeyValuePair<string, string>(p.Key, PhpJson.Text(p.Value) ?? "")).ToArray() ?? [];
                req.Content = new FormUrlEncodedContent(pairs);
            }
            else
            {
                req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            }
        }
        else
        {
            req = new HttpRequestMessage(HttpMethod.Get, url);
        }
        // TryAddWithoutValidation passes the configured value through exactly as given, scheme
        // included.
        if (PhpJson.Str(c, "auth_header") is { Length: > 0 } auth)
            req.Headers.TryAddWithoutValidation("Authorization", auth);

        var r = await http.SendAsync(req, TimeSpan.FromSeconds(20), ct);

        var wanted = PhpJson.Str(c, "success_contains") ?? "";
        var ok = r.Successful && (wanted == "" || r.Body.Contains(wanted, StringComparison.OrdinalIgnoreCase));
        // By default the reference is the tag-stripped reply, at most 80 characters.
        var refId = Cut(Strip(r.Body), 80);
        if (ok)
        {
            // A non-empty first capture group of ref_pattern replaces the default reference. An
            // invalid pattern throws ArgumentException, which is ignored, so the default reference
            // stays.
            if (PhpJson.Str(c, "ref_pattern") is { Length: > 0 } pattern)
            {
                try
                {
                    var m = Regex.Match(r.Body, pattern);
                    if (m.Success && m.Groups.Count > 1 && m.Groups[1].Value != "")
                        refId = Cut(m.Groups[1].Value, 80);
                }
                catch (ArgumentException) { }
            }
        }

        // When the stripped reply is empty, the error falls back to the status, for example
        // "Gateway said: HTTP 503".
        var reason = Strip(r.Body);
        return new Result(ok, ok ? refId : null,
                          ok ? null : "Gateway said: " + Cut(reason == "" ? "HTTP " + r.Status : reason, 300),
                          !ok && r.ServerError);
    }

    /// <summary>
    /// Makes a single pass over the original text, so a value that itself contains "{to}" is not
    /// expanded again.
    /// </summary>
    static string Replace(string s, Dictionary<string, string> map) =>
        Regex.Replace(s, @"\{(to|message|sender|unicode)\}", m => map.TryGetValue(m.Value, out var v) ? v : m.Value);

    private async Task<Result> WhatsAppAsync(JsonObject c, string to, string body, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(PhpJson.Str(c, "phone_number_id")) || string.IsNullOrEmpty(PhpJson.Str(c, "token"))
            || string.IsNullOrEmpty(PhpJson.Str(c, "template")))
            return new Result(false, null, "WhatsApp is not fully set up (number id, token, template).", false);

        var req = new HttpRequestMessage(HttpMethod.Post,
            $"https://graph.facebook.com/{PhpJson.Str(c, "version") ?? "v21.0"}/{PhpJson.Str(c, "phone_number_id")}/messages");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", PhpJson.Str(c, "token"));
        // Counts and truncates by Unicode scalar values, so a surrogate pair is never split. A
        // body of 1,200 emoji keeps its first 1,000, which is 2,000 UTF-16 characters.
        var text = body.EnumerateRunes().Count() > 1000 ? string.Concat(body.EnumerateRunes().Take(1000)) : body;
        var payload = new JsonObject
        {
            ["messaging_product"] = "whatsapp",
            ["to"] = to,
            ["type"] = "template",
            ["template"] = new JsonObject
            {
                ["name"] = PhpJson.Str(c, "template"),
                ["language"] = new JsonObject { ["code"] = PhpJson.Str(c, "language") ?? "en" },
                ["components"] = new JsonArray(new JsonObject
                {
                    ["type"] = "body", ["parameters"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
                }),
            },
        };
        req.Content = new StringContent(payload.ToJsonString(PhpJson.Options), Encoding.UTF8, "application/json");

        var r = await http.SendAsync(req, TimeSpan.FromSeconds(20), ct);
        var x = r.Json;
        // The message id comes from messages[0].id of the JSON reply. Without it, the send does
        // not count as successful.
        var id = x?["messages"] is JsonArray a && a.FirstOrDefault() is { } first
            && first["id"] is JsonValue v ? PhpJson.Text(v) : null;
        // The error text prefers error.message from the reply and falls back to the raw body, cut
        // to 300 characters.
        return new Result(r.Successful && !string.IsNullOrEmpty(id), id,
            string.IsNullOrEmpty(id) ? "WhatsApp said: " + Cut(PhpJson.Str(x?["error"], "message") ?? r.Body, 300) : null,
            r.ServerError || r.Status == (int)HttpStatusCode.TooManyRequests);
    }
}
