namespace DraraRix.Core;

/// <summary>
/// One clock for the school. The whole school lives in one timezone
/// (Asia/Karachi) and always reasons in dates, never in instants --
/// "today" is a date in Karachi, not the server's date. UTC handoff rule:
/// keep timestamptz in UTC, bind instants as UTC, derive dates in Karachi.
///
/// Tests pin a fixed time with <see cref="Pin"/>; code never calls
/// DateTime.Now or DateOnly.FromDateTime(DateTime.Now) directly.
/// </summary>
public static class Clock
{
    private static readonly AsyncLocal<DateTimeOffset?> Here = new();
    private static DateTimeOffset? _fixed;

    /// <summary>The current instant in UTC: the time pinned for this flow,
    /// else the fixed test time, else the system clock.</summary>
    public static DateTimeOffset UtcNow
    {
        // A pin for this async flow beats the global test pin, which beats the system clock.
        // ToUniversalTime normalises a pin given with an offset, so 10:00+05:00 reads as 05:00
        // UTC.
        get { var here = Here.Value; var t = (here ?? _fixed ?? DateTimeOffset.UtcNow); return t.ToUniversalTime(); }
    }

    /// <summary>Pins the time for the current async flow only (a request or
    /// a job); null releases it.</summary>
    public static void PinHere(DateTimeOffset? at) => Here.Value = at;

    /// <summary>The one timezone. Falls back to a manual +05:00 on hosts
    /// without OS timezone data.</summary>
    public static readonly TimeZoneInfo Karachi = Find();

    private static TimeZoneInfo Find()
    {
        // The IANA id is tried first, then the Windows id, so either host family resolves the
        // zone.
        foreach (var id in new[] { "Asia/Karachi", "Pakistan Standard Time" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { }
        }
        // A fixed +05:00 with no adjustment rules, used only when neither id exists on the host.
        return TimeZoneInfo.CreateCustomTimeZone("PKT", TimeSpan.FromHours(5), "Pakistan", "PKT");
    }

    public static DateTimeOffset KarachiNow() => TimeZoneInfo.ConvertTime(UtcNow, Karachi);
    /// <summary>
    /// The date is taken from Karachi wall-clock time, not UTC. 19:30 UTC is 00:30 in Karachi, so
    /// it already counts as the next day.
    /// </summary>
    public static DateOnly Today() => DateOnly.FromDateTime(KarachiNow().DateTime);

    /// <summary>Tests only.</summary>
    public static void Pin(DateTimeOffset? at) => _fixed = at;
}
