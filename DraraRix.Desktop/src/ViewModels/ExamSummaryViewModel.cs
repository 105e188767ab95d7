/*
 * Loads a per-row exam summary from the API and exposes each row as preformatted display text,
 * along with header strings and a print action. LoadAsync fetches by ExamId, rebuilds Rows, then
 * sets Data, whose change handler raises notifications for the computed Title and header
 * properties. Printing is only signalled through PrintRequested; a subscriber does the actual
 * printing.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

public sealed class ExamSummaryLine(ExamSummaryRow Row)
{
    public string Section => Row.Section;
    /// <summary>
    /// A "total" component shows the plain subject name; any other component gets a suffix, which
    /// is Theory for "theory" and Practical otherwise, for example "Physics (Practical)".
    /// </summary>
    public string Subject => Row.Component == "total" ? Row.Subject : $"{Row.Subject} ({L.Instance.Get(Row.Component == "theory" ? "Theory" : "Practical")})";
    public string Eligible => ExamFormat.Count(Row.Eligible);
    public string Appeared => ExamFormat.Count(Row.Appeared);
    /// <summary>
    /// Absent, exempt and withheld counts are joined by middle dots, for example "2 · 0 · 1".
    /// </summary>
    public string AbsExWh => $"{Row.Absent} · {Row.Exempt} · {Row.Withheld}";
    public string NotEntered => ExamFormat.Dash(Row.NotEntered);
    /// <summary>
    /// True only for a positive count, so zero and negative values both read as nothing missing.
    /// </summary>
    public bool HasNotEntered => Row.NotEntered > 0;
    public string Mean => ExamFormat.Pct(Row.MeanStudentPercentage);
    public string MeanOf => L.T("of :n", ("n", Row.MeanDenominator));
    public string Combined => ExamFormat.Pct(Row.CombinedPercentage);
    public string CombinedOf => $"{ExamFormat.Num(Row.CombinedObtained)} / {ExamFormat.Num(Row.CombinedMax)}";
    public string PassRate => ExamFormat.Pct(Row.PassRate);
    public string PassOf => L.T(":a of :b", ("a", Row.Passed), ("b", Row.Appeared));
}

public sealed partial class ExamSummaryViewModel : ObservableObject, IPage
{
    private DraraRixApi _api;

    public string Key => "exams";
    public string? ExamId { get; set; }

    [ObservableProperty] private ExamSummary? _data;
    [ObservableProperty] private string? _error;

    public string Title => Data is null ? "Exam summary" : L.T("Exam summary · :exam", ("exam", Data.Exam.Name));
    public string Subtitle => "Two clearly labelled averages, each with its denominator. Missing marks are never zero.";
    public IReadOnlyList<PageAction> Actions => [new PageAction("Print", "printer", PrintCommand, Primary: false)];
    public ObservableCollection<ExamSummaryLine> Rows { get; }

    /// <summary>
    /// A published version above zero names that version; otherwise the header warns that the
    /// figures include unapproved marks.
    /// </summary>
    public string HeaderLeft => Data is null ? "" : $"{Data.Campus} · {Data.Exam.Name} · {(Data.Exam.PublishedVersion > 0 ? L.T("Published v:v", ("v", Data.Exam.PublishedVersion)) : L.Instance.Get("Not yet published — figures include unapproved marks"))}";
    public string HeaderRight => Data is null ? "" : L.T("Generated :time", ("time", Data.Generated)) + " · " + L.Instance.Get("live from the campus");

    public event EventHandler? PrintRequested;

    public ExamSummaryViewModel(DraraRixApi api)
    {
        _api = api;
        ExamId = "";
        Rows = [];
    }

    partial void OnDataChanged(ExamSummary? value)
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(HeaderLeft));
        OnPropertyChanged(nameof(HeaderRight));
    }

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            // ExamId starts as an empty string, so the caller must set it before loading. Rows are
            // rebuilt before Data is assigned, so the header notifications fire after the rows are
            // already in place.
            var d = await _api.ExamSummaryAsync(ExamId!);
            Rows.Clear();
            foreach (var r in d.Rows) Rows.Add(new(r));
            Data = d;
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    [RelayCommand]
    private void Print() => PrintRequested?.Invoke(this, EventArgs.Empty);
}
