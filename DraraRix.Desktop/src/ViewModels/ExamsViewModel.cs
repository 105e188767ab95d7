using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class ExamsViewModel(DraraRixApi api, IServiceProvider services) : ObservableObject, IPage
{
    public string Key => "exams";
    public string Title => "Exams & marks";
    public string Subtitle => "Your papers to mark; exams and their progress";

    /// <summary>
    /// Only managers get the header actions; the list is rebuilt on every read, so
    /// OnCanManageChanged must raise Actions when the flag flips.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => CanManage
        ? new[]
        {
            new PageAction("Grade scales", "ranking", ScalesCommand),
            new PageAction("Combined result", "stack-plus", CombinedCommand),
            new PageAction("New exam", "plus", NewCommand, Primary: true),
        }
        : [];

    public ObservableCollection<ExamListRow> Exams { get; } = [];
    public ObservableCollection<MyPaperRow> Mine { get; } = [];
    public ObservableCollection<RemarkExamRow> RemarkExams { get; } = [];
    public ExamsPage? Data { get; private set; }

    // Mine holds one page of the teacher's papers, so the count under the heading must be the
    // server's total, not however many rows that page contains.
    public string MineCountText => L.T(":n to complete", ("n", Data?.ToComplete ?? 0));

    [ObservableProperty] private bool _canManage;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _flash;
    [ObservableProperty] private bool _loaded;
    [ObservableProperty] private string _query = "";

    partial void OnCanManageChanged(bool value) => OnPropertyChanged(nameof(Actions));

    partial void OnQueryChanged(string value)
    {
        // A new search restarts the papers list at its first page too, since both lists come from
        // the one request.
        PapersPager.Page = 1;
        // Discarded task: the pager runs the fetch itself, and the setter cannot await it.
        _ = Pager.ResetAsync();
    }

    // Empty states only make sense once there is a page to be empty: reading each from
    // Exams.Count left NoExams/NoPapersMatch true through the brief clear between pages
    // (Mine is cleared but repopulated after the same awaited call), so the whole empty-state
    // box flashed every time you turned a page. Raised again after each assignment below.
    public bool NoExams => Loaded && Exams.Count == 0;
    public string NoExamsText => L.Instance.Get(Query.Trim().Length > 0 ? "No exams match." : "No exams created yet.");

    // The papers section is only a mode of one search when there are papers at all, and
    // "No exams match" says nothing when the teacher's have.
    public bool HasPapers => _hadPapers;
    public bool NoPapersMatch => _hadPapers && Mine.Count == 0;

    private bool _hadPapers;

    /// <summary>
    /// Created lazily because the pager needs FetchAsync, an instance method that a field
    /// initializer cannot reference.
    /// </summary>
    public ListPager Pager => _pager ??= new(FetchAsync);
    public ListPager PapersPager => _papersPager ??= new(FetchAsync);

    private ListPager? _pager;
    private ListPager? _papersPager;

    public Task LoadAsync() => Pager.ReloadAsync();

    private async Task FetchAsync(CancellationToken ct)
    {
        Error = null;
        try
        {
            var page = await api.ExamsAsync(ct,
                Pager.Query with { Q = Query.Trim() is { Length: > 0 } q ? q : null },
                PapersPager.Page);
            // A cancelled fetch has been superseded by a newer one, so it must not overwrite the
            // lists or pagers with stale results.
            if (ct.IsCancellationRequested) return;

            // Both pagers take their state from the same response, so one fetch serves either
            // pager turning a page.
            Pager.Apply(page.List, page.List.Items.Count);
            PapersPager.Apply(page.Papers, page.Papers.Items.Count);
            Data = page;
            // Sticky with |=: once any papers were seen, a later search that filters them all out
            // shows "no papers match" rather than hiding the section.
            _hadPapers |= page.Papers.Total > 0;
            CanManage = page.CanManage;

            Exams.Clear();
            foreach (var exam in page.Exams) Exams.Add(new ExamListRow(exam));
            Mine.Clear();
            foreach (var mine in page.Mine) Mine.Add(new MyPaperRow(mine));
            RemarkExams.Clear();
            foreach (var remark in page.RemarkExams) RemarkExams.Add(new RemarkExamRow(remark));
            Loaded = true;
            // These are computed from Data, Loaded and the collections, so nothing raises them on
            // its own; they must be raised after every assignment above.
            OnPropertyChanged(nameof(MineCountText));
            OnPropertyChanged(nameof(NoExams));
            OnPropertyChanged(nameof(NoExamsText));
            OnPropertyChanged(nameof(HasPapers));
            OnPropertyChanged(nameof(NoPapersMatch));
        }
        catch (ApiException e) when (!ct.IsCancellationRequested) { Error = ApiErrorText.Text(e); }
    }

    /// <summary>
    /// Resolved on each use rather than captured in the constructor.
    /// </summary>
    private ShellViewModel Shell => services.GetRequiredService<ShellViewModel>();

    [RelayCommand]
    private Task NewAsync() => Shell.ShowAsync(services.GetRequiredService<ExamNewViewModel>());

    [RelayCommand]
    private Task CombinedAsync() => Shell.ShowAsync(services.GetRequiredService<ExamCombinedViewModel>());

    [RelayCommand]
    private Task ScalesAsync() => Shell.ShowAsync(services.GetRequiredService<GradeScalesViewModel>());

    /// <summary>
    /// Public as well as a command, so other code can open an exam by its id directly.
    /// </summary>
    [RelayCommand]
    public Task OpenExamAsync(string id)
    {
        var page = services.GetRequiredService<ExamDetailViewModel>();
        page.ExamId = id;
        return Shell.ShowAsync(page);
    }

    [RelayCommand]
    private Task SummaryAsync(string id)
    {
        var page = services.GetRequiredService<ExamSummaryViewModel>();
        page.ExamId = id;
        return Shell.ShowAsync(page);
    }

    [RelayCommand]
    private Task PaperAsync(string id)
    {
        var page = services.GetRequiredService<MarksViewModel>();
        page.PaperId = id;
        return Shell.ShowAsync(page);
    }

    [RelayCommand]
    private Task RemarksAsync(string id)
    {
        var page = services.GetRequiredService<RemarksViewModel>();
        page.ExamId = id;
        return Shell.ShowAsync(page);
    }
}

/// <summary>One head as a column: its name, and how the class pays it.</summary>
public sealed partial class FeeColumn(SettingsFeeHead head, string frequency, bool used) : ObservableObject
{
    public SettingsFeeHead Head { get; } = head;
    public bool Used { get; } = used;
    public string Name => Head.Name;
    public string Upper => Head.Name.ToUpperInvariant();

    [ObservableProperty] private string _frequency = frequency;
}

/// <summary>One amount, and where it came from: the class's own, or a level it inherits.</summary>
public sealed partial class FeeCell(FeeColumn column, string amount, string from) : ObservableObject
{
    public FeeColumn Column { get; } = column;
    public string From { get; } = from;
    [ObservableProperty] private string _amount = amount;

    /// <summary>The amount, or null while what is typed is not one: a decimal, grouping commas allowed.</summary>
    public decimal? Value => decimal.TryParse(Amount.Replace(",", "").Trim(),
        System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
}

/// <summary>
/// The monthly cost of one class, tied to each amount and its column: retypes the total the
/// moment an amount changes.
/// </summary>
public sealed partial class FeeRow : ObservableObject
{
    public FeeRow(Choice c, IReadOnlyList<FeeCell> all)
    {
        Class = c;
        All = all;
        // The row's total counts only monthly active heads; retiring one of them is not a
        // change to any cell, so it has to be reported by its own column.
        foreach (var cell in all)
        {
            // Each cell and its column is subscribed, so a column shared by many cells raises
            // Total once per cell; the handlers live as long as the cells and columns do.
            cell.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Total));
            cell.Column.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Total));
        }
    }

    public Choice Class { get; }

    public IReadOnlyList<FeeCell> All { get; }

    /// <summary>
    /// Total is summed from All, never from Cells.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<FeeCell> _cells = [];

    /// <summary>
    /// Cells whose text is not a number count as zero, so a half-typed amount lowers the total
    /// instead of blanking it. Two monthly active cells of "1,000" and "500" give 1500.
    /// </summary>
    public string Total => Pkr.Format(All.Where(c => c.Column.Frequency == "monthly" && c.Column.Head.IsActive)
        .Sum(c => c.Value ?? 0));
}

public sealed record FeeHeadRow(SettingsFeeHead H)
{
    /// <summary>
    /// Any kind other than "refundable_deposit" is shown as income.
    /// </summary>
    public string Type => L.Instance.Get(H.Kind == "refundable_deposit" ? "Refundable deposit" : "Income")
                          + (H.IsActive ? "" : " · " + L.Instance.Get("retired"));
}
