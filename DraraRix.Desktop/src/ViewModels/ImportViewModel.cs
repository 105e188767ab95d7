/*
 * Drives a student import page in two modes. With no Detail loaded, it lists past imports through
 * a pager with a search box and sends a chosen spreadsheet to the server for a dry run. With a
 * Detail loaded, it shows that import's rows, summary figures and a commit action. A checked file
 * is not shown in place: a container-resolved instance gets the new ImportId and is handed to the
 * shell. Its LoadAsync then takes the detail branch. Setting Detail rebuilds Rows and re-raises
 * every derived property, and Busy gates CanCommit while a call runs.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace DraraRix.Desktop.ViewModels;

/// <summary>Import students — one page, two phases.
///
/// Upload: pick a file, check it, and commit the new students.
/// History: past imports. An opened import shows its rows and their results.</summary>
public sealed partial class ImportViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;
    private readonly IServiceProvider _services;

    public ImportViewModel(DraraRixApi api, IServiceProvider services)
    {
        _api = api;
        _services = services;
        _query = "";
    }

    /// <summary>Set before navigating when an existing import should open
    /// straight away — from History.</summary>
    public string? ImportId { get; set; }

    public string Key => "import";

    public string Title => Detail is { } d
        ? L.T("Import · :file", ("file", d.Import.Filename))
        : "Import students";

    /// <summary>
    /// The shown time prefers _importedAt, which only CommitAsync on this instance sets, then the
    /// server's CreatedAt, then the current time; each is shifted to UTC+5 by SvcText.Local.
    /// </summary>
    public string Subtitle => Detail is { } x
        ? !Done ? L.Instance.Get("Dry run — nothing has been saved yet")
                : L.T("Imported :time", ("time", SvcText.Local(_importedAt ?? x.Import.CreatedAt ?? DateTimeOffset.Now)
                    .ToString("dd MMM yyyy hh:mm tt", L.Instance.Culture)))
        : "From a spreadsheet: preview everything first — nothing is saved until you confirm";

    // ── History ──

    public ObservableCollection<ImportRecentItem> Recent { get; } = [];
    /// <summary>
    /// Built on first access; FetchRecentAsync itself reads Pager.Query, so both sides share one
    /// pager.
    /// </summary>
    public ListPager Pager => _pager ??= new ListPager(FetchRecentAsync);
    /// <summary>
    /// Stays true while search text is present even when it matches nothing, which keeps an empty
    /// search apart from having no imports at all.
    /// </summary>
    public bool HasHistory => Recent.Count > 0 || Query.Trim().Length > 0;

    private async Task FetchRecentAsync(CancellationToken ct)
    {
        try
        {
            var q = Query.Trim();
            // A blank or whitespace-only query is sent as null, so no filter is applied rather
            // than an empty one.
            var p = await _api.ImportsAsync(Pager.Query with { Q = q.Length > 0 ? q : null }, ct);
            // A cancelled fetch leaves Recent and the pager untouched, so a superseded request
            // cannot overwrite a newer one.
            if (ct.IsCancellationRequested) return;
            Pager.Apply(p, p.Items.Count);
            Recent.Clear();
            foreach (var i in p.Items) Recent.Add(new ImportRecentItem(i));
            OnPropertyChanged(nameof(HasHistory));
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    // ── Upload ──

    [ObservableProperty] private string _query;
    private ListPager? _pager;

    [ObservableProperty]
    private string? _filePath;

    public string FileText => FilePath is { } p ? Path.GetFileName(p) : L.Instance.Get("Choose a CSV or Excel (.xlsx) file");

    public bool IsUpload => Detail is null;

    // ── Header ──

    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    [ObservableProperty]
    private bool _busy;
    [ObservableProperty]
    private ImportDetail? _detail;

    [ObservableProperty]
    private bool _onlyErrors;

    /// <summary>The import has been committed. The API sends "completed",
    /// nothing else describes it as done.</summary>
    public bool Done => Detail?.Import.Status == "completed";
    public ImportSummary? S => Detail?.Import.Summary;

    /// <summary>Upload: "New students" — what committing would save. Done:
    /// how many were actually saved.</summary>
    public string FirstLabel => L.Instance.Get(Done ? "Imported" : "New students to import").ToUpperInvariant();
    /// <summary>
    /// Missing summary parts read as zero. Example: New=12 before commit shows 12; after commit,
    /// Result.Imported=11 shows 11.
    /// </summary>
    public int FirstFigure => Done ? S?.Result?.Imported ?? 0 : S?.New ?? 0;

    /// <summary>The mapped column names, translated.</summary>
    public string ColumnsFound
    {
        get
        {
            // Mapping may be an object, whose values are the column names, or an array of names;
            // any other JSON kind yields an empty list. Example: {"a":"Name","b":""} gives just
            // "Name", translated.
            if (S is not { Mapping: var m }) return "";
            var cols = m.ValueKind switch
            {
                JsonValueKind.Object => m.EnumerateObject().Select(p => p.Value.ToString()),
                JsonValueKind.Array => m.EnumerateArray().Select(e => e.ToString()),
                _ => [],
            };
            return string.Join(" · ", cols.Where(c => c.Length > 0).Select(L.Instance.Get));
        }
    }

    public string AllRowsText => L.T("All rows (:n)", ("n", S?.Total ?? 0));
    public string ProblemsText => L.T("Problems (:n)", ("n", S?.Error ?? 0));
    /// <summary>
    /// Math.Abs makes both 1 and -1 pick the singular wording.
    /// </summary>
    public string ImportText => L.T(Math.Abs(S?.New ?? 0) == 1 ? "Import :n new student" : "Import :n new students", ("n", S?.New ?? 0));
    public bool CanCommit => !Done && (S?.New ?? 0) > 0 && !Busy;
    public bool HasProblems => (S?.Error ?? 0) > 0;

    public ObservableCollection<ImportRowItem> Rows { get; } = [];

    private DateTimeOffset? _importedAt;

    /// <summary>
    /// Each row is paired with its result by row number; rows without a result get null. Every
    /// property derived from Detail must be in the list below or the view keeps a stale value.
    /// </summary>
    partial void OnDetailChanged(ImportDetail? value)
    {
        Rows.Clear();
        if (value is not null)
            foreach (var r in value.Rows)
                Rows.Add(new ImportRowItem(r, value.Results.TryGetValue(r.Row, out var x) ? x : null));
        foreach (var p in new[] { nameof(Title), nameof(Subtitle), nameof(IsUpload), nameof(S), nameof(Done),
            nameof(FirstLabel), nameof(FirstFigure), nameof(ColumnsFound), nameof(AllRowsText), nameof(ProblemsText),
        nameof(ImportText), nameof(CanCommit), nameof(HasProblems) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Each keystroke resets the pager, which refetches page one; the task is not awaited.
    /// </summary>
    partial void OnQueryChanged(string value) => Pager.ResetAsync();
    partial void OnFilePathChanged(string? value) => OnPropertyChanged(nameof(FileText));
    partial void OnBusyChanged(bool value) => OnPropertyChanged(nameof(CanCommit));

    // ── Commands ──

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            // Only a non-empty ImportId loads a detail. A failed detail load returns before the
            // history reload, so the page does not fall back to the list.
            if (ImportId is { Length: > 0 } id)
            {
                Detail = await _api.ImportAsync(id, OnlyErrors);
                return;
            }
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); return; }
        await Pager.ReloadAsync();
    }

    [RelayCommand]
    private async Task TemplateAsync()
    {
        Error = null;
        var dlg = new SaveFileDialog { FileName = "drararix-student-import-template.csv", Filter = "CSV|*.csv" };
        if (dlg.ShowDialog() != true) return;
        // Both server errors and disk write errors are shown in Error rather than thrown.
        try { await File.WriteAllBytesAsync(dlg.FileName, await _api.ImportTemplateAsync()); }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Error = e.Message; }
    }

    [RelayCommand]
    private void Choose()
    {
        var dlg = new OpenFileDialog { Filter = "CSV / Excel|*.csv;*.xlsx;*.txt" };
        if (dlg.ShowDialog() == true) FilePath = dlg.FileName;
    }

    [RelayCommand]
    public async Task CheckAsync()
    {
        // With no file chosen, the picker opens first; cancelling it ends the check.
        if (FilePath is null) { Choose(); if (FilePath is null) return; }
        Error = null;
        Busy = true;
        try
        {
            var bytes = await File.ReadAllBytesAsync(FilePath);
            // 5 × 1024 × 1024 = 5,242,880 bytes, the 5120 kilobytes named in the message; oversize
            // files are never uploaded.
            if (bytes.Length > 5 * 1024 * 1024) { Error = L.Instance.Get("The file field must not be greater than 5120 kilobytes."); return; }
            var preview = (await _api.PreviewImportAsync(Path.GetFileName(FilePath), bytes));
            // Cleared so this page returns to its choose-a-file prompt once the preview opens
            // elsewhere.
            FilePath = null;
            await OpenImportAsync(preview.Id);
            return;
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        catch (IOException e) { Error = e.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task OpenImportAsync(string id)
    {
        // The resolved instance receives the id before ShowAsync, so its LoadAsync loads the
        // detail instead of history.
        var vm = _services.GetRequiredService<ImportViewModel>();
        vm.ImportId = id;
        await _services.GetRequiredService<ShellViewModel>().ShowAsync(vm);
    }

    [RelayCommand]
    private async Task FilterAsync(string only)
    {
        // Any argument other than "errors" shows all rows; LoadAsync refetches the detail with
        // that flag.
        OnlyErrors = only == "errors";
        await LoadAsync();
    }

    [RelayCommand]
    private async Task CommitAsync()
    {
        // Commit is only possible on a page opened on an existing import.
        if (ImportId is null) return;
        Error = Status = null;
        Busy = true;
        try
        {
            var r = await _api.CommitImportAsync(ImportId);
            // Recorded before the reload so Subtitle shows when this commit happened rather than
            // when the import was created.
            _importedAt = DateTimeOffset.Now;
            await LoadAsync();                       // the page now shows what it did
            // Set after the reload; the server's message is rendered in the active language from
            // its template and arguments.
            Status = L.Error(r.Message, r.Template, r.Args);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { Busy = false; }
    }
}
