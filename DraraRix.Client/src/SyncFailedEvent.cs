/*
 * Immutable record of one event's identity, aggregate, occurrence time and last error text.
 */
using System;

namespace DraraRix.Client;

public sealed record SyncFailedEvent(string EventId, string EventType, string AggregateType, string AggregateId, DateTimeOffset OccurredAt, string LastError);
