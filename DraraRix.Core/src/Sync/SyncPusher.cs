/*
 * Ships unsent sync_outbox rows upstream in batches and records the outcome per tenant and campus.
 * PushAsync repeatedly takes a batch from NextBatchAsync, counts the attempt, builds a JSON
 * envelope with EnvelopeAsync, sends it through the transport and applies the returned ack with
 * ApplyAckAsync. Outbox rows are tied to a sync_batches row through batch_id, and any open batch
 * is resumed before a new one is cut, so a resend keeps the same batch id. A finished run ends in
 * RecordSuccessAsync; a SyncUnavailable or SyncAuthorityConflict ends in RecordFailureAsync.
 * RecordFailureAsync also stores a backoff time on open batches, which NextAttemptAtAsync reads
 * back.
 */
using System.Data;
using System.Text.Json.Nodes;
using DraraRix.Core.Data;

namespace DraraRix.Core.Sync;

/// <summary>
/// Client-side sync runner: sends `sync_outbox` rows to HQ as batch envelopes and marks them
/// sent from the HQ ack. The local DB is the always-on system of record; this only ships it upstream.
/// </summary>
public sealed class SyncPusher(CampusSession db)
{
    /// <summary>
    /// Caps the LIMIT used when cutting a new batch; a resumed batch carries whatever unacked
    /// members it still has.
    /// </summary>
    public const int BatchSize = 500;
    /// <summary>
    /// Upper bound in seconds for the retry delay computed in RecordFailureAsync.
    /// </summary>
    public const int MaxBackoffSeconds = 600;

    /// <summary>Send up to <paramref name="maxBatches"/> batches, then return.</summary>
    public async Task<Result> PushAsync(ISyncTransport transport, string hostId, int maxBatches = 20, CancellationToken ct = default)
    {
        // Both counters are returned on failure too, so partial progress from earlier batches is
        // still reported.
        int sent = 0, batches = 0;
        try
        {
            // With maxBatches of 0 nothing is queried or sent, yet success is still recorded.
            for (var i = 0; i < maxBatches; i++)
            {
                var (batchId, events) = await NextBatchAsync();
                if (events.Count == 0)
                {
                    // A heartbeat goes out only when the very first lookup finds nothing; it has
                    // no stored batch and its ack is ignored.
                    if (batches == 0)
                    {
                        var heartbeat = await EnvelopeAsync(null, events, hostId);
                        await transport.SendAsync(heartbeat, ct);
                    }
                    break;
                }

                // Attempts are counted before sending, so a send that throws still shows up in the
                // batch's attempt count.
                await db.ExecuteAsync("UPDATE sync_batches SET attempts = attempts + 1, updated_at = @now WHERE id = @id",
                    new { id = batchId, now = Clock.UtcNow.UtcDateTime });

                var envelope = await EnvelopeAsync(batchId, events, hostId);
                var ack = await transport.SendAsync(envelope, ct);
                // batchId is non-null here because NextBatchAsync pairs every non-empty event list
                // with a batch id.
                await ApplyAckAsync(batchId!.Value, events, ack);
                sent += events.Count;
                batches++;
            }

            await RecordSuccessAsync();
            return new Result(sent, batches, null);
        }
        catch (Exception e) when (e is SyncUnavailable or SyncAuthorityConflict)
        {
            // Only these two exception types update sync_state; any other exception propagates
            // with nothing recorded.
            await RecordFailureAsync(e.Message);
            return new Result(sent, batches, e.Message);
        }
    }

    /// <summary>
    /// Property names match the selected column names exactly.
    /// </summary>
    private sealed class EventRow
    {
        public long seq { get; set; }
        public Guid event_id { get; set; }
        public string event_type { get; set; } = "";
        public string aggregate_type { get; set; } = "";
        public Guid aggregate_id { get; set; }
        public string payload { get; set; } = "{}";
        public DateTime occurred_at { get; set; }
    }

    /// <summary>
    /// The payload is cast to text so it arrives as a string and can be parsed into a JSON node for
    /// the envelope.
    /// </summary>
    private const string EventColumns = "seq, event_id, event_type, aggregate_type, aggregate_id, payload::text AS payload, occurred_at";

    /// <summary>
    /// The next batch to send: resume an open (unacked) batch if one exists, otherwise cut a new one from the
    /// oldest unsent rows inside a transaction (so the batch id and its member rows stay consistent).
    /// </summary>
    private async Task<(Guid? BatchId, List<EventRow> Events)> NextBatchAsync()
    {
        var args = new { t = db.Tenant, c = db.Campus };

        // Ordering by first_seq resumes the oldest open batch first, keeping delivery in sequence
        // order.
        var openId = await db.ScalarAsync<Guid?>(
            "SELECT id FROM sync_batches WHERE tenant_id = @t AND campus_id = @c AND status = 'open' ORDER BY first_seq LIMIT 1", args);
        if (openId is { } bid)
        {
            var rows = (await db.QueryAsync<EventRow>(
                "SELECT seq, event_id, event_type, aggregate_type, aggregate_id, payload::text AS payload, occurred_at FROM sync_outbox WHERE batch_id = @b AND acked_at IS NULL ORDER BY seq", new { b = bid })).ToList();
            if (rows.Count > 0) return (bid, rows);

            // Every member already acked — mark the stale batch done so the campus never stalls behind it.
            await db.ExecuteAsync("UPDATE sync_batches SET status = 'acked', acked_at = @now WHERE id = @id",
                new { id = bid, now = Clock.UtcNow.UtcDateTime });
        }

        return await db.InTransactionAsync<(Guid? BatchId, List<EventRow> Events)>(async () =>
        {
            // FOR UPDATE locks the chosen rows until commit. A concurrent transaction that selects
            // them waits, then under ReadCommitted sees their batch_id set and skips them.
            var events = (await db.QueryAsync<EventRow>(
                $"SELECT {EventColumns} FROM sync_outbox WHERE tenant_id = @t AND campus_id = @c AND acked_at IS NULL AND batch_id IS NULL\nORDER BY seq LIMIT {BatchSize} FOR UPDATE", args)).ToList();
            if (events.Count == 0) return (null, events);

            var id = Guid.CreateVersion7();
            var now = Clock.UtcNow.UtcDateTime;
            // first_seq and last_seq come from the ordered rows. For example, seqs 41, 42 and 45
            // give first 41, last 45 and event_count 3, so the count can be smaller than the span.
            await db.ExecuteAsync(
                "INSERT INTO sync_batches (id, tenant_id, campus_id, first_seq, last_seq, event_count, created_at, updated_at) VALUES (@id, @t, @c, @f, @l, @n, @now, @now)",
                new { id, t = db.Tenant, c = db.Campus, f = events[0].seq, l = events[^1].seq, n = events.Count, now });
            await db.ExecuteAsync("UPDATE sync_outbox SET batch_id = @id WHERE seq = ANY(@seqs)", new { id, seqs = events.Select(e => e.seq).ToArray() });
            return (id, events);
        }, IsolationLevel.ReadCommitted);
    }

    private async Task<JsonObject> EnvelopeAsync(Guid? batchId, List<EventRow> events, string hostId)
    {
        // Counts only rows not yet assigned to any batch, so rows already in the batch being sent
        // are excluded. The result is null when no such rows remain.
        var oldest = await db.ScalarAsync<DateTime?>(
            "SELECT min(occurred_at) FROM sync_outbox WHERE tenant_id = @t AND campus_id = @c AND acked_at IS NULL AND batch_id IS NULL",
            new { t = db.Tenant, c = db.Campus });

        var eventsJson = new JsonArray();
        foreach (var e in events)
            eventsJson.Add(new JsonObject
            {
                ["event_id"] = e.event_id.ToString(),
                ["seq"] = e.seq,
                ["event_type"] = e.event_type,
                ["aggregate_type"] = e.aggregate_type,
                ["aggregate_id"] = e.aggregate_id.ToString(),
                ["occurred_at"] = PhpJson.Iso(e.occurred_at),
                ["payload"] = JsonNode.Parse(e.payload),
            });

        // A heartbeat has no stored batch and gets a fresh id each time.
        return new JsonObject
        {
            ["batch_id"] = (batchId ?? Guid.CreateVersion7()).ToString(),
            ["host_id"] = hostId,
            ["tenant_id"] = db.Tenant.ToString(),
            ["campus_id"] = db.Campus.ToString(),
            ["built_at"] = PhpJson.Iso(Clock.UtcNow),
            ["oldest_unsent_at"] = oldest is { } o ? PhpJson.Iso(o) : null,
            ["events"] = eventsJson,
        };
    }

    private Task ApplyAckAsync(Guid batchId, List<EventRow> events, JsonObject ack)
    {
        // The failed map is keyed by event id string. Events missing from it get a null
        // last_error.
        var failed = ack["failed"] as JsonObject;
        return db.InTransactionAsync(async () =>
        {
            var now = Clock.UtcNow.UtcDateTime;
            // Every event in the batch is marked acked, including ones HQ reported as failed. The
            // failure reason is kept only in last_error.
            foreach (var e in events)
                await db.ExecuteAsync("UPDATE sync_outbox SET acked_at = @now, attempts = attempts + 1, last_error = @err WHERE seq = @s",
                    new { now, s = e.seq, err = PhpJson.Text(failed?[e.event_id.ToString()]) });
            // The batch is closed in the same transaction as its rows, so rows and batch never
            // disagree about being acked.
            await db.ExecuteAsync("UPDATE sync_batches SET status = 'acked', acked_at = @now, last_error = NULL, updated_at = @now WHERE id = @id",
                new { id = batchId, now });
        });
    }

    /// <summary>
    /// The upsert creates the state row on first success and otherwise resets the failure streak
    /// and error.
    /// </summary>
    private Task RecordSuccessAsync() =>
        db.ExecuteAsync(
            @"INSERT INTO sync_state (tenant_id, campus_id, last_success_at, last_attempt_at, last_error, consecutive_failures) VALUES (@t, @c, @now, @now, NULL, 0)
ON CONFLICT (tenant_id, campus_id) DO UPDATE SET last_success_at = EXCLUDED.last_success_at, last_attempt_at = EXCLUDED.last_attempt_at, last_error = NULL, consecutive_failures = 0",
            new { t = db.Tenant, c = db.Campus, now = Clock.UtcNow.UtcDateTime });

    private async Task RecordFailureAsync(string error)
    {
        var args = new { t = db.Tenant, c = db.Campus };
        // A missing state row counts as zero prior failures, so the first failure stores 1.
        var failures = (await db.ScalarAsync<int?>("SELECT consecutive_failures FROM sync_state WHERE tenant_id = @t AND campus_id = @c", args) ?? 0) + 1;
        var now = Clock.UtcNow.UtcDateTime;

        await db.ExecuteAsync(
            @"INSERT INTO sync_state (tenant_id, campus_id, last_attempt_at, last_error, consecutive_failures) VALUES (@t, @c, @now, @e, @f)
ON CONFLICT (tenant_id, campus_id) DO UPDATE SET last_attempt_at = EXCLUDED.last_attempt_at, last_error = EXCLUDED.last_error, consecutive_failures = EXCLUDED.consecutive_failures",
            new { t = db.Tenant, c = db.Campus, now, e = error, f = failures });

        // The delay is 5·2^failures seconds capped at 600: 1 failure gives 10, 3 give 40, 7 give
        // 640 capped to 600. The inner cap of 10 keeps the shift small however long the streak
        // grows.
        var delay = Math.Min(5 * (1 << Math.Min(failures, 10)), MaxBackoffSeconds);
        // Only open batches receive the retry time; rows not yet cut into a batch carry none.
        await db.ExecuteAsync(
            "UPDATE sync_batches SET next_attempt_at = @at, last_error = @e WHERE tenant_id = @t AND campus_id = @c AND status = 'open'",
            new { t = db.Tenant, c = db.Campus, at = now.AddSeconds(delay), e = error });
    }

    /// <summary>When the worker should next attempt (null if nothing is pending or there is a fresh batch).</summary>
    public Task<DateTime?> NextAttemptAtAsync() => db.ScalarAsync<DateTime?>(
        "SELECT next_attempt_at FROM sync_batches WHERE tenant_id = @t AND campus_id = @c AND status = 'open' LIMIT 1",
        new { t = db.Tenant, c = db.Campus });

    /// <summary>
    /// Error is null on success and holds the exception message on a recorded failure.
    /// </summary>
    public sealed record Result(int Sent, int Batches, string? Error);
}
