/*
 * Builds a read-only sync health report for the session's tenant and campus from four queries: the
 * sync_state row, unacknowledged outbox rows grouped by aggregate type, the 50 newest acknowledged
 * events that carry an error, and the next attempt time of an open batch. The results are combined
 * into one Summary, with a state code and advice text chosen from the failure count and pending
 * total. Timestamps leave as formatted local-time strings through Fmt.
 */
using DraraRix.Core.Data;

namespace DraraRix.Core.Sync;

/// <summary>
/// Read-only view of this campus's cloud-sync health: is it connected, how many
/// facts are waiting to be delivered, the oldest wait, and the most recent
/// errors. Reporting only — it never changes tenant data.
/// </summary>
public sealed class SyncStatus
{
    /// <summary>
    /// The session supplies the tenant and campus that scope every query below, and runs those
    /// queries.
    /// </summary>
    private readonly CampusSession _db;

    public SyncStatus(CampusSession db) => _db = db;

    /// <summary>
    /// An event that came back with an error, for the owner to see.
    /// </summary>
    public sealed record FailedEvent(Guid EventId, string EventType, string AggregateType, Guid AggregateId, DateTime OccurredAt, string LastError);

    /// <summary>
    /// All times are already formatted strings and are null when there is no value, such as when
    /// there is no state row or no open batch.
    /// </summary>
    public sealed record Summary(string? LastSuccessAt, string? LastAttemptAt, string? LastError, int ConsecutiveFailures, int Pending, IReadOnlyDictionary<string, int> PendingByType, string? OldestPendingAt, string? NextAttemptAt, IReadOnlyList<FailedEvent> Failed, string State, string Advice);

    /// <summary>
    /// Property names match the selected column names of sync_state exactly.
    /// </summary>
    private sealed class StateRow
    {
        public DateTime? last_success_at { get; set; }
        public DateTime? last_attempt_at { get; set; }
        public string? last_error { get; set; }
        public int consecutive_failures { get; set; }
    }

    private sealed class FailedRow
    {
        public Guid event_id { get; set; }
        public Guid aggregate_id { get; set; }
        public DateTime occurred_at { get; set; }
        public string? last_error { get; set; }
        public string event_type { get; set; } = "";
        public string aggregate_type { get; set; } = "";
    }

    public async Task<Summary> SummaryAsync()
    {
        var args = new { t = _db.Tenant, c = _db.Campus };

        var state = await _db.FirstOrDefaultAsync<StateRow>(
            "SELECT last_success_at, last_attempt_at, last_error, consecutive_failures FROM sync_state WHERE tenant_id = @t AND campus_id = @c", args);

        // Each group gives a count and its own oldest time, and the overall oldest is the minimum
        // across groups. For example, A (3 rows, oldest 10:00) and B (2 rows, oldest 09:00) give 5
        // pending, with 09:00 as the oldest. When there are no groups, the oldest time is null.
        var byType = (await _db.QueryAsync<(string AggregateType, int N, DateTime Oldest)>(
            @"SELECT aggregate_type, count(*)::int AS n, min(occurred_at) AS oldest FROM sync_outbox
WHERE tenant_id = @t AND campus_id = @c AND acked_at IS NULL GROUP BY aggregate_type ORDER BY aggregate_type", args)).ToList();
        var pendingByType = byType.ToDictionary(r => r.AggregateType, r => r.N);
        var oldest = byType.Count == 0 ? (DateTime?)null : byType.Min(r => r.Oldest);

        // Acknowledged events that carry an error, most recent first.
        var failed = (await _db.QueryAsync<FailedRow>(
            @"SELECT event_id, event_type, aggregate_type, aggregate_id, occurred_at, last_error FROM sync_outbox
WHERE tenant_id = @t AND campus_id = @c AND acked_at IS NOT NULL AND last_error IS NOT NULL ORDER BY seq DESC LIMIT 50", args))
            .Select(f => new FailedEvent(f.event_id, f.event_type, f.aggregate_type, f.aggregate_id, f.occurred_at, f.last_error!)).ToList();

        // With LIMIT 1, only one open batch is read, and the result is null when none exists.
        var nextAttempt = await _db.ScalarAsync<DateTime?>(
            "SELECT next_attempt_at FROM sync_batches WHERE tenant_id = @t AND campus_id = @c AND status = 'open' LIMIT 1", args);

        var pending = pendingByType.Values.Sum();
        // With no state row, the failure count is treated as zero.
        var healthy = state is null || state.consecutive_failures == 0;

        // The checks run in a fixed order: a missing state row comes first, then failures, then
        // pending. With 2 failures and 4 pending, the state is "retrying". The "pending" and
        // "up_to_date" states share the same advice text.
        var (plainState, plainAdvice) = state is null
            ? ("never_synced", "Nothing has been sent to the cloud yet. Everything works on this campus and is kept safely; once connected, waiting changes go up automatically.")
            : !healthy
                ? ("retrying", "The cloud cannot be reached right now. Everything is saved on this campus and will be sent automatically when the internet returns. Fees, attendance and printing keep working.")
                : pending > 0
                    ? ("pending", "Sync is working. Campus work never waits for the internet.")
                    : ("up_to_date", "Sync is working. Campus work never waits for the internet.");

        // Without a state row, ConsecutiveFailures is reported as 0.
        return new Summary(
            Fmt(state?.last_success_at), Fmt(state?.last_attempt_at), state?.last_error,
            state?.consecutive_failures ?? 0, pending, pendingByType, Fmt(oldest), Fmt(nextAttempt),
            failed, plainState, plainAdvice);
    }

    /// <summary>
    /// Sync times are stored in UTC so every campus agrees; shown in Pakistani
    /// time so the owner reads a clock they recognise.
    /// </summary>
    private static string? Fmt(DateTime? utc)
        => utc is null ? null : TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc), Clock.Karachi)
            .ToString("dd/MM/yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);
}
