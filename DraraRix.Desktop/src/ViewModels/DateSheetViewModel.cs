/*
 * Drives the date sheet page of one exam: it loads the exam's sheet from the API into Data, and
 * OnDataChanged rebuilds every list the view binds to from that snapshot. ExamId must be set
 * before LoadAsync does anything. Every command that changes data follows the same path: clear
 * Error and Status, call the API, reload through LoadAsync, then show the server's message in
 * Status. An ApiException is caught and shown in Error. Most of the summary figures are computed
 * from Data on each read, so they get their change notices by hand after each reload.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System.Globalization;
using System.Linq;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class DateSheetViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;
    private readonly IServiceProvider _services;

    public DateSheetViewModel(DraraRixApi api, IServiceProvider services)
    {
        _api = api;
        _services = services;
        // Until ExamId is set, LoadAsync returns at once. FirstRoll starts at the same 1001 that
        // RollNumbersAsync falls back to when its input does not parse.
        ExamId = "";
        _firstRoll = "1001";
        _threshold = "0";
        _candidateQuery = "";
        Classes = [];
        Withheld = [];
        Found = [];
        SlipSections = [];
    }

    public string Key => "exams";
    public string Title => Data is { } d
        ? L.T("Date sheet · :exam", ("exam", d.Exam.Name))
        : "Date sheet";
    public string Subtitle =>
        "When each class sits each paper · exam roll numbers · roll number slips (admit cards)";

    public IReadOnlyList<PageAction> Actions =>
    [
        new("Exam", "arrow-left", BackCommand),
        new("Print date sheet", "printer", PrintDateSheetCommand),
    ];

    public string ExamId { get; set; }

    [ObservableProperty]
    private DateSheetPage? _data;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string? _status;

    [ObservableProperty]
    private bool _busy;

    public ObservableCollection<DateSheetClassItem> Classes { get; }

    public bool CanEdit => Data?.CanEdit ?? false;
    /// <summary>
    /// If Data is null, the lifted comparison null &gt; 0 is false.
    /// </summary>
    public bool HasCandidates => Data?.Candidates.Count > 0;
    public bool NoPapers => Data is { } d && d.Classes.Count == 0;

    /// <summary>Papers fixed for the whole school this exam.</summary>
    public int PapersTotal => Data?.Classes.Sum(c => c.Rows.Count) ?? 0;

    /// <summary>
    /// Counts the rows that already have a slot, across all classes. For example, classes with 4, 5
    /// and 2 rows, 9 of them slotted, show "9" here and "/ 11" in ScheduledOf.
    /// </summary>
    public string ScheduledFigure => (Data?.Classes
        .Sum(c => c.Rows.Count(r => r.Slot is not null)) ?? 0)
        .ToString(CultureInfo.InvariantCulture);

    public string ScheduledOf => "/ " + PapersTotal.ToString(CultureInfo.InvariantCulture);

    public bool Missing => (Data?.Missing ?? 0) > 0;

    /// <summary>
    /// The "Every paper has a date" text also shows when Data is null or Missing is zero or less.
    /// </summary>
    public string ScheduledSub => Data is not { Missing: > 0 } d
        ? L.Instance.Get("Every paper has a date")
        : L.T(":n still without a date", ("n", d.Missing));

    public string RollFigure => (Data?.Candidates.Count ?? 0)
        .ToString(CultureInfo.InvariantCulture);

    public string RollSub => Data is { Candidates.Count: > 0 } d
        ? L.T("from :first to :last",
            ("first", d.Candidates.Min(c => c.RollNo)),
            ("last", d.Candidates.Max(c => c.RollNo)))
        : L.Instance.Get("Not given yet");

    public string WithheldFigure => Withheld.Count.ToString(CultureInfo.InvariantCulture);
    public bool AnyWithheld => Withheld.Count > 0;

    [ObservableProperty]
    private string _firstRoll;

    [ObservableProperty]
    private string _threshold;

    public ObservableCollection<CandidateItem> Withheld { get; }

    [ObservableProperty]
    private SlipSectionChoice? _slipSection;

    [ObservableProperty]
    private string _candidateQuery;

    public ObservableCollection<CandidateItem> Found { get; }
    public ObservableCollection<SlipSectionChoice> SlipSections { get; }

    /// <summary>
    /// The start date is parsed with the invariant culture but shown in the app culture. If the
    /// value is absent or does not parse, this is empty.
    /// </summary>
    public string StartsFigure => Data is { } d
        && DateOnly.TryParse(d.Exam.StartsOn, CultureInfo.InvariantCulture, out var s)
        ? s.ToString("d MMM yyyy", L.Instance.Culture)
        : "";

    public string RollButton => L.Instance.Get(HasCandidates ? "Number newcomers" : "Give roll numbers");

    public async Task LoadAsync()
    {
        Error = null;
        // Error is cleared before the ExamId check, so an empty ExamId clears any old error but
        // leaves Data as it was. Only ApiException is caught; other exceptions reach the caller.
        if (ExamId.Length == 0) return;
        try
        {
            Data = await _api.DateSheetAsync(ExamId);
        }
        catch (ApiException e)
        {
            Error = ApiErrorText.Text(e);
        }
    }

    /// <summary>
    /// Runs when Data is assigned a new value. Every derived collection is cleared and rebuilt from
    /// it, and a null value leaves them empty.
    /// </summary>
    partial void OnDataChanged(DateSheetPage? value)
    {
        Classes.Clear();
        Withheld.Clear();
        Found.Clear();
        // The chosen section's Id is captured before the list is cleared, so the same choice can
        // be picked again by Id once the list is rebuilt.
        var keep = SlipSection?.Id;
        SlipSections.Clear();
        if (value is not null)
        {
            foreach (var klass in value.Classes)
                Classes.Add(new DateSheetClassItem(klass,
                    [.. klass.Rows.Select(r => new DateSheetLine(r, value.CanEdit))]));
            // Only candidates whose Status is exactly "withheld" go into Withheld.
            foreach (var c in value.Candidates.Where(c => c.Status == "withheld"))
                Withheld.Add(new CandidateItem(c));
            // The first choice is the whole school; the rest are its
            // classes and sections in order.
            SlipSections.Add(new SlipSectionChoice(null, L.Instance.Get("All classes")));
            foreach (var s in value.Sections)
                SlipSections.Add(new SlipSectionChoice(s.Id, s.Class + " " + s.Name));
            // Each reload overwrites FirstRoll with the lowest roll number already given, which
            // replaces anything the user typed.
            if (value.Candidates.Count > 0)
                FirstRoll = value.Candidates.Min(c => c.RollNo)
                    .ToString(CultureInfo.InvariantCulture);
            // The current query is run again so that Found matches the new candidates.
            Search(CandidateQuery);
        }
        // A null kept Id matches "All classes". If the kept section is gone, the first choice is
        // used instead, and with no data the list is empty, so the choice becomes null.
        SlipSection = SlipSections.FirstOrDefault(s => s.Id == keep)
            ?? SlipSections.FirstOrDefault();
        // These properties read Data or the rebuilt collections and have no backing field of their
        // own, so the view only refreshes them through these explicit notices.
        foreach (var p in new[]
        {
            nameof(Title), nameof(CanEdit), nameof(HasCandidates), nameof(NoPapers),
            nameof(PapersTotal), nameof(ScheduledFigure), nameof(ScheduledOf),
            nameof(Missing), nameof(ScheduledSub), nameof(RollFigure), nameof(RollSub),
            nameof(WithheldFigure), nameof(AnyWithheld), nameof(StartsFigure),
            nameof(RollButton),
        }) OnPropertyChanged(p);
    }

    partial void OnCandidateQueryChanged(string value) => Search(value);

    /// <summary>
    /// The trimmed query needs at least two characters. A candidate matches by roll number prefix
    /// (ordinal) or by name or admission number containing the query (case-insensitive), and only
    /// the first 8 in candidate order are kept. For example, "10" finds roll 1001 as well as any
    /// name containing "10".
    /// </summary>
    private void Search(string query)
    {
        Found.Clear();
        var q = query.Trim();
        if (q.Length < 2 || Data is null) return;
        foreach (var c in Data.Candidates
            .Where(c => c.RollNo.ToString(CultureInfo.InvariantCulture).StartsWith(q, StringComparison.Ordinal)
                || c.FullName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || c.AdmissionNo.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Take(8))
            Found.Add(new CandidateItem(c));
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        if (Data is null) return;
        Error = null;
        Status = null;
        Busy = true;
        try
        {
            // Produces one slot for every line of every class. Only the date part of SitsOn is
            // sent, times are trimmed and kept even when empty, and a blank room or note becomes
            // null.
            var slots = Classes.SelectMany(c => c.Lines).Select(l => new DateSheetSlotInput(
                ClassId: l.R.ClassId,
                SubjectId: l.R.SubjectId,
                SitsOn: l.SitsOn is { } d ? DateOnly.FromDateTime(d) : null,
                StartsAt: l.StartsAt.Trim(),
                EndsAt: l.EndsAt.Trim(),
                Room: l.Room.Trim() is { Length: > 0 } room ? room : null,
                Note: l.Note.Trim() is { Length: > 0 } note ? note : null))
                .ToList();
            var done = await _api.SaveDateSheetAsync(ExamId, slots);
            // Status is set after the reload, and LoadAsync clears only Error, so the message
            // survives. Only this command sets Busy, and the finally block resets it on success
            // and failure alike.
            await LoadAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
        }
        catch (ApiException e)
        {
            Error = ApiErrorText.Text(e);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task RollNumbersAsync()
    {
        Error = null;
        Status = null;
        // NumberStyles.None rejects signs, separators and whitespace (hence the Trim), so "-5" or
        // "1,001" falls back to 1001.
        if (!int.TryParse(FirstRoll.Trim(), NumberStyles.None,
            CultureInfo.InvariantCulture, out var first))
            first = 1001;
        try
        {
            var done = await _api.AssignRollNumbersAsync(ExamId, first);
            await LoadAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
        }
        catch (ApiException e)
        {
            Error = ApiErrorText.Text(e);
        }
    }

    [RelayCommand]
    private async Task WithholdAsync()
    {
        Error = null;
        Status = null;
        // A failed parse leaves threshold at 0. Number style with the invariant culture accepts a
        // sign, a decimal point and thousands commas, so "1,500.50" gives 1500.50.
        _ = decimal.TryParse(Threshold.Trim(), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var threshold);
        try
        {
            var done = await _api.WithholdSlipsAsync(ExamId, threshold);
            await LoadAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
        }
        catch (ApiException e)
        {
            Error = ApiErrorText.Text(e);
        }
    }

    [RelayCommand]
    private Task ReleaseAsync(CandidateItem c) =>
        DecideAsync(c, eligible: true, reason: "Released by the principal");

    /// <summary>
    /// Only flips the item's own state for the view. Nothing is sent until ConfirmDecide.
    /// </summary>
    [RelayCommand]
    private static void AskDecide(CandidateItem c) => c.Deciding = true;

    [RelayCommand]
    private static void CancelDecide(CandidateItem c)
    {
        c.Deciding = false;
        // The typed reason is cleared so it does not carry into the next decision on this
        // candidate.
        c.Reason = "";
    }

    [RelayCommand]
    private Task ConfirmDecideAsync(CandidateItem c) =>
        DecideAsync(c, eligible: c.Withheld, reason: c.Reason.Trim());

    private async Task DecideAsync(CandidateItem c, bool eligible, string reason)
    {
        Error = null;
        Status = null;
        try
        {
            // The decision is sent by the candidate's Id. The whole page is then reloaded instead
            // of updating the single item.
            var done = await _api.SetCandidateStatusAsync(c.C.Id, eligible, reason);
            await LoadAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
        }
        catch (ApiException e)
        {
            Error = ApiErrorText.Text(e);
        }
    }

    /// <summary>Opens the printable date sheet of this exam.</summary>
    [RelayCommand]
    public async Task<DocumentWindow?> PrintDateSheetAsync()
    {
        Error = null;
        try
        {
            var doc = await _api.PrintDateSheetAsync(ExamId);
            // The window is owned by the main window and uses the DocumentPrinter resolved from
            // the service provider. When the API call fails, null is returned and Error is set.
            return await ExamDocsPrintWindow.OpenDocumentAsync(
                Application.Current.MainWindow,
                _services.GetRequiredService<DocumentPrinter>(), doc);
        }
        catch (ApiException e)
        {
            Error = ApiErrorText.Text(e);
            return null;
        }
    }

    /// <summary>Opens the roll number slips — the printable admit cards
    /// students carry in — for the section asked, or the whole school
    /// when none is. Slips of withheld students are skipped and said so.</summary>
    [RelayCommand]
    public async Task<ExamDocsPrintWindow?> PrintSlipsAsync()
    {
        Error = null;
        try
        {
            // A null choice, or the "All classes" choice with its null Id, asks for slips of the
            // whole school.
            var slips = await _api.PrintSlipsAsync(ExamId, SlipSection?.Id);
            // Status is only written when slips were withheld, so an older message can stay on
            // screen otherwise.
            if (slips.Withheld > 0)
                Status = L.T(":n withheld slips were not printed.",
                    ("n", slips.Withheld));
            // The window title joins the label, the exam name and the slip count, for example
            // "Roll number slips · Mid-term · 240".
            return ExamDocsPrintWindow.Open(
                Application.Current.MainWindow, _api, slips.Documents,
                L.Instance.Get("Roll number slips") + " · " + slips.Exam.Name + " · "
                    + slips.Documents.Count.ToString(CultureInfo.InvariantCulture));
        }
        catch (ApiException e)
        {
            Error = ApiErrorText.Text(e);
            return null;
        }
    }

    [RelayCommand]
    private Task BackAsync() => _services.GetRequiredService<ShellViewModel>().BackCommand.ExecuteAsync(null);
}
