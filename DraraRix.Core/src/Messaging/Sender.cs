using System.Text.Json.Nodes;
using Dapper;
using DraraRix.Core.Data;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Messaging;

/// <summary>Sends the queued messages through each school's gateway.</summary>
/// <remarks>A message is charged BEFORE it is handed to the gateway, and the charge, the status change and the attempt count commit in one transaction, so a worker that dies mid-send cannot double-charge (the ledger has a unique (message, kind) for chargebacks) and cannot lose the count. Failures refund after the commit, and only when a charge was actually taken.</remarks>
public sealed class Sender(CampusSession db, Gateways gateways)
{
    /// <summary>Attempts before a message is given up on. Each retry waits longer.</summary>
    public const int MaxAttempts = 3;

    /// <summary>Queued messages older than this never get sent.</summary>
    public const int StaleHours = 24;

    /// <summary>Sends up to <paramref name="limit"/> queued messages, oldest first.</summary>
    public async Task<Stats> RunAsync(Guid? tenantId = null, int limit = 200, CancellationToken ct = default)
    {
        int sent = 0, failed = 0, held = 0, retry = 0;
        // Expiry runs first, so a message over a day old is cancelled instead of being picked up
        // below.
        await ExpireStaleAsync(tenantId);
        var ids = await db.QueryAsync<Guid>($"""
            SELECT id FROM messages m WHERE status = 'queued' {(tenantId is null ? "" : "AND tenant_id = @t")}
            {(Outbox.Edition == "campus" ? "AND NOT EXISTS (SELECT 1 FROM host_links h WHERE h.tenant_id = m.tenant_id AND h.campus_id = m.campus_id)" : "")}
            AND (next_attempt_at IS NULL OR next_attempt_at <= @now) AND (batch_id IS NOT NULL OR created_at >= @since) ORDER BY created_at LIMIT {limit}
            """, new { t = tenantId, now = Clock.UtcNow.UtcDateTime, since = Clock.UtcNow.UtcDateTime.AddHours(-StaleHours) });
        foreach (var id in ids)
        {
            var outcome = await OneAsync(id, ct);
            switch (outcome)
            {
                case "sent": sent++; break;
                case "failed": failed++; break;
                case "held": held++; break;
                case "retry": retry++; break;
            }
        }
        return new(sent, failed, held, retry);
    }

    /// <summary>Sends one message by id. Claims it first, so two workers racing on the same id cannot both send it.</summary>
    public async Task<string> OneAsync(Guid id, CancellationToken ct = default)
    {
        var plan = await db.InTransactionAsync<object?>(async () =>
        {
            var m = await db.FirstOrDefaultAsync<Msg>(
                "SELECT id, tenant_id, channel, to_phone, body, parts::int AS parts, attempts::int AS attempts FROM messages WHERE id = @id AND status = 'queued' FOR UPDATE SKIP LOCKED", new { id });
            if (m is null) return null; // gone, already claimed, or not queued any more
            var acct = await db.FirstOrDefaultAsync<Notifier.AccountRow>("SELECT * FROM messaging_accounts WHERE tenant_id = @t", new { t = m.tenant_id });
            var hold = acct is null || acct.status != "active"
                ? "SMS & WhatsApp add-on is not active"
                : m.channel == "sms" && !acct.sms_enabled ? "SMS is not switched on for this school"
                : m.channel == "whatsapp" && !acct.whatsapp_enabled ? "WhatsApp is not switched on for this school"
                : null;
            (string Driver, JsonObject Config)? gateway = null;
            // Sandbox accounts never look up a gateway. The job goes to the "sandbox" driver with
            // an empty config.
            if (hold is null && acct!.sandbox == false)
            {
                var g = await db.FirstOrDefaultAsync<(string driver, string config)?>(
                    "SELECT driver, config FROM messaging_gateways WHERE tenant_id = @t AND channel = @ch", new { t = m.tenant_id, ch = m.channel });
                if (g is not null)
                {
                    // The gateway config is stored encrypted; decrypt it only here, where it is used.
                    var config = JsonNode.Parse(LaravelCrypt.Require().DecryptString(g.Value.config)) as JsonObject;
                    gateway = (g.Value.driver, config ?? []);
                }
                // With no gateway row for this channel the message is held, not failed, so it can
                // be released once one is set up.
                hold = gateway is null ? $"The {(m.channel == "sms" ? "SMS" : "WhatsApp")} gateway is not set up yet" : null;
            }
            // A retried message already has its charge row, so it is neither charged again nor
            // re-checked against the balance.
            var charged = await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM messaging_ledger WHERE message_id = @id AND kind = 'charge')", new { id = m.id });
            // SMS is billed per part and WhatsApp once per message, and sandbox accounts are free.
            // For example, a rate of 0.05 with 3 parts gives 0.15.
            var charge = acct is not null && !acct.sandbox
                ? Money.Of((m.channel == "sms" ? acct.sms_rate : acct.whatsapp_rate) * (m.channel == "sms" ? m.parts : 1))
                : 0m;
            if (hold is null && !charged && charge > 0)
            {
                // Locks the school's account row so concurrent workers charging the same school
                // check and debit the balance one at a time. Without it, two sends could both pass
                // the credit check against the same balance.
                await db.ExecuteAsync("SELECT id FROM messaging_accounts WHERE tenant_id = @t FOR UPDATE", new { t = m.tenant_id });
                var balance = Money.Of(await db.ScalarAsync<decimal?>("SELECT coalesce(sum(amount), 0) FROM messaging_ledger WHERE tenant_id = @t", new { t = m.tenant_id }) ?? 0m);
                // The balance may go negative down to the credit limit. For example, a balance of
                // 2.00, a charge of 3.00 and a limit of 5.00 give -1.00, which is above -5.00, so
                // the message is sent.
                if (balance - charge < -Money.Of(acct!.credit_limit)) hold = "No message credit left";
            }
            var now = Clock.UtcNow.UtcDateTime;
            if (hold is not null)
            {
                await db.ExecuteAsync("UPDATE messages SET status = 'held', hold_reason = @h, updated_at = @now WHERE id = @id", new { m.id, h = hold, now });
                return "held";
            }
            // The ledger stores the charge as a negative amount, so summing the ledger gives the
            // remaining credit.
            if (!charged && charge > 0)
                await db.ExecuteAsync("INSERT INTO messaging_ledger (tenant_id, message_id, kind, amount, note, created_at) VALUES (@t, @id, 'charge', @a, @note, @now)",
                    new { t = m.tenant_id, id = m.id, a = -charge, note = m.channel.ToUpperInvariant() + " to " + m.to_phone, now });
            // The attempt count is raised in the same transaction as the charge, so a crash after
            // the commit still counts this try.
            await db.ExecuteAsync("UPDATE messages SET status = 'sending', charge = @c, attempts = @n, hold_reason = NULL, updated_at = @now WHERE id = @id",
                new { m.id, c = charge, n = (short)(m.attempts + 1), now });
            // Reaching this line means hold is null, so acct is not null, and gateway is set
            // unless the account is in sandbox.
            return (object?)new Job(m, acct.sandbox ? "sandbox" : gateway!.Value.Driver, gateway?.Config ?? [], m.channel == "sms" ? acct.sms_sender : acct.whatsapp_number, m.attempts + 1);
        }, System.Data.IsolationLevel.ReadCommitted);

        // A null plan means the row was not claimable. A string means it was held inside the
        // transaction.
        if (plan is null) return "skipped";
        if (plan is string done) return done;
        var job = (Job)plan;
        var result = await gateways.SendAsync(job.Driver, job.Config, job.M.channel, job.M.to_phone, job.M.body, job.From, ct);
        // The network happens with no transaction open and none of the table locked, so a slow gateway cannot pile up waiting workers. The row is in 'sending' and this message id only, so nothing else can change it in the meantime.
        return await db.InTransactionAsync(async () =>
        {
            var now = Clock.UtcNow.UtcDateTime;
            if (result.Ok)
            {
                await db.ExecuteAsync("UPDATE messages SET status = 'sent', provider_ref = @ref, error = NULL, sent_at = @now, updated_at = @now WHERE id = @id",
                    new { job.M.id, @ref = result.Ref, now });
                return "sent";
            }
            // Attempt includes this try, so with MaxAttempts = 3 a temporary failure on the third
            // try is refunded and marked failed.
            if (result.Retry && job.Attempt < MaxAttempts)
            {
                await db.ExecuteAsync("UPDATE messages SET status = 'queued', error = @e, next_attempt_at = @next, updated_at = @now WHERE id = @id",
                    new { job.M.id, e = result.Error, next = now.AddMinutes(5 * job.Attempt), now });
                return "retry";
            }
            await RefundAsync(job.M.id, job.M.tenant_id, result.Error);
            return "failed";
        }, System.Data.IsolationLevel.ReadCommitted);
    }

    private async Task RefundAsync(Guid id, Guid tenant, string error)
    {
        // Only a message with a charge row gets a refund, so sandbox, free and held messages just
        // change status.
        var charged = await db.ScalarAsync<decimal?>("SELECT amount FROM messaging_ledger WHERE message_id = @id AND kind = 'charge'", new { id });
        var now = Clock.UtcNow.UtcDateTime;
        if (charged is not null)
            await db.ExecuteAsync("INSERT INTO messaging_ledger (tenant_id, message_id, kind, amount, note, created_at) VALUES (@t, @id, 'refund', @a, 'Not delivered: credit returned', @now)" +
                "\nON CONFLICT DO NOTHING", new { t = tenant, id, a = -Money.Of(charged.Value), now });
        await db.ExecuteAsync("UPDATE messages SET status = 'failed', error = @e, updated_at = @now WHERE id = @id", new { id, e = error, now });
    }

    /// <summary>Cancels ordinary queued and held messages that have waited too long.</summary>
    /// <remarks>Messages that belong to a batch are left alone.</remarks>
    public async Task ExpireStaleAsync(Guid? tenantId)
    {
        // At most 500 messages per run; any left over are picked up on later runs. Batch messages
        // are never expired here.
        var stale = await db.QueryAsync<(Guid id, Guid tenant_id)>("SELECT id, tenant_id FROM messages WHERE status IN ('queued', 'held') AND batch_id IS NULL " +
            "AND created_at < @before " + (tenantId is null ? "" : "AND tenant_id = @t") + " LIMIT 500",
            new { before = Clock.UtcNow.UtcDateTime.AddHours(-StaleHours), t = tenantId });
        foreach (var s in stale)
            await db.InTransactionAsync(async () =>
            {
                // The row is locked and re-checked first, so a message another worker has claimed
                // is left alone.
                var still = await db.FirstOrDefaultAsync<Guid?>("SELECT id FROM messages WHERE id = @id AND status IN ('queued', 'held') FOR UPDATE", new { s.id });
                if (still is null) return;
                // The refund and the cancel share one transaction, so a message is never cancelled
                // without its credit being returned.
                await RefundAsync(s.id, s.tenant_id, "Not sent within a day, so it was dropped (a late alert would mislead).");
                await db.ExecuteAsync("UPDATE messages SET status = 'cancelled' WHERE id = @id", new { s.id });
            });
    }

    /// <summary>Moves a school's held messages back to queued once the reason is gone (credit topped up, gateway configured). Anything older than a day is left alone, for the reason above.</summary>
    public Task<int> ReleaseHeldAsync(Guid tenantId) =>
        db.ExecuteAsync("UPDATE messages SET status = 'queued', hold_reason = NULL, updated_at = @now WHERE tenant_id = @t AND status = 'held' AND created_at >= @since",
            new { t = tenantId, now = Clock.UtcNow.UtcDateTime, since = Clock.UtcNow.UtcDateTime.AddHours(-StaleHours) });

    public sealed record Stats(int Sent, int Failed, int Held, int Retry);
    private sealed class Msg { public Guid id { get; set; } public Guid tenant_id { get; set; } public string channel { get; set; } = ""; public string to_phone { get; set; } = ""; public string body { get; set; } = ""; public int parts { get; set; } public int attempts { get; set; } }
    private sealed record Job(Msg M, string Driver, JsonObject Config, string From, int Attempt);
}
