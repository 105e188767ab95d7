using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>A diary record, with the kind's label resolved. XAML reads the flags.</summary>
public sealed partial class DiaryItem(DiaryEntry e, string kindLabel, bool canWithdraw) : ObservableObject
{
    public DiaryEntry E { get; } = e;
    public string SubjectText => E.Subject ?? L.Instance.Get("General");
    public string KindText => L.Instance.Get(kindLabel);
    public string Kind => E.Kind;
    /// <summary>The teacher · "due Mon 25 Aug" when it has one.</summary>
    public string Meta => E.Teacher
        + (E.DueOn is { } d && DateOnly.TryParse(d, CultureInfo.InvariantCulture, out var due)
            ? " · " + L.T("due :date", ("date", due.ToString("ddd d MMM", L.Instance.Culture))) : "");

    /// <summary>The body decides direction.</summary>
    public bool Rtl => DiaryViewModel.IsRtl(E.Body);
    public bool CanWithdraw { get; } = canWithdraw;
    /// <summary>
    /// Set when a withdraw awaits confirmation; observable so the view can switch to the confirm
    /// prompt.
    /// </summary>
    [ObservableProperty] private bool _confirming;
}
