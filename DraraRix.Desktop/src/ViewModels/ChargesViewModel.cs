/*
 * Drives the extra-charges page: LoadAsync pulls the charge batches, fee heads, classes, sections
 * and permissions from the API, then the late-fine rule. AddAsync checks the chosen scope, target
 * and amount, posts one charge under a per-submission key and reloads. The student picker runs a
 * delayed, cancellable search as the query changes. Lines are waived through per-line Cancelling
 * and Reason state. The rule is edited as text fields that are refilled whenever Late changes,
 * saved or applied through the API, then reloaded. Every command clears Error and Status first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Throws a fee on a student, a section, a class or the whole campus,
/// takes one back, waives a fine — and sets the campus late-fine rule.
/// </summary>
public sealed partial class ChargesViewModel : ObservableObject, IPage
{
    private DraraRixApi _api;

    public string Key => "charges";
    public string Title => "Extra charges & fines";
    public string Subtitle =>
        "Exam fee, trips, annual fund and fines for one student, a class or everyone — "
        + "and the campus late-fine rule. Never charged twice.";

    public ObservableCollection<ChargeBatchItem> Batches { get; } = [];
    public ObservableCollection<Choice> Heads { get; } = [];
    public ObservableCollection<Choice> Classes { get; } = [];
    public ObservableCollection<Choice> Sections { get; } = [];
    public ObservableCollection<StudentHit> StudentResults { get; } = [];

    /// <summary>
    /// The keys are the exact strings that AddAsync compares Scope against; only the values are
    /// translated for display.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> Scopes { get; } =
    [
        new("student", L.Instance.Get("A student")),
        new("section", L.Instance.Get("A section")),
        new("class", L.Instance.Get("A class")),
        new("campus", L.Instance.Get("Everyone")),
    ];

    /// <summary>The rule's options, with their labels translated.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> LateModes =>
        Late is null
            ? []
            : [.. Late.Modes.Select(m => new KeyValuePair<string, string>(m.Key, L.Instance.Get(m.Value)))];

    /// <summary>
    /// These three permission flags come from the server page in LoadAsync and are passed on to
    /// each batch item.
    /// </summary>
    [ObservableProperty]
    public partial bool CanAdd { get; set; }

    [ObservableProperty]
    public partial bool CanWaive { get; set; }

    [ObservableProperty]
    public partial bool CanRule { get; set; }

    // ---- the fee to add
    /// <summary>student, section, class or campus.</summary>
    [ObservableProperty]
    public partial string Scope { get; set; }

    [ObservableProperty]
    public partial Choice? Section { get; set; }

    [ObservableProperty]
    public partial Choice? Class { get; set; }

    [ObservableProperty]
    public partial Choice? Head { get; set; }

    [ObservableProperty]
    public partial string StudentQuery { get; set; }

    [ObservableProperty]
    public partial StudentHit? Student { get; set; }

    [ObservableProperty]
    public partial string Description { get; set; }

    [ObservableProperty]
    public partial string Amount { get; set; }

    [ObservableProperty]
    public partial DateTime DueOn { get; set; }

    [ObservableProperty]
    public partial string? Error { get; set; }

    [ObservableProperty]
    public partial string? Status { get; set; }

    [ObservableProperty]
    public partial bool Busy { get; set; }

    // ---- the late-fine rule
    [ObservableProperty]
    public partial LateFines? Late { get; set; }

    /// <summary>
    /// The rule is edited as text; OnLateChanged fills these fields from Late and SaveRuleAsync
    /// parses them back.
    /// </summary>
    [ObservableProperty]
    public partial string LateMode { get; set; }

    [ObservableProperty]
    public partial string LateAmount { get; set; }

    [ObservableProperty]
    public partial string LateCap { get; set; }

    [ObservableProperty]
    public partial string LateGrace { get; set; }

    /// <summary>
    /// One key per submission, so pressing the button twice — or retrying a
    /// failed request — can never charge the same people twice.
    /// </summary>
    private Guid _batchKey = Guid.NewGuid();

    /// <summary>
    /// Holds the source of the latest student search, so that each new keystroke can cancel the one
    /// before it.
    /// </summary>
    private CancellationTokenSource? _find;

    /// <summary>
    /// Starts with the section scope, a due date ten days from today and the rule switched off with
    /// no grace days, until the server's values load.
    /// </summary>
    public ChargesViewModel(DraraRixApi api)
    {
        _api = api;
        Scope = "section";
        StudentQuery = "";
        Description = "";
        Amount = "";
        DueOn = DateTime.Today.AddDays(10);
        LateMode = "none";
        LateAmount = "";
        LateCap = "";
        LateGrace = "0";
    }

    /// <summary>
    /// On an ApiException the error text is shown and the lists keep whatever was already loaded;
    /// Late is only fetched after the charges page succeeds.
    /// </summary>
    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            var page = await _api.ChargesAsync();
            (CanAdd, CanWaive, CanRule) = (page.CanAdd, page.CanWaive, page.CanRule);
            Batches.Clear();
            foreach (var batch in page.Batches)
            {
                // Each batch item receives the add and waive permissions so it can show or hide
                // its own controls.
                Batches.Add(new ChargeBatchItem(batch, page.CanAdd, page.CanWaive));
            }
            if (Batches.Count > 0)
            {
                Batches[0].Expanded = true; // the newest charge always opens
            }
            Fill(Heads, page.Heads);
            Fill(Classes, page.Classes);
            Fill(Sections, page.Sections);
            // Prefer the exam fee head, otherwise the first one.
            Head ??= Heads.FirstOrDefault(h => h.Code == "EXAM") ?? Heads.FirstOrDefault();
            Section ??= Sections.FirstOrDefault();
            Class ??= Classes.FirstOrDefault();

            // Setting Late runs OnLateChanged, which overwrites the rule text fields, so unsaved
            // rule edits are replaced on every reload, including the one after adding a charge.
            Late = await _api.LateFinesAsync();
        }
        catch (ApiException exception)
        {
            Error = ApiErrorText.Text(exception);
        }
    }

    /// <summary>
    /// Refills the existing collection in place rather than replacing it, so bound lists keep the
    /// same instance.
    /// </summary>
    private static void Fill(ObservableCollection<Choice> to, IReadOnlyList<Choice> from)
    {
        to.Clear();
        foreach (var choice in from)
        {
            to.Add(choice);
        }
    }

    // ==================================================================
    // Commands
    // ==================================================================

    [RelayCommand]
    private async Task AddAsync()
    {
        Error = Status = null;

        // "campus" and any unrecognised scope fall to the default arm and get a null target.
        var target = Scope switch
        {
            "student" => Student?.Id,
            "section" => Section?.Id,
            "class" => Class?.Id,
            _ => null,
        };
        // "campus" is the only scope with no target — forgetting to choose one
        // must not silently charge the whole campus.
        if (Scope != "campus" && target is null)
        {
            Error = L.Instance.Get("Choose who the charge is for.");
            return;
        }
        // With NumberStyles.Number and the invariant culture, "1,500.50" parses as 1500.50, while
        // "0", "-5" or "abc" are rejected.
        if (Head is null
            || !decimal.TryParse(Amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
            || amount <= 0)
        {
            Error = L.Instance.Get("Enter the amount (more than zero) and what the charge is for.");
            return;
        }

        // Busy stays true until the request and the reload finish, including when the request
        // fails.
        Busy = true;
        try
        {
            var added = await _api.AddChargeAsync(
                Scope,
                target,
                Head.Id,
                amount,
                DateOnly.FromDateTime(DueOn),
                Description.Trim(),
                _batchKey);
            // A Created count of zero is read as the key having been used already. The "Rs "
            // prefix is removed from the formatted total because the message template already
            // contains "Rs".
            Status = added.Created > 0
                ? L.T(
                    ":n student(s) charged, Rs :amount in all. It is on their next challan and at the counter.",
                    ("n", added.Created),
                    ("amount", Pkr.Format(added.Total).Replace("Rs ", "")))
                : L.Instance.Get("Already charged — nothing was added twice.");
            // The key is renewed only after a successful response, so a retry after a failure
            // sends the same key as the first attempt.
            _batchKey = Guid.NewGuid();
            Description = Amount = "";
            Student = null;
            await LoadAsync();
        }
        catch (ApiException exception)
        {
            Error = ApiErrorText.Text(exception);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void PickStudent(StudentHit? hit)
    {
        // Clearing the query raises OnStudentQueryChanged with an empty string, which cancels any
        // search still pending.
        Student = hit;
        StudentResults.Clear();
        StudentQuery = "";
    }

    [RelayCommand]
    private void ClearStudent() => Student = null;

    /// <summary>
    /// The task is discarded because SearchAsync catches its own cancellation and API errors.
    /// </summary>
    partial void OnStudentQueryChanged(string value) => _ = SearchAsync(value);

    private async Task SearchAsync(string value)
    {
        // The previous search is cancelled before the length check, so shortening the query to one
        // character also stops it.
        _find?.Cancel();
        // For example, "a" only clears the list, while "al" starts a search.
        if (value.Trim().Length < 2)
        {
            StudentResults.Clear();
            return;
        }
        var cts = _find = new CancellationTokenSource();
        try
        {
            // Let the user finish typing before we ask.
            // Cancelled searches must never repaint the list.
            await Task.Delay(200, cts.Token);
            var hits = await _api.SearchAsync(value.Trim(), cts.Token);
            StudentResults.Clear();
            // No more than eight hits are listed.
            foreach (var hit in hits.Take(8))
            {
                StudentResults.Add(hit);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ApiException)
        {
        }
    }

    // ---- waiving

    [RelayCommand]
    private static void StartCancel(ChargeLineItem line)
    {
        // Marks the line so that its reason entry is shown.
        line.Cancelling = true;
    }

    [RelayCommand]
    private static void KeepCharge(ChargeLineItem line)
    {
        // The reason is reset so that the next cancel starts empty.
        line.Cancelling = false;
        line.Reason = "";
    }

    [RelayCommand]
    private async Task CancelChargeAsync(ChargeLineItem line)
    {
        Error = Status = null;
        try
        {
            // The reason is sent exactly as typed; the API call decides whether it is accepted.
            await _api.CancelChargeAsync(line.Line.Id, line.Reason);
            // IsFine picks the message, because the same call both waives fines and cancels
            // ordinary charges.
            Status = L.Instance.Get(line.IsFine ? "Fine waived." : "Charge cancelled.");
            await LoadAsync();
        }
        catch (ApiException exception)
        {
            Error = ApiErrorText.Text(exception);
        }
    }

    // ---- the late-fine rule

    /// <summary>Show the saved numbers without a trailing ".00".</summary>
    private static string Trim(decimal value) =>
        value.ToString("0.##", CultureInfo.InvariantCulture);

    partial void OnLateChanged(LateFines? value)
    {
        // These computed properties all read Late, so each is re-announced whenever Late changes,
        // including when it becomes null.
        OnPropertyChanged(nameof(LateModes));
        OnPropertyChanged(nameof(LateModeText));
        OnPropertyChanged(nameof(LateOn));
        OnPropertyChanged(nameof(LateDue));
        OnPropertyChanged(nameof(LateTodayText));
        if (value is null)
        {
            return;
        }
        // Assigning LateMode also runs OnLateModeChanged, which refreshes the amount label.
        LateMode = value.Rule.Mode;
        LateAmount = Trim(value.Rule.Amount);
        // A rule with no cap shows an empty cap field.
        LateCap = value.Rule.Cap is { } cap ? Trim(cap) : "";
        LateGrace = value.Rule.Grace.ToString(CultureInfo.InvariantCulture);
    }

    partial void OnLateModeChanged(string value) => OnPropertyChanged(nameof(LateAmountLabel));

    /// <summary>
    /// Falls back to the raw mode key when the server's Modes table has no label for it.
    /// </summary>
    public string? LateModeText =>
        Late is null
            ? ""
            : L.Instance.Get(Late.Modes.TryGetValue(Late.Rule.Mode, out var label) ? label : Late.Rule.Mode);

    /// <summary>Whether the rule is anything but switched off.</summary>
    public bool LateOn => Late is not null && Late.Rule.Mode != "none";

    /// <summary>Whether Apply would add anything today.</summary>
    public bool LateDue => Late is not null && Late.Today.New + Late.Today.Grown > 0;

    public string LateTodayText =>
        Late is null
            ? ""
            : L.T(
                "Today: :n student(s) would be fined Rs :amount.",
                ("n", Late.Today.Students),
                ("amount", Pkr.Format(Late.Today.Amount).Replace("Rs ", "")));

    /// <summary>The per-day rule asks for rupees per day; the label says so.</summary>
    public string LateAmountLabel =>
        L.Instance.Get(LateMode == "per_day" ? "Rs per day" : "Fine (Rs)");

    [RelayCommand]
    private async Task SaveRuleAsync()
    {
        Error = Status = null;
        // An amount or grace value that does not parse is sent as 0. Grace is parsed with the
        // current culture, while the amount and cap use the invariant culture.
        _ = decimal.TryParse(LateAmount, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount);
        decimal? cap = decimal.TryParse(LateCap, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
        _ = int.TryParse(LateGrace, out var grace);
        try
        {
            // The cap is sent only for the per-day mode, and an empty or unparsable cap is sent as
            // null.
            await _api.SaveLateRuleAsync(LateMode, amount, LateMode == "per_day" ? cap : null, grace);
            Status = L.Instance.Get("Late fine rule saved.");
            // The rule is fetched again so the fields and today's preview show what the server
            // stored.
            Late = await _api.LateFinesAsync();
        }
        catch (ApiException exception)
        {
            Error = ApiErrorText.Text(exception);
        }
    }

    [RelayCommand]
    private async Task ApplyLateAsync()
    {
        Error = Status = null;
        try
        {
            var plan = await _api.ApplyLateFinesAsync();
            // As with the preview, a plan with no new or grown fines counts as nothing to fine.
            Status = plan.New + plan.Grown > 0
                ? L.T(
                    "Late fines applied: :n student(s), Rs :amount.",
                    ("n", plan.Students),
                    ("amount", Pkr.Format(plan.Amount).Replace("Rs ", "")))
                : L.Instance.Get("Nothing to fine today.");
            // Reloading refreshes both the batch list, which now holds the new fines, and the
            // rule's preview for today.
            await LoadAsync();
        }
        catch (ApiException exception)
        {
            Error = ApiErrorText.Text(exception);
        }
    }
}
