using System.Globalization;
using System.Text.RegularExpressions;

namespace DraraRix.Core.Academics;

/// <summary>
/// School dates & terms. Day-of-week, labels, and a handful of
/// date-range helpers.
/// </summary>
public static class SchoolDates
{
    /// <summary>Monday=1 .. Sunday=7 (timetable convention).</summary>
    public static int IsoWeekday(DateOnly d)
    {
        // DayOfWeek runs Sunday=0 .. Saturday=6, so only Sunday needs remapping; Monday stays 1
        // and Saturday 6.
        return d.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek;
    }

    public static bool IsWeekend(DateOnly d)
    {
        return d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday;
    }

    public static DateTime P(DateOnly d)
    {
        return d.ToDateTime(TimeOnly.MinValue);
    }

    public static string Ymd(DateOnly d)
    {
        return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    public static DateOnly? TryParse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        s = s.Trim();
        if (DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d;
        // Fallback for any other invariant-culture date or date-time text; the time part is
        // dropped, so "2025-04-14T23:30" gives 14 April with no zone conversion.
        return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
            ? DateOnly.FromDateTime(dt)
            : null;
    }

    public static DateOnly Require(string? s, string message = "Enter a valid date.")
    {
        var d = TryParse(s);
        if (d == null)
            throw new DomainError("validation_failed", message, 422);
        return d.Value;
    }

    /// <summary>
    /// A timestamp in the schools' own clock (Asia/Karachi), regardless of where
    /// the host clock says it is. Explicit offsets ("Z", "+05:00") are
    /// honoured and converted; anything else is the school's wall time. Empty
    /// or unreadable input gives the current school time.
    /// </summary>
    public static DateTime KarachiAt(string? s)
    {
        if (!string.IsNullOrWhiteSpace(s))
        {
            var t = s.Trim();
            if (DateTimeOffset.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out var offset)
                && HasOffset(t))
            {
                // Only reached when the text itself ends in "Z" or an offset; without that check
                // TryParse would read bare wall times as host-local and shift them.
                return TimeZoneInfo.ConvertTime(offset, Clock.Karachi).DateTime;
            }

            if (DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            {
                // Kept Unspecified so later conversions never treat the school wall time as
                // host-local or UTC.
                return DateTime.SpecifyKind(d, DateTimeKind.Unspecified);
            }
        }
        return Clock.KarachiNow().DateTime;
    }

    private static bool HasOffset(string s)
    {
        // Accepts "+05:00" and "+0500" at the end of the string; a short "+05" does not count as
        // an offset.
        return s.EndsWith('Z') || Regex.IsMatch(s, @"[+-]\d{2}:?\d{2}$");
    }

    /// <summary>"Monday, 14 Apr".</summary>
    public static string DayLabel(DateOnly d)
    {
        return d.ToString("dddd, dd MMM", CultureInfo.InvariantCulture);
    }

    /// <summary>"14 Apr".</summary>
    public static string Short(DateOnly d)
    {
        return d.ToString("dd MMM", CultureInfo.InvariantCulture);
    }

    /// <summary>Round only for display; stored values are never
    /// rounded.</summary>
    public static double Round1(double v)
    {
        // AwayFromZero makes 2.25 show as 2.3 rather than banker's 2.2.
        return Math.Round(v, 1, MidpointRounding.AwayFromZero);
    }
}
