/*
 * Turns delivery receipts from SMS gateways and WhatsApp webhooks into delivery states on sent
 * messages. GatewayAsync checks the gateway id and URL token, then loads and decrypts that
 * gateway's config. SmsAsync reads one receipt from request parameters, and WhatsAppAsync walks
 * every status in a webhook payload. Both map provider codes to undelivered, delivered or read and
 * pass them to ApplyAsync. ApplyAsync updates the latest matching sent message only when the new
 * state ranks higher.
 */
using DraraRix.Core.Data;
using DraraRix.Core.Sync;
using Npgsql;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace DraraRix.Core.Messaging;

/// <summary>Provider delivery receipts: feeds SMS gateway and WhatsApp statuses
/// back into recorded messages.
/// Delivered beats undelivered -- a late receipt can't un-deliver a message.</summary>
public sealed class DeliveryReports(CampusSession db)
{
    /// <summary>
    /// Config holds the decrypted gateway settings and is an empty object when the decrypted text
    /// is not a JSON object.
    /// </summary>
    public sealed record Gateway(Guid Id, Guid TenantId, string Channel, JsonObject Config);

    /// <summary>
    /// Status codes are compared after trimming and upper-casing, so "delivrd" matches DELIVRD.
    /// </summary>
    private static readonly string[] SmsDelivered =
        ["DELIVRD", "DELIVERED", "DELIVERED_TO_HANDSET", "DELIVERY_SUCCESS", "SUCCESS", "1"];

    private static readonly string[] SmsFailed =
        ["UNDELIV", "UNDELIVERED", "UNDELIVERABLE", "FAILED", "REJECTD", "REJECTED", "EXPIRED", "DELETED", "ERROR", "2", "16"];

    /// <summary>The per-gateway secret segment the receipt URL carries.</summary>
    public static string Token(Guid gatewayId) =>
        LaravelCrypt.Require().HmacWithAppKey("dlr|" + gatewayId).Substring(0, 32);

    /// <summary>
    /// Returns null when the id is malformed, the token does not match, or no gateway with this id
    /// exists on the requested channel.
    /// </summary>
    public async Task<Gateway?> GatewayAsync(string gatewayId, string token, string channel)
    {
        // The length check accepts only the 36-character hyphenated form. FixedTimeEquals returns
        // false when the lengths differ, so a missing or short token fails too.
        if (!Guid.TryParse(gatewayId, out var id) || gatewayId.Length != 36
            || !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Token(id)), Encoding.ASCII.GetBytes(token ?? "")))
            return null;
        var row = await db.FirstOrDefaultAsync<(Guid id, Guid tenant_id, string channel, string config)?>(
            "SELECT id, tenant_id, channel, config FROM messaging_gateways WHERE id = @id AND channel = @ch",
            new { id, ch = channel });
        if (row is null)
            return null;
        var json = JsonNode.Parse(LaravelCrypt.Require().DecryptString(row.Value.config)) as JsonObject;
        return new Gateway(row.Value.id, row.Value.tenant_id, row.Value.channel, json ?? new JsonObject());
    }

    public async Task<bool> SmsAsync(Gateway g, IReadOnlyDictionary<string, string> input)
    {
        // Each gateway can rename the query parameters that carry the message reference and the
        // status, with "id" and "status" as defaults.
        var refKey = PhpJson.Str(g.Config, "dlr_ref_param") ?? "id";
        var statusKey = PhpJson.Str(g.Config, "dlr_status_param") ?? "status";
        var reference = (input.GetValueOrDefault(refKey) ?? "").Trim();
        var status = (input.GetValueOrDefault(statusKey) ?? "").Trim().ToUpperInvariant();
        if (reference == "" || status == "")
            return false;
        // A status in neither list returns false and leaves the message unchanged.
        string? state = Array.IndexOf(SmsDelivered, status) >= 0 ? "delivered"
            : Array.IndexOf(SmsFailed, status) >= 0 ? "undelivered" : null;
        if (state is null)
            return false;
        return await ApplyAsync(g.TenantId, "sms", reference, state,
            error: state == "undelivered" ? "Network reported " + status : null);
    }

    /// <summary>
    /// Returns how many statuses changed a message. Statuses with an unknown value or no string id
    /// are skipped without stopping the loop.
    /// </summary>
    public async Task<int> WhatsAppAsync(Gateway g, JsonNode? payload)
    {
        var applied = 0;
        // The payload nests entry[] → changes[] → value → statuses[].
        foreach (var entry in PhpJson.Objects(payload, "entry"))
        foreach (var change in PhpJson.Objects(entry, "changes"))
        foreach (var st in PhpJson.Objects(change["value"], "statuses"))
        {
            string? state = PhpJson.Str(st, "status") switch
            {
                "delivered" => "delivered",
                "read" => "read",
                "failed" => "undelivered",
                _ => null,
            };
            if (state is null || st["id"] is not JsonValue idNode
                || !idNode.TryGetValue<string>(out var waId))
                continue;
            string? error = null;
            if (state == "undelivered")
            {
                // The stored error is the first error's title, else its message, else "Failed",
                // and it is cut to 180 characters.
                var errors = st["errors"] as JsonArray;
                if (PhpJson.Str(errors?.FirstOrDefault(), "title") is { } title)
                    error = title;
                else
                    error = PhpJson.Str(errors?.FirstOrDefault(), "message") ?? "Failed";
                if (error.Length > 180)
                    error = error[..180];
            }
            // Only an all-digit timestamp is read, as Unix seconds. Anything else leaves it null,
            // and ApplyAsync then uses the current time.
            DateTimeOffset? at = PhpJson.Str(st, "timestamp") is { Length: > 0 } ts
                && ts.All(char.IsAsciiDigit) ? DateTimeOffset.FromUnixTimeSeconds(long.Parse(ts)) : null;
            if (await ApplyAsync(g.TenantId, "whatsapp", waId, state, error, at))
                applied++;
        }

        return applied;
    }

    /// <summary>App-secret signature over the raw body; a gateway without an
    /// app_secret passes.</summary>
    public static bool SignatureOk(Gateway g, string body, string? header)
    {
        var secret = PhpJson.Str(g.Config, "app_secret") ?? "";
        if (secret == "")
            return true;
        if (header is null)
            return false;
        // The header must be exactly "sha256=" followed by the lowercase hex HMAC of the body.
        // Uppercase hex does not match.
        var expected = "sha256=" + Convert.ToHexStringLower(
            HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(body)));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(header));
    }

    /// <summary>
    /// Matches only messages with status 'sent'. When several share the reference, the most
    /// recently sent one is used.
    /// </summary>
    public async Task<bool> ApplyAsync(Guid tenantId, string channel, string reference,
        string state, string? error = null, DateTimeOffset? at = null)
    {
        Dictionary<string, int> rank = new()
        {
            ["undelivered"] = 0,
            ["delivered"] = 1,
            ["read"] = 2,
        };
        var row = await db.FirstOrDefaultAsync<(Guid id, string? delivery)?>(
            """
            SELECT id, delivery FROM messages
            WHERE tenant_id = @t AND channel = @ch AND provider_ref = @ref AND status = 'sent'
            ORDER BY sent_at DESC LIMIT 1
            """,
            new { t = tenantId, ch = channel, @ref = reference.Length > 80 ? reference[..80] : reference });
        if (row is null)
            return false;
        var current = row.Value.delivery;
        // A message with no state yet takes any state. After undelivered, only delivered or read
        // can follow. After delivered or read, the state can only climb: delivered→read applies,
        // while read→delivered or a repeated delivered returns false.
        var apply = current is null
            || (current == "undelivered"
                ? state != "undelivered"
                : state != "undelivered" && rank[state] > rank[current]);
        if (!apply)
            return false;
        var n = await db.ExecuteAsync(
            "UPDATE messages SET delivery = @d, delivered_at = @at, delivery_error = @e, updated_at = @now WHERE id = @id",
            new
            {
                d = state,
                at = state == "undelivered" ? null : (DateTime?)(at ?? Clock.UtcNow).UtcDateTime,
                e = error,
                now = Clock.UtcNow.UtcDateTime,
                id = row.Value.id,
            });
        return n > 0;
    }
}
