/*
 * Wraps client exam records for display: each date-sheet class keeps its paper lines and shows a
 * localized paper count, and each candidate gets formatted summary lines and an eligibility label.
 * Candidates also hold bindable Deciding and Reason state that the UI can change.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

public sealed class DateSheetClassItem
{
    public DateSheetClassItem(DraraRix.Client.DateSheetClass c, System.Collections.Generic.IReadOnlyList<DateSheetLine> lines) { C = c; Lines = lines; }
    public DraraRix.Client.DateSheetClass C { get; }
    public System.Collections.Generic.IReadOnlyList<DateSheetLine> Lines { get; }
    /// <summary>
    /// With three lines, ":n" is replaced by 3.
    /// </summary>
    public string Count => L.T(":n papers · all sections together", ("n", Lines.Count));
}

public sealed partial class CandidateItem : ObservableObject
{
    public CandidateItem(ExamCandidate c) { C = c; _reason = ""; }
    public ExamCandidate C { get; }
    public string Line => $"{C.RollNo} · {C.FullName}";
    /// <summary>
    /// The class-roll segment is left out when ClassRoll is null or empty.
    /// </summary>
    public string Sub => $"{C.Class} {C.Section}" + (string.IsNullOrEmpty(C.ClassRoll) ? "" : " · " + L.T("class roll :n", ("n", C.ClassRoll!))) + " · " + C.AdmissionNo;
    public bool Withheld => C.Status == "withheld";
    /// <summary>
    /// Any status other than "withheld" shows as Eligible.
    /// </summary>
    public string StatusText => L.Instance.Get(Withheld ? "Withheld" : "Eligible");

    [ObservableProperty] private bool _deciding;
    /// <summary>
    /// Starts empty through the constructor.
    /// </summary>
    [ObservableProperty] private string _reason;
}
