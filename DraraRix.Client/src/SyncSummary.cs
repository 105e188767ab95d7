/*
 * Immutable sync status snapshot: string timestamps, pending counts overall and by type, and
 * failed events.
 */
using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>
/// Equality compares PendingByType and Failed by reference, not by contents.
/// </summary>
public sealed record SyncSummary(string LastSuccessAt, string LastAttemptAt, string LastError, int ConsecutiveFailures,
    int Pending, IReadOnlyDictionary<string, int> PendingByType, string OldestPendingAt, string NextAttemptAt,
    IReadOnlyList<SyncFailedEvent> Failed, string State, string Advice);
