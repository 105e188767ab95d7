/*
 * Turns timetable API records into view-model items ready for display. TimetableVersionItem and
 * TimetableClashItem each wrap one record and expose formatted strings. They rely on TimetableText
 * for dates and weekday names, and on L for translation. Nothing is cached, so each property is
 * rebuilt from the wrapped record every time it is read.
 */
using System.Globalization;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

public sealed class TimetableVersionItem
{
    /// <summary>
    /// CanOpen comes from the caller, not from the version, so whether sections exist must be known
    /// when the item is built.
    /// </summary>
    public TimetableVersionItem(TimetableVersion v, bool hasSections) { V = v; CanOpen = hasSections; }
    public TimetableVersion V { get; }
    public string VersionText => "v" + V.Version;
    public string Line => L.T("From :date · :n periods", ("date", TimetableText.Day(V.EffectiveFrom)), ("n", V.Entries))
                           + (string.IsNullOrWhiteSpace(V.Notes) ? "" : " · " + V.Notes);
    /// <summary>
    /// The publish time is shifted to a fixed +05:00 offset before formatting, so it reads the same
    /// whatever the machine's time zone.
    /// </summary>
    public string PublishedText => V.PublishedAt is { } t
        ? (string.IsNullOrWhiteSpace(V.PublishedByName)
            ? L.T("Published :date", ("date", t.ToOffset(TimeSpan.FromHours(5)).ToString("dd MMM yyyy hh:mm tt", L.Instance.Culture)))
            : L.T("Published :date by :name", ("date", t.ToOffset(TimeSpan.FromHours(5)).ToString("dd MMM yyyy hh:mm tt", L.Instance.Culture)),
                  ("name", V.PublishedByName)))
        : L.Instance.Get("Not published");
    public bool IsDraft => V.Status == "draft";
    public bool IsPublished => V.Status == "published";
    /// <summary>
    /// Any status other than draft or published counts as history.
    /// </summary>
    public bool IsHistory => !IsDraft && !IsPublished;
    public bool CanOpen { get; }
    public string OpenText => L.Instance.Get(IsDraft ? "Edit" : "View");
}

public static class TimetableText
{
    /// <summary>API dates are yyyy-MM-dd — never show them raw.</summary>
    public static string Day(string ymd)
        => DateOnly.TryParse(ymd, CultureInfo.InvariantCulture, out var d) ? d.ToString("dd MMM yyyy", L.Instance.Culture) : ymd ?? "";

    /// <summary>
    /// Slot 0 is blank, so an ISO weekday can index the arrays directly.
    /// </summary>
    private static readonly string[] Long = { "", "Monday", "Tuesday", "Wednesday", "Thursday",
                                                "Friday", "Saturday", "Sunday" };
    private static readonly string[] Short = { "", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
    /// <summary>Weekday is ISO 1=Mon..7=Sun everywhere in DraraRix.</summary>
    public static string DayName(int weekday) => weekday is >= 1 and <= 7 ? L.Instance.Get(Long[weekday]) : "";
    public static string DayShort(int weekday) => weekday is >= 1 and <= 7 ? L.Instance.Get(Short[weekday]) : "";

    /// <summary>The next Monday on/after (today+7) — what "next week" means.</summary>
    public static DateTime NextWeekMonday()
    {
        var d = DateTime.Today.AddDays(7);
        // Steps back to the Monday of the week holding today+7. A Wednesday steps back (3+6)%7=2
        // days, a Sunday 6 days, and a Monday 0 days.
        return d.AddDays(-(((int)d.DayOfWeek + 6) % 7));
    }
}

public sealed class TimetableClashItem
{
    public TimetableClashItem(TimetableClash c) => clash = c;
    private TimetableClash clash;
    public string Slot => TimetableText.DayShort(clash.Weekday) + " · P" + clash.PeriodNo;
    public string Message => clash.Message;
    /// <summary>
    /// The first letter is upper-cased before lookup, so a type of "teacher" is looked up as
    /// "Teacher".
    /// </summary>
    public string TypeText => L.Instance.Get(clash.Type.Length > 0 ? char.ToUpperInvariant(clash.Type[0]) + clash.Type[1..] : "");
}
