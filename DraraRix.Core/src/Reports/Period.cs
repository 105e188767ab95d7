/*
 * Turns a named preset, or a custom pair of yyyy-MM-dd strings, into an inclusive date range with
 * a display label, and derives the matching earlier range for comparisons. ForCampusAsync looks up
 * the campus's current academic session and passes it to Resolve, which is pure when today is
 * supplied. Previous works on a resolved Period and returns a custom-preset period, so calling it
 * again shifts back by plain length.
 */
using System.Globalization;
using DraraRix.Core.Data;

namespace DraraRix.Core.Reports;

/// The shared period model. Presets resolve to an inclusive local-campus date range.
public sealed partial record Period(string Preset, DateOnly From, DateOnly To, string Label)
{
    // Invariant culture for the period label.
    private static readonly CultureInfo En = CultureInfo.InvariantCulture;

    /// <summary>
    /// These keys are the presets Resolve accepts, and PresetLabel reads labels from this list, so
    /// a new key needs an entry here as well as a case in Resolve.
    /// </summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> Presets =
    [
        new("today", "Today"),
        new("yesterday", "Yesterday"),
        new("this_week", "This week"),
        new("this_month", "This month"),
        new("previous_month", "Previous month"),
        new("this_year", "This year (calendar)"),
        new("session", "Academic session"),
        new("custom", "Custom range")
    ];

    private static string PresetLabel(string key) => Presets.First(p => p.Key == key).Value;

    public sealed record SessionInfo(string Name, DateOnly StartsOn, DateOnly EndsOn);

    /// Resolve a preset (and optional custom bounds) into a concrete Period. Pure given `today`.
    public static Period Resolve(string preset, string? from = null, string? to = null,
        SessionInfo? session = null, DateOnly? today = null)
    {
        var now = today ?? Clock.Today();
        // For this_week the offset counts days back to Monday: Sunday gives (0+6)%7 = 6 and
        // Wednesday gives (3+6)%7 = 2. A session range stops at today while the session is still
        // running.
        var (f, t) = preset switch
        {
            "today" => (now, now),
            "yesterday" => (now.AddDays(-1), now.AddDays(-1)),
            "this_week" => (now.AddDays(-(((int)now.DayOfWeek + 6) % 7)), now),   // Monday start
            "this_month" => (new DateOnly(now.Year, now.Month, 1), now),
            "previous_month" => (new DateOnly(now.Year, now.Month, 1).AddMonths(-1),
                                 new DateOnly(now.Year, now.Month, 1).AddDays(-1)),
            "this_year" => (new DateOnly(now.Year, 1, 1), now),
            "session" => session is { } s
                ? (s.StartsOn, now < s.EndsOn ? now : s.EndsOn)
                : throw new DomainError("no_session", "No current academic session is set for this campus.", 422),
            "custom" => (Date(from), Date(to)),
            _ => throw new DomainError("unknown_preset", "Unknown period.", 422)
        };
        // This also catches a session that starts after today, since its end is then clamped to
        // today.
        if (t < f) throw new DomainError("bad_range", "The end date is before the start date.", 422);

        var label = preset switch
        {
            "today" or "yesterday" => $"{PresetLabel(preset)} · {f.ToString("ddd dd MMM yyyy", En)}",
            "session" => $"Session {session!.Name} · {f.ToString("dd MMM yyyy", En)} – {t.ToString("dd MMM yyyy", En)}",
            _ => $"{PresetLabel(preset)} · {Range(f, t)}"
        };
        return new Period(preset, f, t, label);
    }

    /// The same-length period immediately before this one (for period-over-period comparisons).
    public Period Previous()
    {
        DateOnly f, t;
        if (Preset is "this_month" or "previous_month")
        {
            f = new DateOnly(From.Year, From.Month, 1).AddMonths(-1);
            var monthEnd = f.AddMonths(1).AddDays(-1);
            // this_month keeps the elapsed day count: 1–30 March shifts to 1 February plus 29
            // days, which is then clamped to the end of February.
            t = Preset == "this_month" ? f.AddDays(To.DayNumber - From.DayNumber) : monthEnd;
            if (t > monthEnd) t = monthEnd; // "this month" can be shifted past a short (Feb) month
        }
        else if (Preset == "this_year")
        {
            f = SubYear(From); t = SubYear(To);
        }
        else
        {
            // A same-length window ending the day before From: 8–14 March (7 days) gives 1–7
            // March.
            var days = To.DayNumber - From.DayNumber + 1;
            t = From.AddDays(-1); f = t.AddDays(-(days - 1));
        }
        return new Period("custom", f, t, $"Previous: {Range(f, t)}");
    }

    private static string Range(DateOnly f, DateOnly t) =>
        f == t ? f.ToString("dd MMM yyyy", En) : $"{f.ToString("dd MMM yyyy", En)} – {t.ToString("dd MMM yyyy", En)}";

    /// <summary>
    /// A 29 February maps to 1 March of the year before rather than to 28 February.
    /// </summary>
    private static DateOnly SubYear(DateOnly d) =>
        d.Month == 2 && d.Day == 29 ? new DateOnly(d.Year - 1, 3, 1) : d.AddYears(-1);

    [System.Text.RegularExpressions.GeneratedRegex(@"^\d{4}-\d{2}-\d{2}$")]
    private static partial System.Text.RegularExpressions.Regex Ymd();

    private static DateOnly Date(string? v)
    {
        // The regex forces the exact digit shape, and TryParseExact then rejects impossible dates
        // such as 2024-02-30; null or empty input also yields bad_date.
        if (v is null || !Ymd().IsMatch(v) || !DateOnly.TryParseExact(v, "yyyy-MM-dd", En,
            DateTimeStyles.None, out var d))
            throw new DomainError("bad_date", "Choose a start and end date.", 422);
        return d;
    }

    private sealed class SessionRow { public string name { get; set; } = ""; public DateTime starts_on { get; set; } public DateTime ends_on { get; set; } }

    public static async Task<Period> ForCampusAsync(CampusSession db, string preset, string? from = null,
        string? to = null, string fallback = "today")
    {
        // The campus's current academic session.
        var s = await CampusFacts.CurrentSessionAsync(db, db.Campus);
        // An empty preset uses the fallback, and the session's DateTime bounds keep only their
        // date part.
        return Resolve(string.IsNullOrEmpty(preset) ? fallback : preset, from, to,
            s == null ? null : new SessionInfo(s.name, DateOnly.FromDateTime(s.starts_on), DateOnly.FromDateTime(s.ends_on)));
    }
}
