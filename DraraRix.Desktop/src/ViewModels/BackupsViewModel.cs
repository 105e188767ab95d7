/*
 * Drives the backups page. LoadAsync fetches a BackupsPage into Data, and OnDataChanged rebuilds
 * the Backups list and raises notifications for every summary property that reads Data or Backups.
 * Those properties include Actions, so Back up now appears or disappears with PgFound.
 * BackUpNowAsync replaces Data with the page the API returns and puts the API's message into
 * Status. CheckBackupAsync sets Check, whose change handler rebuilds CheckRows and refreshes the
 * check texts. Failures from either action are written to Error through BackupWords.Message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>Backups: the proof that a school's data can always be restored. One opening shows how
/// your backups are going, every copy that is kept, and a Back up now button; checking a copy from
/// here restores it into a temporary database and shows its figures beside the live ones, so an
/// owner sees a backup that works.</summary>
public sealed partial class BackupsViewModel : ObservableObject, IPage
{
    readonly DraraRixApi _api;

    public BackupsViewModel(DraraRixApi api)
    {
        _api = api;
        Backups = new ObservableCollection<BackupItem>();
        CheckRows = new ObservableCollection<BackupCheckRow>();
    }

    public string Key => "backups";
    public string Title => BackupWords.Get("Backups");
    public string Subtitle => BackupWords.Get("A copy of the whole school database every night and whenever you ask; each one is checked before it is kept.");

    /// <summary>Back up now is offered only when the database tools are found; otherwise there are
    /// no actions.</summary>
    public IReadOnlyList<PageAction> Actions
        => Data?.PgFound == true
            ? new[] { new PageAction(BackupWords.Get("Back up now"), "database", BackUpNowCommand, Primary: true) }
            : Array.Empty<PageAction>();

    public ObservableCollection<BackupItem> Backups { get; }
    public ObservableCollection<BackupCheckRow> CheckRows { get; }

    /// <summary>
    /// Assigning Data runs OnDataChanged, and nearly every display property on the page is computed
    /// from it.
    /// </summary>
    [ObservableProperty] BackupsPage? _data;
    [ObservableProperty] string? _error;
    /// <summary>One short line after a backup is made.</summary>
    [ObservableProperty] string? _status;
    /// <summary>
    /// Keeps a second Back up now from starting while one is running. It is cleared in a finally
    /// block, so it resets on failure too.
    /// </summary>
    [ObservableProperty] bool _busy;

    /// <summary>
    /// Check and CheckedName are set together after a successful check. When a check fails, both
    /// keep the previous result.
    /// </summary>
    [ObservableProperty] RestoreChecked? _check;
    [ObservableProperty] string? _checkedName;

    /// <summary>When the backup was made, shown in plain reading, or the text as given if its time
    /// cannot be read.</summary>
    public static string When(string? iso) => iso is not null
        && DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var at)
        ? at.ToOffset(TimeSpan.FromHours(5)).ToString("dd/MM/yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture)
        : iso ?? "";

    /// <summary>
    /// Goes through When, so a time given without an offset is read as UTC and shifted five hours,
    /// e.g. 10:00 shows as 10:00 AM shifted to 03:00 PM. With no success time it reads "Never".
    /// </summary>
    public string LastSuccess => Data?.LastSuccessAt is { } at ? When(at) : L.Instance.Get("Never");
    public string LastFailure => Data?.LastFailureAt is { } at ? When(at) : BackupWords.Get("None");
    public bool HasFailure => Data?.LastFailureAt is not null;

    public string NightlyAt => Data?.NightlyAt ?? "";
    /// <summary>
    /// Shows 0 before anything is loaded.
    /// </summary>
    public string KeepText => BackupWords.T(":n daily backups", ("n", Data?.KeepDaily ?? 0));
    /// <summary>
    /// Counts the Backups collection, which OnDataChanged rebuilds before it notifies this
    /// property.
    /// </summary>
    public string CountText => BackupWords.T(":n on this computer", ("n", Backups.Count));

    /// <summary>
    /// Empty before the first load. When the tools are found, the PgBin path is appended if the
    /// page gives one.
    /// </summary>
    public string PgText => Data is null ? "" : Data.PgFound
        ? BackupWords.Get("Found") + (Data.PgBin is { } b ? " · " + b : "")
        : BackupWords.Get("Not found — backups cannot run");
    public bool PgFound => Data?.PgFound ?? false;

    public string EncryptedText => BackupWords.Get((Data?.Encrypted ?? false)
        ? "Encrypted with the backup key"
        : "Not encrypted — keep this folder safe");
    public bool Encrypted => Data?.Encrypted ?? false;

    public string? LastErrorText => Data?.LastError;
    /// <summary>
    /// False until Data has loaded, so the empty-state message does not show while loading.
    /// </summary>
    public bool NoBackups => Data is not null && Backups.Count == 0;
    public string EmptyText => BackupWords.T(
        "No backups yet. The first one is made tonight at :time, or press Back up now.",
        ("time", NightlyAt));

    public string CheckLine => Check is null ? ""
        : BackupWords.T("Restored into a temporary database (:db), compared with the live figures and removed.",
            ("db", Check.Database));
    /// <summary>
    /// Chooses one of two fixed sentences from SameAsLive, and is empty when no check has been
    /// made.
    /// </summary>
    public string CheckVerdict => Check is null ? ""
        : BackupWords.Get(Check.SameAsLive
            ? "Same as now: nothing has changed since this backup."
            : "Differences are the work done after this backup.");
    public bool CheckSame => Check?.SameAsLive ?? false;

    /// <summary>
    /// Clears any old error first. On an ApiException, Data keeps its previous value.
    /// </summary>
    public async Task LoadAsync()
    {
        Error = null;
        try { Data = await _api.BackupsAsync(); }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    [RelayCommand]
    public async Task BackUpNowAsync()
    {
        // A repeated press while Busy does nothing.
        if (Busy) return;
        Error = null; Status = null; Busy = true;
        try
        {
            var made = await _api.BackUpNowAsync();
            Data = made.Page;
            // Builds the status line from the returned message together with its template and
            // arguments.
            Status = BackupWords.Message(made.Message, made.Template, made.Args);
        }
        catch (ApiException ex) { Error = BackupWords.Message(ex.Message, ex.Template, ex.Args); }
        finally { Busy = false; }
    }

    [RelayCommand]
    public async Task CheckBackupAsync(BackupItem item)
    {
        Error = null; Status = null;
        // The flag is set on the item itself, so only that row shows it is being checked. There is
        // no Busy guard here, so checks of different items can overlap.
        item.Checking = true;
        try
        {
            // The check is requested by file, while the result is labelled with the backup's name.
            Check = await _api.CheckBackupAsync(item.B.File);
            CheckedName = item.B.Name;
        }
        catch (ApiException ex) { Error = BackupWords.Message(ex.Message, ex.Template, ex.Args); }
        finally { item.Checking = false; }
    }

    /// <summary>
    /// Sorts with ordinal comparison on the Created text in descending order. For timestamps of
    /// equal width, such as ISO strings, this puts the newest backup first.
    /// </summary>
    partial void OnDataChanged(BackupsPage? value)
    {
        Backups.Clear();
        if (value is not null)
            foreach (var b in value.Backups.OrderByDescending(b => b.Created, StringComparer.Ordinal))
                Backups.Add(new BackupItem(b));
        // Any new property that reads Data or Backups must be added to this list, or the view will
        // keep showing its old value.
        foreach (var p in new[] { nameof(LastSuccess), nameof(LastFailure), nameof(HasFailure),
            nameof(NightlyAt), nameof(KeepText), nameof(CountText), nameof(PgText), nameof(PgFound),
            nameof(EncryptedText), nameof(Encrypted), nameof(LastErrorText), nameof(NoBackups), nameof(EmptyText), nameof(Actions) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Rebuilds the comparison rows, one per checked item with its restored and live figures, and
    /// then refreshes the three texts derived from Check.
    /// </summary>
    partial void OnCheckChanged(RestoreChecked? value)
    {
        CheckRows.Clear();
        if (value is not null)
            foreach (var c in value.Checks) CheckRows.Add(new BackupCheckRow(c.Item, c.Restored, c.Live));
        OnPropertyChanged(nameof(CheckLine));
        OnPropertyChanged(nameof(CheckVerdict));
        OnPropertyChanged(nameof(CheckSame));
    }
}
