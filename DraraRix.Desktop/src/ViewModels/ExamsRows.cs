/*
 * Display wrappers for exam list entries and paper entries. They format kind, start date and
 * maximum marks through shared localisation and format helpers.
 */
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

public sealed class ExamListRow(Exam E)
{
    public Exam Exam => E;
    public string Id => E.Id;
    public string Name => E.Name;
    public string Meta => $"{ExamFormat.Kind(E.Kind)} · {L.T("from :date", ("date", ExamFormat.Date(E.StartsOn)))}";
    /// <summary>
    /// Any version above zero counts as published. HasSummary is false only for the "combined"
    /// kind.
    /// </summary>
    public bool Published => E.PublishedVersion > 0;
    public string PublishedText => L.T("Published v:v", ("v", E.PublishedVersion));
    public bool HasSummary => E.Kind != "combined";
}

public sealed class MyPaperRow(MyPaper P)
{
    public string Id => P.Id;
    public string Title => P.Section + " · " + P.Subject;
    public string Meta => P.Exam + " · " + L.T("out of :max", ("max", ExamFormat.Num(P.MaxMarks)));
    public string Status => P.Status;
}
