using System.Data;
using System.Text.Json.Nodes;

using DraraRix.Core.Data;
using DraraRix.Core.Sync;

using Npgsql;

namespace DraraRix.Core.Messaging;

/// <summary>
/// The campus side of cloud messaging. This host trades notices with the cloud over the signed,
/// host-keyed channel the rest of sync uses, so a campus with no inbound reachability still
/// exchanges messages. One exchange hands in:
///
/// 1. the campus's queued notices that were not yet relayed;
/// 2. the ids of notices it still waits on the cloud to settle;
/// 3. the messaging orders still requested or submitted.
///
/// The cloud answers with the notices it accepted, their statuses, the account and the orders.
/// </summary>
public sealed class Relay(CampusSession pdb, IOutboundHttp http)
{
    /// <summary>Run one exchange over the campus's current link.</summary>
    public async Task<Ran> RunAsync(HostLinkRow link, CancellationToken ct = default)
    {
        // Stale notices are expired first, so they are not handed in below.
        await new Sender(pdb, new Gateways(http)).ExpireStaleAsync(link.tenant_id);

        var o = new Outbox(pdb);
        var now = Clock.UtcNow.UtcDateTime;

        // What the campus hands in: the unsent since the last try, and the ids of the notices it
        // still waits on the cloud to settle; sent notices over three days old are settled, and
        // would only be verified again for nothing.
        var fresh = await o.RowsAsync(
@"SELECT id, event, channel, to_phone, recipient_name, body, parts, dedupe_key, student_id, guardian_id, created_by, created_at FROM messages
WHERE tenant_id = @t AND campus_id = @c AND status = 'queued' AND relayed_at IS NULL AND (batch_id IS NOT NULL OR created_at >= @since) ORDER BY created_at LIMIT 500",
            new NpgsqlParameter("t", link.tenant_id), new NpgsqlParameter("c", link.campus_id), new NpgsqlParameter("since", now.AddHours(-Sender.StaleHours)));

        // A sent notice stays waiting for three days while its delivery is unknown or 'delivered',
        // since 'read' may still follow; 'read' and 'undelivered' are final and drop out. Only
        // relayed rows are asked after, since the cloud has never seen the rest.
        var waiting = await pdb.QueryAsync<Guid>(
@"SELECT id FROM messages WHERE tenant_id = @t AND campus_id = @c AND relayed_at IS NOT NULL
AND (status IN ('sending', 'held') OR (status = 'sent' AND sent_at >= @since AND (delivery IS NULL OR delivery = 'delivered')))
ORDER BY relayed_at LIMIT 500",
            new { t = link.tenant_id, c = link.campus_id, since = now.AddDays(-3) });

        // Orders are chosen by tenant alone, not campus, and only while requested or submitted;
        // once the cloud moves them on they stop being sent.
        var orders = await o.RowsAsync(
            "SELECT id, number, amount, status, reference, requested_by, submitted_at, created_at FROM messaging_orders WHERE tenant_id = @t AND status IN ('requested', 'submitted')",
            new NpgsqlParameter("t", link.tenant_id));

        var data = new JsonObject
        {
            ["host_id"] = link.host_id,
            ["messages"] = PhpJson.Rows(fresh),
            ["status_ids"] = new JsonArray(waiting.Select(w => (JsonNode)JsonValue.Create(w.ToString())!).ToArray()),
            ["orders"] = PhpJson.Rows(orders),
        };

        OutboundResponse reply;
        try
        {
            reply = await http.SendAsync(
                Cloud.Request(HttpMethod.Post, link.cloud_url, "/api/v1/messages/relay", link.Key(), data),
                TimeSpan.FromSeconds(30), ct);
        }
        catch (OutboundUnreachable)
        {
            // Nothing was marked relayed, so the same queued notices are offered again on the next
            // run.
            return new Ran(0, 0, "The cloud could not be reached; messages wait on this campus.");
        }

        if (!reply.Successful)
        {
            // Any non-success answer leaves the campus untouched; nothing is applied from it.
            return new Ran(0, 0, $"The cloud answered {reply.Status}.");
        }

        // A body that is not a JSON object is applied as empty, which changes nothing and reports
        // zero counts.
        return await ApplyAsync(link, reply.Data as JsonObject ?? []);
    }

    /// <summary>Store the cloud's answer to an exchange.</summary>
    public Task<Ran> ApplyAsync(HostLinkRow link, JsonObject d)
        => pdb.InTransactionAsync(async () =>
        {
            var now = Clock.UtcNow.UtcDateTime;

            // What the cloud took is handed to its provider.
            var accepted = (d["accepted"] as JsonArray ?? [])
                .Select(PhpJson.Text)
                .Where(PhpJson.IsUuid)
                .Select(Guid.Parse)
                .ToArray();

            if (accepted.Length > 0)
            {
                // Only rows still 'queued' move to 'sending', so an accepted id that a status in
                // this same answer, or an earlier exchange, already settled is not pulled back.
                await pdb.ExecuteAsync(
                    "UPDATE messages SET status = 'sending', relayed_at = @now, updated_at = @now WHERE id = ANY(@ids) AND status = 'queued'",
                    new { ids = accepted, now });
            }

            // Where each went, and what became of it on its way.
            var updated = 0;
            foreach (var s in PhpJson.Objects(d, "statuses"))
            {
                // Any status outside the four the campus knows is stored as 'sending', so an
                // unknown or missing value keeps the notice waiting and it is asked after again on
                // the next exchange.
                var st = PhpJson.Str(s, "status") is "sent" or "failed" or "held" or "cancelled"
                    ? PhpJson.Str(s, "status") : "sending";

                // Delivery values outside the three known ones are stored as null rather than
                // passed through.
                var delivery = PhpJson.Str(s, "delivery") is "delivered" or "read" or "undelivered"
                    ? PhpJson.Str(s, "delivery") : null;

                string? delivered = PhpJson.Str(s, "delivery_error");

                // The tenant check keeps a status for another tenant's id from touching this
                // campus's rows; the sum counts rows actually changed, not statuses received.
                updated += await DynamicRows.ExecAsync(pdb,
                    "UPDATE messages SET status = @st, charge = coalesce(@charge::numeric, 0), provider_ref = @ref, error = @err, hold_reason = @hold, sent_at = @sent, delivery = @del,\n    delivered_at = @dat, delivery_error = @derr, updated_at = @now WHERE id = @id AND tenant_id = @t",
                    new NpgsqlParameter("st", st),
                    DynamicRows.Param("charge", s["charge"]),
                    DynamicRows.Param("ref", s["provider_ref"]),
                    DynamicRows.Param("err", s["error"]),
                    DynamicRows.Param("hold", s["hold_reason"]),
                    DynamicRows.Param("sent", s["sent_at"]),
                    new NpgsqlParameter("del", (object?)delivery ?? DBNull.Value),
                    DynamicRows.Param("dat", s["delivered_at"]),
                    new NpgsqlParameter("derr", (object?)(delivered is { Length: > 200 } ? delivered[..200] : delivered) ?? DBNull.Value),
                    new NpgsqlParameter("now", now),
                    DynamicRows.Param("id", s["id"]),
                    new NpgsqlParameter("t", link.tenant_id));
            }

            // The account: what it may send, its status and the campus's balance, so the
            // balance screen is never older than it.
            if (d["account"] is JsonObject a)
            {
                var row = new JsonObject
                {
                    ["status"] = a["status"]?.DeepClone(),
                    ["sandbox"] = PhpJson.Bool(a, "sandbox"),
                    ["sms_enabled"] = PhpJson.Bool(a, "sms_enabled"),
                    ["sms_route"] = a["sms_route"]?.DeepClone(),
                    ["sms_sender"] = a["sms_sender"]?.DeepClone(),
                    ["sms_rate"] = a["sms_rate"]?.DeepClone(),
                    ["whatsapp_enabled"] = PhpJson.Bool(a, "whatsapp_enabled"),
                    ["whatsapp_number"] = a["whatsapp_number"]?.DeepClone(),
                    ["whatsapp_rate"] = a["whatsapp_rate"]?.DeepClone(),
                    ["credit_limit"] = a["credit_limit"]?.DeepClone(),
                    ["remote_balance"] = d["balance"]?.DeepClone() ?? 0,
                    ["remote_synced_at"] = PhpJson.Iso(Clock.UtcNow),
                    ["updated_at"] = PhpJson.Iso(Clock.UtcNow),
                    ["created_at"] = PhpJson.Iso(Clock.UtcNow),
                };

                await DynamicRows.UpdateOrInsertAsync(pdb, "messaging_accounts",
                    new JsonObject { ["tenant_id"] = link.tenant_id.ToString() }, row);
            }
            else if (d.ContainsKey("account"))
            {
                await pdb.ExecuteAsync(
                    "UPDATE messaging_accounts SET status = 'inactive', remote_synced_at = @now WHERE tenant_id = @t",
                    new { t = link.tenant_id, now });
            }

            // The cloud only reports an order's status and when it was paid.
            foreach (var o in PhpJson.Objects(d, "orders"))
            {
                await DynamicRows.ExecAsync(pdb,
                    "UPDATE messaging_orders SET status = @st, paid_at = @paid, updated_at = @now WHERE id = @id AND tenant_id = @t",
                    DynamicRows.Param("st", o["status"]),
                    DynamicRows.Param("paid", o["paid_at"]),
                    new NpgsqlParameter("now", now),
                    DynamicRows.Param("id", o["id"]),
                    new NpgsqlParameter("t", link.tenant_id));
            }

            // Relayed counts accepted ids as the cloud sent them, including ones no longer queued
            // here.
            return new Ran(accepted.Length, updated, null);
        }, IsolationLevel.ReadCommitted);

    /// <summary>The outcome of an exchange, as the campus reports it to admin.</summary>
    public sealed record Ran(int Relayed, int Updated, string? Error);
}
