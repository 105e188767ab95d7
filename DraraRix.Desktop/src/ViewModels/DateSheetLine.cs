using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>A paper's slot, as pickers are built for it: a date to choose and times of day.</summary>
public sealed partial class DateSheetLine : ObservableObject
{
    public DateSheetLine(DateSheetRow r, bool canEdit)
    {
        R = r;
        CanEdit = canEdit;
        // SitsOn stays null when there is no slot or the date is not exactly yyyy-MM-dd.
        if (r.Slot is { } s && DateTime.TryParseExact(s.SitsOn, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) SitsOn = d;
        // Keeps at most the first five characters, so "09:00:00" becomes "09:00" and shorter text
        // is kept whole. With no slot it defaults to 09:00.
        StartsAt = r.Slot?.StartsAt[..Math.Min(5, r.Slot?.StartsAt.Length ?? 0)] ?? "09:00";
        // Same cut as StartsAt. With no slot it defaults to 12:00.
        EndsAt = r.Slot?.EndsAt[..Math.Min(5, r.Slot?.EndsAt.Length ?? 0)] ?? "12:00";
        Room = r.Slot?.Room ?? "";
        Note = r.Slot?.Note ?? "";
    }

    public DateSheetRow R { get; }
    public bool CanEdit { get; }
    /// <summary>No slot at all — say "No date set", not a date a calendar chose by accident.</summary>
    public bool NoDate => R.Slot is null;

    [ObservableProperty] private DateTime? _sitsOn;
    [ObservableProperty] private string _startsAt;
    [ObservableProperty] private string _endsAt;
    [ObservableProperty] private string _room;
    [ObservableProperty] private string _note;
}
