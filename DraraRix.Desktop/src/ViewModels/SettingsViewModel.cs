namespace DraraRix.Desktop.ViewModels;

using System.Globalization;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Controls;
using DraraRix.Desktop.Support;
using DraraRix.Update;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

public sealed record SettingsCard(string Key, string Icon, string Title, string Meta, string Text);

// One row in the Subjects sheet.
public sealed record SubjectRow(SettingsSubject S)
{
    public string NameUr => S.NameUr ?? "";
}

// One classroom or hall in the rooms sheet; a room may be sized or not.
public sealed record RoomRow(SettingsRoom R)
{
    public string Kind => L.Instance.Get(CultureInfo.InvariantCulture.TextInfo.ToTitleCase(R.Kind));
    /// <summary>
    /// A room without a capacity shows a dash instead of a number.
    /// </summary>
    public string Seats => R.Capacity?.ToString(CultureInfo.InvariantCulture) ?? "—";
}

// One academic session: when it runs and whether it is the current one.
public sealed record SessionRow(SettingsSession S)
{
    /// <summary>
    /// Both ends use a fixed invariant format, for example "1 Apr 2025 – 31 Mar 2026".
    /// </summary>
    public string Dates => $"{Day(S.StartsOn).ToString("d MMM yyyy", CultureInfo.InvariantCulture)} – {Day(S.EndsOn).ToString("d MMM yyyy", CultureInfo.InvariantCulture)}";
    public string Icon => S.IsCurrent ? "calendar-check" : "calendar-blank";

    /// <summary>
    /// Only the first ten characters are parsed, so "2025-04-01T00:00:00" reads as 1 Apr 2025;
    /// shorter input throws.
    /// </summary>
    internal static DateOnly Day(string ymd) =>
        DateOnly.ParseExact(ymd[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture);
}

// A run of consecutive close days, with a way out.
public sealed partial class HolidayRange(string label, DateOnly from, DateOnly to, IReadOnlyList<string> ids, DateOnly today) : ObservableObject
{
    [ObservableProperty] private bool _confirming;

    public string Label { get; } = label;
    public DateOnly From { get; } = from;
    public DateOnly To { get; } = to;
    public IReadOnlyList<string> Ids { get; } = ids;
    public string Day => From.Day.ToString(CultureInfo.InvariantCulture);
    public string MonthDay => $"{From.ToString("MMM", L.Instance.Culture)} · {From.ToString("ddd", L.Instance.Culture)}".ToUpper(CultureInfo.InvariantCulture);
    /// <summary>
    /// The "until" part appears only for ranges longer than one day; the count is the number of
    /// ids, not the span of dates.
    /// </summary>
    public string Meta => $"{(From != To ? L.T("until :date", ("date", To.ToString("d MMM", L.Instance.Culture))) + " · " : "")}{L.T(":n school day(s)", ("n", Ids.Count))}";
    /// <summary>
    /// A range ending today is not past, so it can still be removed.
    /// </summary>
    public bool Past => To < today;
    public bool CanRemove => !Past;
}
