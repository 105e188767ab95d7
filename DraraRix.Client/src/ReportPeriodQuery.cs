/*
 * Report date range query, defaulting to preset today with no explicit bounds.
 */
namespace DraraRix.Client;

public sealed record ReportPeriodQuery(
    string Preset = "today", DateOnly? From = null, DateOnly? To = null);
