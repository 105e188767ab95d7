/*
 * Immutable data records for briefing alerts and per-day net totals.
 */
using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>
/// Record equality compares Args by reference, not entry by entry.
/// </summary>
public sealed record BriefingAlert(string Tone, string Icon, string Title, string Detail, string Route, string RouteId, string Template,
    IReadOnlyDictionary<string, string> Args);

public sealed record BriefingDay(string Date, decimal Net, bool Weekend);
