/*
 * Backs the exam detail page. It loads one exam by ExamId from the API, fills the observable row
 * collections from the response, and derives counts, publish state and toolbar actions from Detail
 * and Papers. Setting Detail raises change notifications for all of those derived properties, so
 * LoadAsync fills the collections before it assigns Detail. The approve, grade-scale and publish
 * commands share a Busy guard; each calls the API, shows the returned message in Flash and
 * reloads. The navigation commands resolve another view model from the service provider, set its
 * identifiers and hand it to the shell.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>The exam room: approval per paper, who is missing, and the
/// publish action.</summary>
public sealed partial class ExamDetailViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;
    private readonly IServiceProvider _services;

    public ExamDetailViewModel(DraraRixApi api, IServiceProvider services)
    {
        _api = api;
        _services = services;
    }

    public string Key => "exams";

    public string ExamId { get; set; } = "";

    /// <summary>
    /// Assigning Detail is the only thing that refreshes the Papers-based counts such as
    /// NotApproved and MissingTotal, so Papers must already hold the new rows when Detail is set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(Title), nameof(Subtitle), nameof(Actions), nameof(IsCombined),
        nameof(Published), nameof(Version), nameof(PapersCount),
        nameof(NotApproved), nameof(ApprovedCount), nameof(MissingTotal),
        nameof(MissingCount), nameof(AnyMissing), nameof(PublishedFigure),
        nameof(PartsLine), nameof(CanPublish), nameof(PublishBlocked),
        nameof(PublishReady), nameof(PublishNote), nameof(PublishText))]
    public partial ExamDetail? Detail { get; set; }

    public string Title => Detail?.Exam.Name ?? "Exam";

    public string Subtitle => IsCombined
        ? "A combined result — publish it once every exam it is made of is published"
        : "Who and what is still incomplete — approve each paper, then publish";

    /// <summary>
    /// Combined exams never get the date sheet or summary actions, and the gazette and print
    /// actions appear only once a version is published. For example, a published single exam gets
    /// five actions, while an unpublished combined exam gets only remarks.
    /// </summary>
    public IReadOnlyList<PageAction> Actions
    {
        get
        {
            if (Detail is null)
            {
                return Array.Empty<PageAction>();
            }

            var actions = new List<PageAction>();
            if (!IsCombined)
            {
                actions.Add(new PageAction(
                    "Date sheet & roll no slips", "calendar-dots", DateSheetCommand));
            }

            actions.Add(new PageAction(
                "Remarks & conduct", "chat-centered-text", RemarksCommand));
            if (Published)
            {
                actions.Add(new PageAction("Result gazette", "list-numbers", GazetteCommand));
                actions.Add(new PageAction("Print result cards", "printer", PrintCardsCommand));
                if (!IsCombined)
                {
                    actions.Add(new PageAction("Summary", "chart-bar", SummaryCommand));
                }
            }

            return actions;
        }
    }

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string? _flash;

    [ObservableProperty]
    private bool _busy;

    public ObservableCollection<ExamPaperRow> Papers { get; } = [];

    public ObservableCollection<ExamRemarkSectionRow> Sections { get; } = [];

    public ObservableCollection<ExamPartRow> Parts { get; } = [];

    public ObservableCollection<ExamPublicationRow> Publications { get; } = [];

    public ObservableCollection<ExamScaleOption> Scales { get; } = [];

    [ObservableProperty]
    private ExamScaleOption? _scale;

    [ObservableProperty]
    private string _reason = "";

    /// <summary>
    /// This is false while Detail is still null, so the subtitle shows the single-exam wording
    /// before the first load.
    /// </summary>
    public bool IsCombined => Detail?.Exam.Kind == "combined";

    /// <summary>
    /// A PublishedVersion of 0, or a missing Detail, means the exam has never been published; any
    /// positive value is the current published version.
    /// </summary>
    public bool Published => (Detail?.Exam.PublishedVersion ?? 0) > 0;

    public int Version => Detail?.Exam.PublishedVersion ?? 0;

    public string PapersCount => ExamFormat.Count(Papers.Count);

    /// <summary>
    /// Any status other than "approved" counts as outstanding, including statuses this code does
    /// not know.
    /// </summary>
    public int NotApproved => Papers.Count(p => p.Status != "approved");

    public string ApprovedCount => ExamFormat.Count(Papers.Count - NotApproved);

    public int MissingTotal => Papers.Sum(p => p.Paper.Missing);

    public string MissingCount => ExamFormat.Count(MissingTotal);

    public bool AnyMissing => MissingTotal > 0;

    /// <summary>
    /// Version 3 shows as "v3"; the invariant culture keeps the digits independent of the user's
    /// locale.
    /// </summary>
    public string PublishedFigure =>
        Published ? "v" + Version.ToString(CultureInfo.InvariantCulture) : L.Instance.Get("No");

    /// <summary>
    /// Parts named Mid at weight 40 and Final at weight 60 give "Mid 40% + Final 60%"; with no
    /// parts the line is empty.
    /// </summary>
    public string PartsLine =>
        string.Join(" + ", (Detail?.Parts ?? []).Select(
            p => p.Name + " " + p.Weight.ToString(CultureInfo.InvariantCulture) + "%"));

    /// <summary>
    /// This flag comes straight from the server, whereas PublishReady is worked out locally and is
    /// what PublishAsync checks.
    /// </summary>
    public bool CanPublish => Detail?.CanPublish ?? false;

    /// <summary>Why publish is refused, in plain words, so the button is
    /// never a mystery.</summary>
    public string? PublishBlocked
    {
        get
        {
            if (Detail is null)
            {
                return null;
            }

            // Unpublished parts are reported before unapproved papers. When both apply, only the
            // parts message is shown.
            var unpublished = Detail.Parts
                .Where(p => p.PublishedVersion == 0)
                .Select(p => p.Name)
                .ToList();
            if (unpublished.Count > 0)
            {
                return L.T(
                    "Publish :exams first — a combined result is worked out only from published results.",
                    ("exams", string.Join(", ", unpublished)));
            }

            if (NotApproved > 0)
            {
                return L.T(
                    ":n paper(s) still need approval. Families see nothing until results are published.",
                    ("n", NotApproved));
            }

            return null;
        }
    }

    /// <summary>
    /// This stays false until a Detail is loaded. It does not consult the server's CanPublish flag.
    /// </summary>
    public bool PublishReady => Detail is not null && PublishBlocked is null;

    /// <summary>
    /// If version 2 is live, the note warns that publishing creates version 3.
    /// </summary>
    public string PublishNote =>
        L.Instance.Get("Each student’s result card is frozen when published.") +
        (Published ? " " + L.T("This creates version :v; families will see the corrected version.",
            ("v", Version + 1)) : "");

    public string PublishText => Published
        ? L.T("Publish version :v", ("v", Version + 1))
        : L.Instance.Get("Publish results");

    /// <summary>
    /// On an ApiException the previous rows and Detail are kept and only Error is set; other
    /// exception types propagate to the caller.
    /// </summary>
    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            var d = await _api.ExamAsync(ExamId);
            Papers.Clear();
            foreach (var p in d.Papers)
            {
                Papers.Add(new ExamPaperRow(p));
            }

            Sections.Clear();
            foreach (var s in d.RemarkSections)
            {
                Sections.Add(new ExamRemarkSectionRow(s));
            }

            Parts.Clear();
            foreach (var p in d.Parts)
            {
                Parts.Add(new ExamPartRow(p));
            }

            Publications.Clear();
            foreach (var p in d.Publications)
            {
                Publications.Add(new ExamPublicationRow(p));
            }

            Scales.Clear();
            foreach (var s in d.Scales)
            {
                // Each option's label is the localized scale name followed by its band grades,
                // joined by single spaces.
                Scales.Add(new ExamScaleOption(
                    s.Id,
                    L.Instance.Get(s.Name) + " · " + string.Join(' ', s.Bands.Select(b => b.Grade))));
            }

            // The exam's current scale is preselected; otherwise the first scale is chosen, or
            // null when the response lists none.
            Scale = Scales.FirstOrDefault(s => s.Id == d.Exam.GradeScaleId) ?? Scales.FirstOrDefault();
            Detail = d;
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
    }

    /// <summary>
    /// The shell is looked up from the container on each navigation instead of being injected in
    /// the constructor.
    /// </summary>
    private ShellViewModel Shell => _services.GetRequiredService<ShellViewModel>();

    [RelayCommand]
    public async Task ApproveAsync(ExamPaperRow row)
    {
        // Clicks that arrive while another request is running are dropped rather than queued.
        if (Busy)
        {
            return;
        }

        Busy = true;
        Error = null;
        try
        {
            var r = await _api.DecidePaperAsync(row.Id, "approve");
            Flash = L.Error(r.Message, r.Template, r.Args);
            // The reload brings statuses and counts up to date. LoadAsync catches its own API
            // errors, so a failed reload sets Error and leaves Flash in place.
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    public Task OpenPaperAsync(ExamPaperRow row)
    {
        // The marks page receives only the paper id and loads its own data when shown.
        var vm = _services.GetRequiredService<MarksViewModel>();
        vm.PaperId = row.Id;
        return Shell.ShowAsync(vm);
    }

    [RelayCommand]
    private async Task UseScaleAsync()
    {
        if (Scale is null || Busy)
        {
            return;
        }

        Busy = true;
        Error = null;
        try
        {
            var r = await _api.UseGradeScaleAsync(ExamId, Scale.Id);
            Flash = L.Error(r.Message, r.Template, r.Args);
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    public async Task PublishAsync()
    {
        // Readiness is checked again here because the command can run without the button's state
        // being consulted.
        if (Busy || !PublishReady)
        {
            return;
        }

        Error = null;
        // A republish needs a non-blank reason. A first publish sends null in place of a reason.
        if (Published && Reason.Trim().Length == 0)
        {
            Error = L.Instance.Get("The reason field is required.");
            return;
        }

        Busy = true;
        try
        {
            var r = await _api.PublishResultsAsync(ExamId, Published ? Reason.Trim() : null);
            Flash = L.Error(r.Message, r.Template, r.Args);
            // The reason is cleared only after the server accepts the publish, so a failed attempt
            // keeps what the user typed.
            Reason = "";
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    public Task OpenRemarksAsync(ExamRemarkSectionRow? row)
    {
        var vm = _services.GetRequiredService<RemarksViewModel>();
        vm.ExamId = ExamId;
        // A null row leaves SectionId null, and RemarksAsync uses exactly that to open remarks
        // with no section chosen.
        vm.SectionId = row?.Id;
        return Shell.ShowAsync(vm);
    }

    [RelayCommand]
    private Task RemarksAsync() => OpenRemarksAsync(null);

    [RelayCommand]
    public Task SectionResultsAsync(ExamRemarkSectionRow row)
    {
        var vm = _services.GetRequiredService<SectionResultsViewModel>();
        vm.ExamId = ExamId;
        vm.SectionId = row.Id;
        return Shell.ShowAsync(vm);
    }

    [RelayCommand]
    private Task OpenPartAsync(string id)
    {
        // The part's exam opens in an ExamDetailViewModel taken from the container, with its
        // ExamId set to the part id.
        var vm = _services.GetRequiredService<ExamDetailViewModel>();
        vm.ExamId = id;
        return Shell.ShowAsync(vm);
    }

    [RelayCommand]
    private Task SummaryAsync()
    {
        var vm = _services.GetRequiredService<ExamSummaryViewModel>();
        vm.ExamId = ExamId;
        return Shell.ShowAsync(vm);
    }

    [RelayCommand]
    private Task GazetteAsync()
    {
        var vm = _services.GetRequiredService<GazetteViewModel>();
        vm.ExamId = ExamId;
        return Shell.ShowAsync(vm);
    }

    [RelayCommand]
    private Task DateSheetAsync()
    {
        var vm = _services.GetRequiredService<DateSheetViewModel>();
        vm.ExamId = ExamId;
        return Shell.ShowAsync(vm);
    }

    [RelayCommand]
    private async Task PrintCardsAsync()
    {
        Error = null;
        try
        {
            // The null second argument is passed unchanged to ResultCardsAsync. The fetched batch
            // is then shown in a print window owned by the application's main window.
            var batch = await _api.ResultCardsAsync(ExamId, null);
            ExamPrintWindow.Open(
                System.Windows.Application.Current.MainWindow, _api, batch);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
    }
}
