/*
 * Shows the computed results register for one section of an exam. LoadAsync fetches the exam,
 * rebuilds the section chips, then fetches that section's results and rebuilds Columns and Rows
 * from them. Data is assigned last, and its change handler raises notifications for every summary
 * figure derived from it. Picking a chip stores the section id and reloads. Printing requests
 * result cards for the current section and opens a print window.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class SectionResultsViewModel : ObservableObject, IPage
{
    private DraraRixApi api;

    public SectionResultsViewModel(DraraRixApi api)
    {
        this.api = api;
        ExamId = "";
        Columns = new ObservableCollection<SectionResultColumn>();
        Rows = new ObservableCollection<SectionResultRow>();
        Sections = new ObservableCollection<SectionResultChip>();
    }

    public string Key => "exams";

    public string ExamId { get; set; }

    public string? SectionId { get; set; }

    [ObservableProperty]
    private Exam? _exam;

    /// <summary>
    /// The section part is added only when a chip is selected and its label is non-empty.
    /// </summary>
    public string Title => Exam == null ? "Results" : L.Instance.Get("Results") + " · " + Exam.Name + (SectionLabel is { Length: > 0 } s ? " · " + s : "");

    public string Subtitle => "Worked out now from the marks entered, drafts included — for review before publishing.";

    /// <summary>
    /// Printing is offered only once the exam has a published version; OnExamChanged re-raises this
    /// list whenever Exam changes.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => Exam is { PublishedVersion: > 0 }
        ? [new PageAction("Print result cards", "printer", PrintCardsCommand, Primary: true)]
        : [];

    public ObservableCollection<SectionResultColumn> Columns { get; }

    public ObservableCollection<SectionResultRow> Rows { get; }

    public ObservableCollection<SectionResultChip> Sections { get; }

    public bool ManySections => Sections.Count > 1;

    public string? SectionLabel => Sections.FirstOrDefault(s => s.Selected)?.Label;

    [ObservableProperty]
    private SectionResults? _data;

    public string StudentsCount => ExamFormat.Count(Data?.Students.Count ?? 0);

    public string PassedCount => ExamFormat.Count(Data?.Students.Count(s => s.Result == "pass") ?? 0);

    public string FailedCount => ExamFormat.Count(Data?.Students.Count(s => s.Result == "fail") ?? 0);

    public string IncompleteCount => ExamFormat.Count(Data?.Students.Count(s => s.Result is "incomplete" or "withheld") ?? 0);

    public string Average
    {
        get
        {
            // Students with no percentage are left out, so they neither count toward the average
            // nor pull it down.
            List<double>? pcts = Data?.Students.Where(s => s.Percentage.HasValue).Select(s => s.Percentage!.Value).ToList();

            // For example, 72.5 and 80 average to 76.25, and Math.Round's default midpoint-to-even
            // rule gives 76.2. With no percentages, Pct receives null.
            return ExamFormat.Pct(pcts is { Count: > 0 } ? Math.Round(pcts.Average(), 1) : null);
        }
    }

    public string RankedText => Data is null ? "" : L.T("of :n", ("n", Data.RankedOutOf));

    public string BandsText => Data is null ? "" : string.Join("  ·  ", Data.Bands.Select(b => b.Grade + " " + b.Min.ToString("0.##", CultureInfo.InvariantCulture) + "%+"));

    /// <summary>
    /// Fixed widths total 780 plus 96 per mark column, so five columns give 1260.
    /// </summary>
    public double TableWidth => 300 + Columns.Count * 96 + 120 + 80 + 64 + 104 + 80 + 32;

    [ObservableProperty]
    private string? _error;

    partial void OnExamChanged(Exam? value)
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Actions));
    }

    partial void OnDataChanged(SectionResults? value)
    {
        // These are computed properties with no notifications of their own. Because LoadAsync sets
        // Data after Columns and Sections are filled, TableWidth and ManySections read the new
        // counts here.
        foreach (string n in new[]
        {
            nameof(StudentsCount), nameof(PassedCount), nameof(FailedCount), nameof(IncompleteCount), nameof(Average), nameof(RankedText), nameof(BandsText), nameof(TableWidth), nameof(Title),
            nameof(ManySections)
        })
        {
            OnPropertyChanged(n);
        }
    }

    public async Task LoadAsync()
    {
        this.Error = null;

        try
        {
            ExamDetail exam = await this.api.ExamAsync(this.ExamId);

            // A section that is already chosen is kept across reloads. Only the first load
            // defaults to the first section.
            if (this.SectionId == null)
            {
                this.SectionId = exam.RemarkSections.FirstOrDefault()?.Id;
            }

            this.Sections.Clear();

            foreach (RemarkSection section in exam.RemarkSections)
            {
                // Chips are rebuilt on each load with the selection marked, and SectionLabel reads
                // that mark.
                this.Sections.Add(new SectionResultChip(section.Id, section.Label, section.Id == this.SectionId));
            }

            this.Exam = exam.Exam;

            // If the exam has no sections, there is nothing to fetch, so the register is emptied.
            if (this.SectionId == null)
            {
                this.Rows.Clear();
                this.Columns.Clear();
                this.Data = null;

                return;
            }

            SectionResults data = await this.api.SectionResultsAsync(this.ExamId, this.SectionId);

            this.Columns.Clear();

            // Columns are unique per subject and component. Papers come first and fix the order
            // and maximum. Lines found only on students are then appended, with a blank maximum
            // when the line has none.
            HashSet<(string Subject, string Component)> columnKeys = [];

            foreach (SectionPaper paper in data.Papers)
            {
                if (columnKeys.Add((paper.Subject, paper.Component)))
                {
                    this.Columns.Add(new SectionResultColumn(paper.Subject, paper.Component, Header(paper.Subject, paper.Component), "/ " + ExamFormat.Num(paper.MaxMarks)));
                }
            }

            foreach (ResultCardLine line in data.Students.SelectMany(s => s.Lines))
            {
                if (columnKeys.Add((line.Subject, line.Component)))
                {
                    this.Columns.Add(new SectionResultColumn(line.Subject, line.Component, Header(line.Subject, line.Component), line.Max is decimal m ? "/ " + ExamFormat.Num(m) : ""));
                }
            }

            this.Rows.Clear();

            foreach (StudentResult row in data.Students)
            {
                // The collection expression copies the columns, so a later Columns.Clear leaves
                // existing rows intact.
                this.Rows.Add(new SectionResultRow(row, [.. this.Columns]));
            }

            this.Data = data;
        }
        catch (ApiException e)
        {
            this.Error = ApiErrorText.Text(e);
        }
    }

    /// <summary>
    /// "total" shows the subject alone and "theory" maps to Theory. Any other component is labelled
    /// Practical, so ("Physics", "theory") becomes "Physics (Theory)".
    /// </summary>
    private static string Header(string subject, string component) => component == "total" ? subject : subject + " (" + L.Instance.Get(component == "theory" ? "Theory" : "Practical") + ")";

    [RelayCommand]
    private async Task PickAsync(string id)
    {
        // The reload rebuilds the chips, which moves the selection to this id.
        this.SectionId = id;

        await this.LoadAsync();
    }

    [RelayCommand]
    public async Task<Window?> PrintCardsAsync()
    {
        this.Error = null;

        try
        {
            // This uses the current SectionId and returns the opened window, or null when the
            // request fails.
            ResultCardsBatch batch = await this.api.ResultCardsAsync(this.ExamId, this.SectionId!);

            return ExamPrintWindow.Open(Application.Current.MainWindow, this.api, batch);
        }
        catch (ApiException e)
        {
            this.Error = ApiErrorText.Text(e);

            return null;
        }
    }
}
