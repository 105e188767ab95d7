using System.Diagnostics;
using System.Globalization;
using DraraRix.Desktop.Support;
using DraraRix.Client;

namespace DraraRix.Desktop.ViewModels;

/// <summary>Formatting shared by the Bookings/Calendar/Services cards.</summary>
internal static class SvcText
{
    /// <summary>Pakistan time (UTC+5). A computer set to another zone must not
    /// land on yesterday's date half the day.</summary>
    public static DateTimeOffset Local(DateTimeOffset t) => t.ToOffset(TimeSpan.FromHours(5));
    /// <summary>
    /// The date part of the current UTC instant shifted to +05:00. For example, 2025-01-01 20:00
    /// UTC is already 2 January.
    /// </summary>
    public static DateTime Today => Local(DateTimeOffset.UtcNow).Date;

    /// <summary>An amount without the currency prefix.</summary>
    public static string N(decimal v) => Pkr.Format(v).Replace("Rs ", "");

    public static string Rs(decimal v) => Pkr.Format(v);

    /// <summary>The server's day format, read as a calendar date.</summary>
    public static DateOnly? Day(string ymd) =>
        DateOnly.TryParseExact(ymd ?? "", "yyyy-MM-dd", En, DateTimeStyles.None, out var d) ? d : null;

    public static string DayText(string? ymd, string format) => Day(ymd) is { } d ? d.ToString(format, L.Instance.Culture) : "—";

    /// <summary>"Mon 5 May, 10:00 AM"-ish.</summary>
    public static string When(DateTimeOffset? t, string format = "ddd d MMM, h:mm tt") =>
        t is { } x ? Local(x).ToString(format, L.Instance.Culture) : "—";

    /// <summary>A day as "yyyy-MM-dd"; an empty string means "unset".</summary>
    public static string Ymd(DateTime? d) => d?.ToString("yyyy-MM-dd", En) ?? "";

    /// <summary>"0300-1234567".</summary>
    public static string Phone(string? p)
    {
        if (string.IsNullOrEmpty(p)) return "";
        var digits = new string(p.Where(char.IsDigit).ToArray());
        // An international form such as "+92 300 1234567" has 12 digits. It becomes "03001234567",
        // which formats as "0300-1234567".
        if (digits.StartsWith("92") && digits.Length == 12) digits = "0" + digits[2..];
        // Input that does not reduce to 11 digits starting with 0 is returned unchanged, not as
        // digits only.
        return digits.Length == 11 && digits.StartsWith('0') ? digits[..4] + "-" + digits[4..] : p;
    }

    /// <summary>"09:00" → "9:00 AM". Parsed, not string-replaced.</summary>
    public static string Clock(string? hhmm) =>
        TimeOnly.TryParseExact(hhmm ?? "", "HH:mm", En, DateTimeStyles.None, out var t)
            ? t.ToString("h:mm tt", En)
            : "—";

    /// <summary>
    /// Up to two decimals with trailing zeros dropped: 12.50 becomes "12.5" and 3.00 becomes "3".
    /// </summary>
    public static string Plain(decimal v) => v.ToString("0.##", En);

    /// <summary>The first letters of the first two words: no padding,
    /// no check that the second word is actually a name.</summary>
    public static string Initials(string name) => new(name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Take(2).Select(w => w[0]).ToArray());
    public static readonly CultureInfo En = CultureInfo.InvariantCulture;

    /// <summary>A server message in the active language — <see cref="L"/>'s payload path.</summary>
    public static string? Msg(string? message, string? template, System.Collections.Generic.IReadOnlyDictionary<string, string?>? args) => L.Error(message, template, args);

    /// <summary>Hand a URL to the user's browser.
    ///
    /// A browser that cannot or will not start is not an error here, so every
    /// failure is swallowed deliberately.
    /// </summary>
    public static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { }
    }
}
