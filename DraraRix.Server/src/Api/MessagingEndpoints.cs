/*
 * Exposes the messaging HTTP API and the provider callbacks. Staff-device routes each open the
 * request's database, wrap it in a MessageCenter, and return DomainJson envelopes that carry a
 * message, template and args. Send and retry only queue work, then nudge the sender worker through
 * WorkerSignals. The two hook routes sit outside the staff-device filter: they resolve a gateway
 * by id, token and channel, then hand the parsed input to DeliveryReports. The
 * notification-settings routes rebuild their full settings object after each save.
 */
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Messaging;
using DraraRix.Server.Workers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;

namespace DraraRix.Server.Api;

/// <summary>
/// Messaging for staff devices: the outbox and the composer, cost estimates
/// before sending, SMS credit orders, and the notification rules. Sending
/// only queues — the sender worker delivers. The provider's delivery reports
/// arrive on their own hooks.
/// </summary>
public static class MessagingEndpoints
{
    /// <summary>
    /// The outbox status filters this listing accepts; any other value, null included, is treated
    /// as no filter.
    /// </summary>
    static readonly string[] Statuses = ["queued", "sent", "failed", "held", "cancelled"];

    /// <summary>
    /// Mapped on the given group: the staff routes go on a child group, while the hooks go straight
    /// onto it.
    /// </summary>
    public static void Map(RouteGroupBuilder api)
    {
        // The DeviceAuth filter covers every route mapped on g, but not the hooks mapped on api
        // further down.
        var g = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        // The outbox report and the composer.
        g.MapGet("messages", async (string? status, Guid? batch, string? channel, HttpContext http, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var mc = new MessageCenter(db);
            // The messages.send permission gates the whole outbox page, including the account and
            // cost figures.
            await new Authorizer(db).RequireAsync("messages.send");
            // For example, status=sent passes through, while status=bogus or no status at all
            // becomes null.
            var st = Statuses.Contains(status) ? status : null;   // unknown filters the outbox open
            var account = await mc.AccountAsync();
            // The raw channel still goes to the outbox query; only the echoed value below is
            // narrowed to sms or whatsapp.
            var outbox = await mc.OutboxAsync(st, batch, channel, ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request));
            return DomainJson.Data(new
            {
                account,
                outbox,
                channel = channel is "sms" or "whatsapp" ? channel : null,
                status = st, batch,
                batches = await mc.BatchesAsync(8),
                sections = await mc.SectionsAsync(),
                events = Events(),
                // The template of the fees.reminder rule.
                txnReminder = (await mc.RulesAsync()).First(r => r.Event == "fees.reminder").Template,
                canManage = await new Authorizer(db).CanAsync("messages.manage"),
                // The cost of one message on each channel.
                cost = new
                {
                    sms = await mc.CostAsync("sms", 1),
                    whatsapp = await mc.CostAsync("whatsapp", 1),
                },
                signature = await mc.SignatureAsync(),
            });
        });
        g.MapPost("messages/estimate", async (AudienceRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Estimates with the same defaults as send (empty audience, the sms channel), so a
            // quote matches what send would queue.
            var est = await new MessageCenter(db).EstimateAsync(req.Audience ?? "", req.Sections, req.Channel ?? "sms", req.Text);
            return DomainJson.Data(est);
        });
        g.MapPost("messages/send", async (AudienceRequest req, RequestContext rc, WorkerSignals signals) =>
        {
            var db = await rc.DbAsync();
            // Queues the batch and reports its id along with the recipient and message counts,
            // which are returned with status 201.
            var sent = await new MessageCenter(db).SendAsync(req.Audience ?? "", req.Sections, req.Channel ?? "sms", req.Title, req.Text);
            // Without the nudge, the queued rows wait for the sender worker's next pass of its
            // own.
            signals.NudgeSender();                                // so it goes out within seconds
            var m = MonthlyFeesEndpoints.Msg("Queued. Messages go out within a minute; delivery shows below.");
            return DomainJson.Data(new { batchId = sent.BatchId, recipients = sent.Recipients, messages = sent.Messages, message = m.message, template = m.template, args = m.args }, 201);
        });
        // Buying SMS credit: an order, payment, the reference, credit once verified.
        g.MapPost("messages/credit", async (CreditRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A missing amount is passed on as an empty string; the route answers 201 with the id
            // of the new order.
            var id = await new MessageCenter(db).RequestCreditAsync(req.Amount ?? "");
            var m = MonthlyFeesEndpoints.Msg("Credit order created. Pay Fenrelia and enter the transaction reference; credit is added once verified.");
            return DomainJson.Data(new { id, message = m.message, template = m.template, args = m.args }, 201);
        });
        g.MapPost("messages/orders/{id:guid}", async (Guid id, ReferenceRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Attaches the payment reference to the order named in the route; a missing reference
            // becomes an empty string.
            await new MessageCenter(db).SubmitOrderAsync(id, req.Reference ?? "");
            var m = MonthlyFeesEndpoints.Msg("Payment reference sent to Fenrelia for verification.");
            return DomainJson.Data(new { message = m.message, template = m.template, args = m.args });
        });
        g.MapPost("messages/{id:guid}/cancel", async (Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Only the message id is passed; what may be cancelled is decided by MessageCenter.
            await new MessageCenter(db).CancelAsync(id);
            var m = MonthlyFeesEndpoints.Msg("Cancelled. It will not be sent.");
            return DomainJson.Data(new { message = m.message, template = m.template, args = m.args });
        });
        g.MapPost("messages/{id:guid}/retry", async (Guid id, RequestContext rc, WorkerSignals signals) =>
        {
            var db = await rc.DbAsync();
            // Requeues the message and nudges the sender, as send does.
            await new MessageCenter(db).RetryAsync(id);
            signals.NudgeSender();                                // back in the queue — go now, like send does
            var m = MonthlyFeesEndpoints.Msg("Back in the queue.");
            return DomainJson.Data(new { message = m.message, template = m.template, args = m.args });
        });

        // The notification rules.
        g.MapGet("settings/notifications", async (RequestContext rc) => DomainJson.Data(await SettingsAsync(rc)));
        g.MapPost("settings/notifications/signature", async (SignatureRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // The signature is passed through as given, null included; the reply carries the
            // rebuilt settings.
            await new MessageCenter(db).SaveSignatureAsync(req.Signature);
            var m = MonthlyFeesEndpoints.Msg("Saved. Messages now end with this name.");
            return DomainJson.Data(new { message = m.message, template = m.template, args = m.args, settings = await SettingsAsync(rc) });
        });
        g.MapPost("settings/notifications/{event}", async (string @event, RuleRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Channel defaults to sms and language to en. The reply text depends on Enabled, and
            // the settings are read after the save.
            await new MessageCenter(db).SaveRuleAsync(@event, req.Enabled, req.Channel ?? "sms", req.Language ?? "en", req.Template);
            var m = MonthlyFeesEndpoints.Msg(req.Enabled ? "Switched on. Saved." : "Saved — this notification is off.");
            return DomainJson.Data(new { message = m.message, template = m.template, args = m.args, settings = await SettingsAsync(rc) });
        });

        // The provider's SMS delivery reports; the address carries the
        // gateway id and its token.
        api.MapMethods("hooks/dlr/{gateway}/{token}", ["GET", "POST"], async (string gateway, string token, HttpRequest req, PlatformDb platform) =>
        {
            // Hooks use the platform database, not a per-request tenant one, because the gateway
            // is found from the route alone.
            await using var pdb = await platform.OpenAsync();
            var dlr = new DeliveryReports(pdb);
            // The gateway must match the id, the token and the sms channel; any miss gives 404.
            var gw = await dlr.GatewayAsync(gateway, token, "sms");
            if (gw is null) return Results.Json(new { ok = false }, statusCode: 404);
            // Each key's values are joined into one string, since StringValues.ToString
            // comma-joins multiple values.
            var input = req.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
            if (req.HasFormContentType)                            // a POSTed form merges with the query
            {
                var form = await req.ReadFormAsync();
                // Form fields overwrite query keys of the same name, so a status sent in both
                // takes the form's value.
                foreach (var f in form) input[f.Key] = f.Value.ToString();
            }
            var ok = await dlr.SmsAsync(gw, input);
            // A known gateway always answers ok, with recorded carrying SmsAsync's result.
            return Results.Json(new { ok = true, recorded = ok });
        });
        // WhatsApp: verification GETs and signed POSTs of statuses land on
        // one URL per gateway.
        api.MapMethods("hooks/whatsapp/{gateway}/{token}", ["GET", "POST"], async (string gateway, string token, HttpRequest req, PlatformDb platform) =>
        {
            await using var pdb = await platform.OpenAsync();
            var dlr = new DeliveryReports(pdb);
            var gw = await dlr.GatewayAsync(gateway, token, "whatsapp");
            if (gw is null) return Results.Json(new { ok = false }, statusCode: 404);
            // A GET is the subscription handshake; anything else is treated as a status delivery.
            if (HttpMethods.IsGet(req.Method))                     // the subscribe handshake
            {
                // Reads a key and, if it is empty, retries with dots turned to underscores, so
                // hub.mode also matches hub_mode.
                static string? Q(HttpRequest r, string k) => r.Query[k].ToString() is { Length: > 0 } v ? v : r.Query[k.Replace('.', '_')].ToString();
                // FixedTimeEquals compares in time independent of where the bytes differ, and is
                // false when the lengths differ.
                var ok = Q(req, "hub.mode") == "subscribe" &&
                    System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                        System.Text.Encoding.ASCII.GetBytes(DeliveryReports.Token(gw.Id)),
                        System.Text.Encoding.ASCII.GetBytes(Q(req, "hub.verify_token") ?? ""));
                // On success, the challenge is echoed back as plain text; a wrong mode or token
                // gives 403.
                return ok ? Results.Text(Q(req, "hub.challenge") ?? "", "text/plain") : Results.StatusCode(403);
            }
            using var reader = new StreamReader(req.Body);
            var body = await reader.ReadToEndAsync();
            // The signature is checked against the raw body text before parsing, so parsing cannot
            // alter the signed bytes.
            if (!DeliveryReports.SignatureOk(gw, body, req.Headers["X-Hub-Signature-256"].FirstOrDefault())) return Results.Json(new { ok = false }, statusCode: 401);
            System.Text.Json.Nodes.JsonNode? root = null;
            // A body that is not valid JSON leaves root null, and it is still passed on to
            // WhatsAppAsync.
            try { root = System.Text.Json.Nodes.JsonNode.Parse(body); } catch (System.Text.Json.JsonException) { }
            var n = await dlr.WhatsAppAsync(gw, root);
            return Results.Json(new { ok = true, recorded = n });
        });
    }

    // ---- payloads ---------------------------------------------------------

    public sealed record AudienceRequest(string? Audience, IReadOnlyList<Guid>? Sections, string? Channel, string? Title, string? Text);
    public sealed record CreditRequest(string? Amount);
    public sealed record ReferenceRequest(string? Reference);
    public sealed record RuleRequest(bool Enabled, string? Channel, string? Language, string? Template);
    public sealed record SignatureRequest(string? Signature);

    /// <summary>
    /// Turns each Templates.Events entry into its key as id plus label, description, audience and
    /// placeholders for the composer.
    /// </summary>
    static object Events() => Templates.Events
        .Select(e => new { id = e.Key, e.Value.Label, e.Value.Description, e.Value.Audience, e.Value.Placeholders })
        .ToList();

    /// <summary>
    /// Builds the object shared by the settings GET and both settings POSTs. It requires
    /// messages.manage, and in the POSTs that check runs after the save.
    /// </summary>
    static async Task<object> SettingsAsync(RequestContext rc)
    {
        var db = await rc.DbAsync();
        await new Authorizer(db).RequireAsync("messages.manage");
        var mc = new MessageCenter(db);
        // The ->> operator returns text, or null when branding or sms_signature is absent, so the
        // raw stored value comes back unformatted.
        var signature = await db.ScalarAsync<string?>("SELECT settings->'branding'->>'sms_signature' FROM tenants WHERE id = @t", new { t = db.Tenant });
        return new
        {
            account = await mc.AccountAsync(),
            rules = await mc.RulesAsync(),
            cost = new { sms = await mc.CostAsync("sms", 1), whatsapp = await mc.CostAsync("whatsapp", 1) },
            signature,
            school = await db.ScalarAsync<string>("SELECT name FROM tenants WHERE id = @t", new { t = db.Tenant }),
        };
    }
}
