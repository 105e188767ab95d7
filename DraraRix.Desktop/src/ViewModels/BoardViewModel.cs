using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One section of the class that can be switched on or off.</summary>
public sealed partial class BoardSectionChip(BoardSection s, bool on) : ObservableObject
{
    public BoardSection S { get; } = s;
    [ObservableProperty] private bool _on = on;
}

/// <summary>One candidate on the board list: the entry details and what is missing or
/// doubtful.</summary>
public sealed partial class BoardCandidateRow(BoardCandidate r) : ObservableObject
{
    public BoardCandidate R { get; } = r;
    public string Meta => R.AdmissionNo + " · " + R.Section + (R.Group is { Length: > 0 } ? " · " + R.Group : "");
    public string BForm => R.BForm is { Length: > 0 } ? R.BForm : "—";
    /// <summary>
    /// These flags match the service's problem keys exactly, so a change to a key on the service
    /// side turns the highlight off silently.
    /// </summary>
    public bool BFormMissing => R.Problems.Contains("B-Form");
    /// <summary>
    /// A date of birth that SvcText.Day cannot read shows the same text as one that is absent.
    /// </summary>
    public string Born => SvcText.Day(R.DateOfBirth)?.ToString("d MMM yyyy", L.Instance.Culture)
        ?? L.Instance.Get("no date of birth");
    public string Father => R.FatherName ?? "—";
    public string Cnic => R.FatherCnic is { Length: > 0 } ? R.FatherCnic : L.Instance.Get("no CNIC");
    public bool CnicMissing => R.Problems.Contains("father’s CNIC");
    // the service sends problems and warnings as keys; they are translated here
    public string Missing => string.Join(", ", R.Problems.Select(L.Instance.Get));
    public string Warnings => string.Join("\n", R.Warnings.Select(L.Instance.Get));
    /// <summary>
    /// Religion and address start from the record but are editable copies; changing them does not
    /// change R.
    /// </summary>
    [ObservableProperty] private string _religion = r.Religion ?? "";
    [ObservableProperty] private string _address = r.Address ?? "";
}
