// One status on the Staff day sheet — a chip picked on a staff member's card.

using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class StaffStatusOption(StaffSheetRow row, string key, string text, string label, Brush tone)
    : ObservableObject
{
    /// <summary>The wire status — present, late, half_day, absent, leave, unpaid_leave.</summary>
    public string Key => key;
    /// <summary>The short word printed on the chip.</summary>
    public string Text => text;
    /// <summary>The status's full name in the reception's language.</summary>
    public string Label => label;
    public Brush Tone => tone;

    /// <summary>Whether the row's status may be picked by hand.</summary>
    public bool Editable => row.Editable;

    /// <summary>
    /// Compared against the row's live status, so a chip stays lit only while the row holds its
    /// key.
    /// </summary>
    public bool Selected => row.Status == key;

    /// <summary>
    /// Called by the row on every status change, since Selected has no setter to raise the notice
    /// itself.
    /// </summary>
    internal void Changed() => OnPropertyChanged(nameof(Selected));

    [RelayCommand]
    private void Pick()
    {
        // Picks on rows that may not be edited are ignored, whatever the chip shows.
        if (row.Editable)
            row.Status = key;
    }
}
