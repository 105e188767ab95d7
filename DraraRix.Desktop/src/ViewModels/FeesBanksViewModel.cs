using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// The Fees &amp; banks settings page: a spreadsheet where the rows are classes and the columns
/// are the active fee heads — blank for "not payable in this class", typed amounts for the ones
/// that are. Committing the grid saves the whole fee structure with one effective date and one
/// due day; dues already raised keep their amounts. The page also edits fee heads and the bank
/// accounts.
/// </summary>
public sealed partial class FeesBanksViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;

    /// <summary>The shell, resolved lazily for the settings tab strip.</summary>
    private readonly Lazy<ShellViewModel> _shell;

    [ObservableProperty]
    private FeeSettingsPage? _data;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string? _status;

    [ObservableProperty]
    private bool _busy;

    [ObservableProperty]
    private bool _showAll;

    [ObservableProperty]
    private string _dueDay = "10";

    [ObservableProperty]
    private DateTime? _effectiveFrom = new DateTime(AttendanceFormat.Now.Year, AttendanceFormat.Now.Month, 1);

    public FeesBanksViewModel(DraraRixApi api, Lazy<ShellViewModel> shell)
    {
        _api = api;
        _shell = shell;
    }

    /// <inheritdoc />
    public string Key { get; } = "fees-settings";

    /// <inheritdoc />
    public string Title => "Fees & banks";

    /// <inheritdoc />
    public string Subtitle
    {
        get
        {
            var s = Data?.Session;
            return (s != null ? L.T("Session :name", ("name", s.Name)) : L.Instance.Get("No current session"))
                + " · " + L.Instance.Get("new amounts apply from the date you choose; dues already raised keep theirs");
        }
    }

    /// <summary>The active fee heads, one column each, with their frequency and whether any class uses them.</summary>
    public ObservableCollection<FeeColumn> Columns { get; } = new();

    /// <summary>The fee heads shown right now — what the grid's columns actually bind to.</summary>
    public ObservableCollection<FeeColumn> Visible { get; } = new();

    /// <summary>One row per class; its cells run parallel to <see cref="Columns"/>.</summary>
    public ObservableCollection<FeeRow> Rows { get; } = new();

    /// <summary>The frequency picker's choices: the wire value paired with its localized text.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Frequencies =>
    [
        new("monthly", L.Instance.Get("Monthly")),
        new("one_time", L.Instance.Get("Once (on admission)")),
        new("annual", L.Instance.Get("Yearly"))
    ];

    /// <summary>The column toggle's caption, counting the heads so it is worth pressing.</summary>
    public string AllButton => ShowAll
        ? L.Instance.Get("Only heads in use")
        : L.T("All fee heads (:n)", ("n", Columns.Count));

    /// <summary><see cref="Data"/> came back with no current session — say so rather than show a grid with nothing in it.</summary>
    public bool NoSession => Data is { Session: null };

    /// <summary>A grid needs classes AND fee heads; with either missing there is nothing to fill in yet — say so rather than show an empty table.</summary>
    public bool NothingYet
        => Data is { Session: not null } d && (d.Classes.Count == 0 || d.Heads.Count == 0);

    public bool HasGrid
        => Data is { Session: not null } d && d.Classes.Count > 0 && d.Heads.Count > 0;

    /// <summary>The grid's minimum width: room for every visible head — so horizontal scroll, not cell squeeze, is the answer on a narrow window.</summary>
    public double GridMinWidth => 340 + Visible.Count * 150;

    /// <inheritdoc />
    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            Data = await _api.FeeSettingsAsync();
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
    }

    /// <summary>Rebuilding the grid from the loaded page: heads as columns, classes as rows, and the bank accounts.</summary>
    partial void OnDataChanged(FeeSettingsPage? value)
    {
        Columns.Clear();
        Rows.Clear();
        Heads.Clear();
        Banks.Clear();
        if (value != null)
        {
            var today = DateOnly.FromDateTime(AttendanceFormat.Now);
            foreach (var h in value.Heads)
            {
                Heads.Add(new FeeHeadRow(h));
                // Inactive heads still go into the head editor list, but they never get a grid
                // column. Their amounts therefore drop out of the next fee save.
                if (!h.IsActive)
                {
                    continue;
                }

                // A head with no plan row in any class counts as unused and is hidden unless
                // ShowAll is on. Its frequency comes from the first plan found for that head.
                var plan = value.Plans.FirstOrDefault(p => p.FeeHeadId == h.Id);
                // With no plan to read the frequency from, the head's code picks a guess:
                // admission, security and deposit codes default to one-time, and everything else
                // defaults to monthly.
                var frequency = plan?.Frequency
                    ?? (h.Code is "ADM" or "ADMISSION" or "SECURITY" or "DEP" ? "one_time" : "monthly");
                Columns.Add(new FeeColumn(h, frequency, plan != null));
            }

            foreach (var c in value.Classes)
            {
                // Cells are built from Columns, not Visible, so each row's All list holds every
                // active head in column order. Arrange filters them afterwards.
                var cells = Columns.Select(col =>
                {
                    var r = value.Plans.FirstOrDefault(x => x.ClassId == c.Id && x.FeeHeadId == col.Head.Id);
                    // A note appears only when a plan starts after today. For example, an amount
                    // effective from 1 Sep seen on 20 Aug shows "from 1 Sep", and once that date
                    // arrives the note goes away.
                    var note = r != null && SessionRow.Day(r.EffectiveFrom) > today
                        ? L.T("from :date", ("date", SessionRow.Day(r.EffectiveFrom).ToString("d MMM", L.Instance.Culture)))
                        : null;
                    // Amounts are written with the invariant culture and "0.##", so 1500.00 shows
                    // as "1500" and 1250.5 shows as "1250.5". A blank cell means the head is not
                    // payable in that class.
                    return new FeeCell(col, r == null ? "" : r.Amount.ToString("0.##", CultureInfo.InvariantCulture), note);
                }).ToList();
                Rows.Add(new FeeRow(c, cells));
            }

            // Every plan row carries the same due day, because a save sends one due day for the
            // whole structure, so the first plan speaks for all of them. The fallback is 10 when
            // no plan exists yet, which matches the field's own default.
            DueDay = (value.Plans.FirstOrDefault()?.DueDay ?? 10).ToString(CultureInfo.InvariantCulture);
            foreach (var b in value.Banks)
            {
                Banks.Add(new BankRow(b));
            }

            // NewHead runs after Heads is refilled, so its sort order starts after the last loaded
            // head.
            NewHead();
        }

        // Arrange runs even when Data is null, so Visible and the width reset together with the
        // cleared columns.
        Arrange();
        // These properties are computed from Data and the collections, so the toolkit does not
        // raise change notices for them. They must be raised here once the rebuild is done.
        foreach (var name in new[] { nameof(Subtitle), nameof(NoSession), nameof(NothingYet), nameof(HasGrid), nameof(NoBanks), nameof(Frequencies) })
        {
            OnPropertyChanged(name);
        }
    }

    partial void OnShowAllChanged(bool value) => Arrange();

    [RelayCommand]
    private Task Tab(string key) => SettingsNav.GoAsync(_shell.Value, key);

    /// <summary>
    /// Rebuilding what the grid shows: the visible head columns, and each row's cells filtered to
    /// the same heads.
    /// </summary>
    private void Arrange()
    {
        Visible.Clear();
        foreach (var column in Columns.Where(c => ShowAll || c.Used))
        {
            Visible.Add(column);
        }

        foreach (var row in Rows)
        {
            // Each row's visible cells use the same filter as the columns above, so cell positions
            // line up with the Visible columns.
            row.Cells = row.All.Where(c => ShowAll || c.Column.Used).ToList();
        }
        // AllButton and GridMinWidth depend on ShowAll and Visible, which the toolkit does not
        // track, so their change notices are raised by hand.
        OnPropertyChanged(nameof(AllButton));
        OnPropertyChanged(nameof(GridMinWidth));
    }

    /// <summary>Toggling the unused heads back (or away) — rebuilds the grid's columns and cells.</summary>
    [RelayCommand]
    private void ToggleAll()
    {
        ShowAll = !ShowAll;
    }

    /// <summary>
    /// Every grid cell as an amount (<c>null</c> = not payable), with the one date and the one
    /// due day.
    /// </summary>
    [RelayCommand]
    private async Task SaveFeesAsync()
    {
        // With no effective date chosen, nothing is saved and no message is shown.
        if (EffectiveFrom is not { } date)
        {
            return;
        }

        // This reads r.All rather than r.Cells, so hidden heads are still sent. Without that,
        // toggling to "Only heads in use" and then saving would send a shorter set of heads for
        // each class.
        var amounts = Rows.ToDictionary(
            r => r.Class.Id,
            r => (IReadOnlyDictionary<string, decimal?>)r.All.ToDictionary(c => c.Column.Head.Id, c => c.Value));
        var frequencies = Columns.ToDictionary(c => c.Head.Id, c => c.Frequency);
        // A due day that is blank or not a number falls back to 10. This line does not check the
        // range, so any whole number typed is sent as it is.
        var dueDay = int.TryParse(DueDay.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) ? d : 10;

        Error = null;
        Status = null;
        Busy = true;
        try
        {
            var saved = await _api.SaveFeeStructureAsync(amounts, DateOnly.FromDateTime(date), dueDay, "monthly", frequencies);
            // The page is re-read before the status is set. LoadAsync clears Error, and the reload
            // rebuilds the grid from what the server stored.
            await LoadAsync();
            Status = L.Error(saved.Message, saved.Template, saved.Args);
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

    // -- fee heads --

    [ObservableProperty]
    private string? _headId;

    [ObservableProperty]
    private string _headCode = "";

    [ObservableProperty]
    private string _headName = "";

    [ObservableProperty]
    private string _headNameUr = "";

    [ObservableProperty]
    private string _headKind = "income";

    [ObservableProperty]
    private bool _headActive = true;

    private int _headOrder = 10;

    /// <summary>Every fee head of the workplace, in the order the page lists them.</summary>
    public ObservableCollection<FeeHeadRow> Heads { get; } = new();

    /// <summary>The head editor's submit — "Save head" on an existing head, "Add head" on a fresh one.</summary>
    public string HeadButton => L.Instance.Get(HeadId == null ? "Add head" : "Save head");

    /// <summary>The two kinds of a fee head: the wire value paired with its localized text.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> HeadKinds =>
    [
        new("income", L.Instance.Get("Income")),
        new("refundable_deposit", L.Instance.Get("Refundable deposit"))
    ];

    partial void OnHeadIdChanged(string? value) => OnPropertyChanged(nameof(HeadButton));

    /// <summary>A fresh empty head after the last sort order, with the page's own defaults.</summary>
    private void NewHead()
    {
        HeadId = null;
        HeadCode = "";
        HeadName = "";
        HeadNameUr = "";
        HeadKind = "income";
        HeadActive = true;
        // Sort orders step by 10. For example, with 4 heads loaded the new head gets 50, which
        // leaves gaps for reordering later.
        _headOrder = Heads.Count * 10 + 10;
    }

    /// <summary>A head's chip was clicked — load it into the editor, so the next save edits that head.</summary>
    [RelayCommand]
    public void EditHead(FeeHeadRow row)
    {
        var h = row.H;
        (HeadId, HeadCode, HeadName, HeadNameUr, HeadKind, HeadActive) = (h.Id, h.Code, h.Name, h.NameUr ?? "", h.Kind, h.IsActive);
        _headOrder = h.SortOrder;
    }

    /// <summary>
    /// Save the head in the editor — with its id when editing an existing head, without it when
    /// adding a new one, so one save command serves the two.
    /// </summary>
    [RelayCommand]
    private async Task SaveHeadAsync()
    {
        // Code and name are both required. Without them the save does nothing and shows no
        // message.
        if (string.IsNullOrWhiteSpace(HeadCode) || string.IsNullOrWhiteSpace(HeadName))
        {
            return;
        }

        Error = null;
        Status = null;
        Busy = true;
        try
        {
            // The code is trimmed and upper-cased before it is sent, so "adm " is stored as "ADM".
            // This is the form the one-time frequency guess in OnDataChanged matches against.
            var saved = await _api.SaveFeeHeadAsync(HeadId, HeadCode.Trim().ToUpperInvariant(), HeadName.Trim(),
                string.IsNullOrWhiteSpace(HeadNameUr) ? null : HeadNameUr.Trim(), HeadKind, _headOrder, HeadActive);
            await LoadAsync();
            Status = L.Error(saved.Message, saved.Template, saved.Args);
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

    // -- banks --

    [ObservableProperty]
    private bool _bankOpen;

    [ObservableProperty]
    private string? _bankId;

    [ObservableProperty]
    private string _bankName = "";

    [ObservableProperty]
    private string _branchName = "";

    [ObservableProperty]
    private string _branchCode = "";

    [ObservableProperty]
    private string _accountTitle = "";

    [ObservableProperty]
    private string _accountNo = "";

    [ObservableProperty]
    private string _iban = "";

    [ObservableProperty]
    private bool _bankDefault;

    /// <summary>The bank accounts of the workplace.</summary>
    public ObservableCollection<BankRow> Banks { get; } = new();

    /// <summary><see cref="Data"/> came back but the workplace has no bank accounts yet.</summary>
    public bool NoBanks => Data is { } && Banks.Count == 0;

    /// <summary>Add mode: an empty draft with the default flag off, and the form opened.</summary>
    [RelayCommand]
    public void AddBank()
    {
        BankId = null;
        BankName = "";
        BranchName = "";
        BranchCode = "";
        AccountTitle = "";
        AccountNo = "";
        Iban = "";
        BankDefault = false;
        BankOpen = true;
    }

    /// <summary>Edit mode: load an existing account into the draft, the same form again.</summary>
    [RelayCommand]
    public void EditBank(BankRow row)
    {
        var b = row.B;
        (BankId, BankName, BranchName, BranchCode, AccountTitle, AccountNo, Iban, BankDefault)
            = (b.Id, b.BankName, b.BranchName ?? "", b.BranchCode ?? "", b.AccountTitle, b.AccountNo, b.Iban ?? "", b.IsDefault);
        BankOpen = true;
    }

    [RelayCommand]
    private void CancelBank() => BankOpen = false;

    /// <summary>
    /// Save the account with the whole record, close the form and re-read the page, so the
    /// default flag shows as the server now holds it.
    /// </summary>
    [RelayCommand]
    private async Task SaveBankAsync()
    {
        if (string.IsNullOrWhiteSpace(BankName) || string.IsNullOrWhiteSpace(AccountTitle) || string.IsNullOrWhiteSpace(AccountNo))
        {
            return;
        }

        Error = null;
        Status = null;
        Busy = true;
        try
        {
            var input = new BankAccountInput(
                BankName.Trim(), AccountTitle.Trim(), AccountNo.Trim(),
                There(BranchName), There(BranchCode), There(Iban), BankDefault);
            var saved = await _api.SaveBankAccountAsync(BankId, input);
            // The form closes only after the server accepts the save. On an ApiException it stays
            // open with the draft still filled in.
            BankOpen = false;
            await LoadAsync();
            Status = L.Error(saved.Message, saved.Template, saved.Args);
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

    /// <summary>
    /// Turns blank optional fields into null and trims the rest. For example, "  " becomes null and
    /// " PK01 " becomes "PK01".
    /// </summary>
    internal static string? There(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
