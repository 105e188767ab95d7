namespace DraraRix.Desktop.ViewModels;

using System;
using System.Globalization;
using System.Linq;

using DraraRix.Client;
using DraraRix.Desktop.Support;

/// <summary>Shared text for bank statement rows.</summary>
internal static class BankText
{
    /// <summary>The statement's period as " · 28 Jun – 03 Jul 2026", or "" when the bank didn't state one.</summary>
    public static string Period(BankStatementInfo s) => s.PeriodFrom is null
        ? ""
        : " · " + Date(s.PeriodFrom, "dd MMM") + " – " + Date(s.PeriodTo, "dd MMM yyyy");

    /// <summary>The statement's summary count for the given buckets.</summary>
    public static int N(BankStatementInfo s, params string[] keys)
        => keys.Sum(k => s.Summary.TryGetValue(k, out var v) ? v.N : 0);

    /// <summary>The statement's summary amount for the given buckets.</summary>
    public static decimal Amount(BankStatementInfo s, params string[] keys)
        => keys.Sum(k => s.Summary.TryGetValue(k, out var v) ? v.Amount : 0m);

    /// <summary>A server "yyyy-MM-dd" date in the given format, or "—" when the date doesn't parse.</summary>
    public static string Date(string? ymd, string format)
        => Day(ymd)?.ToString(format, L.Instance.Culture) ?? "—";

    /// <summary>
    /// Parses only the exact "yyyy-MM-dd" shape with the invariant culture, so server dates read
    /// the same whatever the desktop's locale; null, empty or any other shape gives null, shown as
    /// "—" by Date.
    /// </summary>
    private static DateOnly? Day(string? ymd)
        => DateOnly.TryParseExact(ymd, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : null;
}
