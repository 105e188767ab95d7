using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// One campus-library row — a read-only summary of a campus, plus a flag for whether it
/// is the machine we are running on.
/// </summary>
public sealed record CampusRow(SettingsCampus C, bool Here)
{
    /// <summary>
    /// The trailing "-…" marks the prefix as the start of a series, not a full code.
    /// </summary>
    public string Series => $"{C.Code} · {C.SeriesPrefix}-…";
    /// <summary>
    /// Invariant culture keeps the grouping fixed regardless of machine locale, e.g. 12345 always
    /// shows as "12,345".
    /// </summary>
    public string Students => C.Students.ToString("N0", CultureInfo.InvariantCulture);
}
