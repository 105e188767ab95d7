using System.Text.Json.Nodes;

namespace DraraRix.Cloud;

/// <summary>The exchange, messaging relay and licence routes of the cloud stand-in.</summary>
/// <remarks>
/// Stands in for the cloud's billing, helpdesk, SMS gateway and licence server, none of which is
/// rebuilt here: what the campus hands in is recorded under the data folder, and every answer says
/// nothing is paid or decided. No invoices, plan decisions, paid intents or ticket replies; the
/// messaging account stays inactive (the add-on is unpaid); the licence server always refuses.
/// </remarks>
public static class Rounds
{
    // Keys that hold the campus's data mirror rather than anything billing or the helpdesk acts on.
    private static readonly string[] MirrorKeys = ["mirror", "bell_slots", "mirror_users", "role_permissions", "mirror_deletions", "number_series", "host_id"];

    private static readonly Lock Writing = new();

    public static void MapRounds(this WebApplication app, string dataDir)
    {
        // Exchange.cs: plan, invoices, announcements, tickets, leave and paid intents come back; all empty.
        app.MapPost("/api/v1/sync/exchange", async (HttpRequest req) =>
        {
            if (Tenant(app, req) is not { } t) return Unknown();
            JsonObject body = await BodyAsync(req);
            Record(dataDir, t, "exchange.jsonl", body, MirrorKeys);
            return Sync.Data(new JsonObject
            {
                ["invoices"] = new JsonArray(), ["plan_requests"] = new JsonArray(), ["announcements"] = new JsonArray(),
                ["tickets"] = new JsonArray(), ["ticket_messages"] = new JsonArray(), ["leave_requests"] = new JsonArray(),
                ["notice_acks"] = new JsonArray(), ["paid_intents"] = new JsonArray(), ["releases"] = new JsonArray(),
            });
        });

        // Relay.cs: nothing is taken for sending, no status is known, the account is inactive and no order moves on.
        app.MapPost("/api/v1/messages/relay", async (HttpRequest req) =>
        {
            if (Tenant(app, req) is not { } t) return Unknown();
            JsonObject body = await BodyAsync(req);
            Record(dataDir, t, "relay.jsonl", body, ["host_id", "status_ids"]);
            return Sync.Data(new JsonObject
            {
                ["accepted"] = new JsonArray(), ["statuses"] = new JsonArray(),
                ["account"] = new JsonObject { ["status"] = "inactive", ["sandbox"] = false, ["sms_enabled"] = false, ["whatsapp_enabled"] = false },
                ["balance"] = 0, ["orders"] = new JsonArray(),
            });
        });

        // LicenceService.cs: no Bearer key is sent; the error's code and message are what the campus shows.
        foreach (string path in new[] { "/api/v1/licence/activate-code", "/api/v1/licence/check-in", "/api/v1/licence/counters" })
        {
            app.MapPost(path, () => Sync.Error(403, "licence.refused", "DraraRix online is a stand-in here; it issues no licence."));
        }
    }

    /// <summary>The school of the Bearer key, when the key is listed under Campuses.</summary>
    private static string? Tenant(WebApplication app, HttpRequest req) =>
        Campuses.Find(app.Configuration, req.Headers.Authorization)?.TenantId.ToString();

    private static IResult Unknown() => Sync.Error(401, "unauthenticated", "This sync key is not known here.");

    /// <summary>The request's JSON object; a body that is not one is taken as empty.</summary>
    private static async Task<JsonObject> BodyAsync(HttpRequest req)
    {
        try
        {
            return await JsonNode.ParseAsync(req.Body) as JsonObject ?? [];
        }
        catch (System.Text.Json.JsonException)
        {
            return [];
        }
    }

    /// <summary>Appends the non-empty members of what came up, less <paramref name="skip"/>, as one line.</summary>
    private static void Record(string dataDir, string tenant, string file, JsonObject body, string[] skip)
    {
        JsonObject line = [];
        foreach ((string k, JsonNode? v) in body)
        {
            if (!skip.Contains(k) && v is not null && v is not JsonArray { Count: 0 }) line[k] = v.DeepClone();
        }

        if (line.Count == 0) return;
        line["received_at"] = DateTime.UtcNow.ToString("O");
        string dir = Path.Combine(dataDir, tenant);
        lock (Writing)
        {
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, file), line.ToJsonString() + "\n");
        }
    }
}
