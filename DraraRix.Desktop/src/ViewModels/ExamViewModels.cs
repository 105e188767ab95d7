/*
 * View-model rows and a page for building a combined result from weighted exams, plus read-only
 * display rows for paper progress, remark coverage, result parts and publications. LoadAsync
 * fetches the form once and wraps each exam in an ExamWeightRow that holds Recount as its
 * callback. Each weight edit then re-raises change notifications for the page's derived totals.
 * CreateAsync runs only when the weights are Ready, sends the positively weighted exams keyed by
 * id, and opens the new exam's detail page.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class ExamWeightRow : ObservableObject
{
    Exam e;
    Action changed;

    /// <summary>
    /// The callback runs on every Weight change, and Weight starts empty, so a new row counts as 0.
    /// </summary>
    public ExamWeightRow(Exam e, Action changed)
    {
        this.e = e;
        this.changed = changed;
        _weight = "";
    }

    public Exam Exam => e;
    public string Name => e.Name;
    public string Meta => ExamFormat.Kind(e.Kind) + " · " + L.T("from :date", ("date", ExamFormat.Date(e.StartsOn))) + " · ";
    public bool Published => e.PublishedVersion > 0;
    public string PublishedText => L.Instance.Get(Published ? "published" : "not published yet");
    public Brush PublishedTone => ExamFormat.Brush(Published ? "Teal700Brush" : "Amber700Brush");
    /// <summary>
    /// Empty, non-numeric or out-of-range text gives 0, while NumberStyles.Integer still accepts a
    /// leading sign, so "-5" gives -5 and "30" gives 30.
    /// </summary>
    public int Value => int.TryParse(Weight, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;

    [ObservableProperty]
    private string _weight;

    /// <summary>
    /// Lets the owning page recompute Total, Count and Ready without watching each row itself.
    /// </summary>
    partial void OnWeightChanged(string value) => changed();
}

/// <summary>Builds a combined result out of weighted exams.</summary>
public sealed partial class ExamCombinedViewModel(DraraRixApi api, IServiceProvider services) : ObservableObject, IPage
{
    public string Key => "exams"; public string Title => "Combined result"; public string Subtitle => Form is null ? "" : L.T("Session :name · e.g. Annual result = First Term 30% + Final 70%, for the final card and promotion", ("name", Form.Session.Name));
    public IReadOnlyList<PageAction> Actions => [new PageAction("Exams", "arrow-left", BackCommand, false)];
    public ObservableCollection<ExamWeightRow> Exams { get; } = [];
    public ObservableCollection<ExamScaleOption> Scales { get; } = [];
    /// <summary>
    /// Adds every row's Value, including negative ones, so weights of 30, 80 and -10 still total
    /// 100.
    /// </summary>
    public int Total => Sum(Exams, e => e.Value);
    /// <summary>
    /// Only rows with a positive weight count as chosen exams.
    /// </summary>
    public int Count => Exams.Count(static e => e.Value > 0);
    public string TotalText => Total.ToString(CultureInfo.InvariantCulture) + "%";
/// <summary>
/// Weights of 30 and 70 give Total 100 and Count 2, so the page is Ready, but a single exam at 100
/// fails the Count check.
/// </summary>
public bool Ready => Total == 100 && Count >= 2;
    public bool TotalRight => Total == 100;

    [ObservableProperty]
    private CombinedExamForm? _form;
    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private ExamScaleOption? _scale;
    [ObservableProperty]
    private bool _busy;
    [ObservableProperty]
    private string? _error;

    /// <summary>
    /// Subtitle reads Form, so it must be re-announced whenever Form is replaced.
    /// </summary>
    partial void OnFormChanged(CombinedExamForm? value) => OnPropertyChanged(nameof(Subtitle));

    [RelayCommand]
    Task BackAsync()
 => services.GetRequiredService<ShellViewModel>().BackCommand.ExecuteAsync(null);

    [RelayCommand]
    async Task CreateAsync()
    {
        // Re-checks the guard inside the command so a second click or an unready form sends
        // nothing.
        if (Busy || !Ready) return; Error = null;
        Busy = true;
        try
        {
            // Rows whose weight is 0 or unparseable are left out of the id-to-weight map.
            SavedItem item = await api.CreateCombinedExamAsync(Name.Trim(),
                Exams.Where(e => e.Value > 0).ToDictionary(e => e.Exam.Id, e => e.Value), Scale?.Id);
            ExamDetailViewModel vm = services.GetRequiredService<ExamDetailViewModel>();
            vm.ExamId = item.Id;
            vm.Flash = L.Error(item.Message, item.Template, item.Args);
            await services.GetRequiredService<ShellViewModel>().ShowAsync(vm);
        }
        catch (ApiException e)
        {
            Error = ApiErrorText.Text(e);
        }
        finally
        {
            // Busy is cleared even when the call fails with an exception other than ApiException.
            Busy = false;
        }
    }

    public async Task LoadAsync()
    {
        // Form is assigned only after everything else succeeds, so a failed load leaves it null
        // and a later call retries.
        if (Form is not null) return;
        Error = null;
        try
        {
            CombinedExamForm f = await api.NewCombinedExamFormAsync();
            Exams.Clear();
            foreach (Exam e in f.Exams) Exams.Add(new ExamWeightRow(e, Recount));
            Scales.Clear();
            foreach (GradeScale s in f.Scales) Scales.Add(new ExamScaleOption(s.Id, L.Instance.Get(s.Name)));
            // Defaults to the first scale, or null when the form offers none, in which case no
            // scale id is sent.
            Scale = Scales.FirstOrDefault();
            Name = L.T("Annual Result :year", ("year", f.Session.Name));
            Form = f;
            // Rows were swapped without any weight edits, so the totals are announced once here.
            Recount();
        }
        catch (ApiException e)
        {
            Error = ApiErrorText.Text(e);
        }
    }

    static int Sum(ObservableCollection<ExamWeightRow> rows, Func<ExamWeightRow, int> value) { int n = 0; foreach (ExamWeightRow r in rows) n += value(r); return n; }

    /// <summary>
    /// These strings must match the derived property names exactly, or bindings to those properties
    /// will not refresh.
    /// </summary>
    void Recount() { foreach (string name in new[] { "Total", "Count", "TotalText", "Ready", "TotalRight" }) OnPropertyChanged(name); }
}

/// <summary>One paper's progress in an exam.</summary>
public sealed class ExamPaperRow(PaperProgress paper)
{
    public PaperProgress Paper => paper;
    public string Id => Paper.Id;
    public string Section => paper.Section;
    /// <summary>
    /// A "total" component shows the bare subject, "theory" is labelled Theory and every other
    /// component is labelled Practical.
    /// </summary>
    public string Subject => paper.Component == "total" ? paper.Subject : paper.Subject + " (" + L.Instance.Get(paper.Component == "theory" ? "Theory" : "Practical") + ")";
    public string Teacher => paper.Teacher ?? L.Instance.Get("Unassigned");
    public string Roster => ExamFormat.Count(paper.Roster);
    public string Entered => ExamFormat.Count(paper.Entered);
    public string AbsentExempt => ExamFormat.Dash(paper.Absent) + " / " + ExamFormat.Dash(paper.Exempt);
    public string Missing => ExamFormat.Dash(paper.Missing);
    public bool HasMissing => paper.Missing > 0;
    public string Status => paper.Status;
    /// <summary>
    /// Only papers whose status is exactly "submitted" can be approved.
    /// </summary>
    public bool CanApprove => paper.Status == "submitted";
}

/// <summary>One section's share of students with remarks.</summary>
public sealed class ExamRemarkSectionRow(RemarkSection section)
{
    public string Id => section.Id;
    public string Label => section.Label;
    public string DoneText => L.T(":done of :n with remarks", new("done", section.Done), new("n", section.Students));
    /// <summary>A percentage out of the class size, for the bar.</summary>
    public double Done => section.Students == 0 ? 0 : Math.Min(100, Math.Round(section.Done * 100d / section.Students));
}

/// <summary>One part of a combined result — its weight, name, and publication.</summary>
public sealed class ExamPartRow(ExamPart part)
{
    public string Id => part.Id;
    public string Weight => part.Weight.ToString(CultureInfo.InvariantCulture) + "%";
    public string Name => part.Name;
    public string Meta => L.T("from :date", ("date", ExamFormat.Date(part.StartsOn)));
    public bool Published => part.PublishedVersion > 0;
    public string PublishedText => L.T("Published v:v", ("v", part.PublishedVersion));
}

public sealed class ExamPublicationRow(ResultPublication v)
{
    public string Version => "v" + v.Version.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The time is shifted to a fixed +05:00 offset before formatting, and the reason is appended
    /// only when it is non-empty.
    /// </summary>
    public string Text => " · " + v.CreatedAt.ToOffset(TimeSpan.FromHours(5)).ToString("dd MMM yyyy hh:mm tt", CultureInfo.InvariantCulture) + " · " + L.T(":n students", ("n", v.Students)) + (string.IsNullOrEmpty(v.Reason) ? "" : " · " + v.Reason);
}
