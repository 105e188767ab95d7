/*
 * Drives a page that lists exam-board registration candidates, filtered by section chips, and
 * exports a CSV or a photo ZIP for the chosen sections. LoadAsync fetches a page using the current
 * selection, and assigning Page runs OnPageChanged, which rebuilds Sections and Rows, takes
 * _chosen back from the server's reply and raises notifications for the derived counts. Toggling a
 * chip, saving a row and both exports all read or refresh _chosen, so the selection shown and the
 * one sent stay in step after each load. Each API call here catches ApiException and shows it
 * through Error.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class BoardRegistrationViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;
    private readonly IServiceProvider _services;

    [ObservableProperty] private BoardRegistrationPage? _page;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    /// <summary>
    /// Ids of the selected sections; when empty, LoadAsync sends null and the server's reply
    /// (Page.Chosen) fills it back in.
    /// </summary>
    private IReadOnlyList<string> _chosen = Array.Empty<string>();

    public BoardRegistrationViewModel(DraraRixApi api, IServiceProvider services)
    {
        _api = api;
        _services = services;
        Sections = new ObservableCollection<BoardSectionChip>();
        Rows = new ObservableCollection<BoardCandidateRow>();
    }

    public string Key => "board";
    public string Title => "Board registration";
    /// <summary>
    /// Empty until a page has loaded; the counts come from Page.Rows, not from the Rows collection.
    /// </summary>
    public string Subtitle => Page is null ? "" : L.T(":n candidates · :ready ready for the board form", ("n", Page.Rows.Count), ("ready", Ready));

    public IReadOnlyList<PageAction> Actions => new[]
    {
        new PageAction("CSV for the board", "file-csv", CsvCommand, false),
        new PageAction("Photos (ZIP)", "file-zip", PhotosCommand, false),
    };

    public ObservableCollection<BoardSectionChip> Sections { get; }
    public ObservableCollection<BoardCandidateRow> Rows { get; }

    public IReadOnlyList<SvcOption> Religions
    {
        get
        {
            // The blank-key first entry gives the picker an unset choice, which SaveRowAsync turns
            // into null.
            var list = new List<SvcOption> { new("", L.T("Religion…")) };
            list.AddRange(Page?.Religions.Select(r => new SvcOption(r.Key, r.Value)) ?? Enumerable.Empty<SvcOption>());
            return list;
        }
    }

    public int Ready => Page?.Rows.Count(r => r.Ready) ?? 0;
    public int Total => Page?.Rows.Count ?? 0;
    public int NoPhoto => Page?.Rows.Count(r => r.Problems.Contains("photo")) ?? 0;
    /// <summary>
    /// These counts match problem strings exactly, so they depend on the server's wording,
    /// including the typographic apostrophe.
    /// </summary>
    public int NoCnic => Page?.Rows.Count(r => r.Problems.Contains("father’s CNIC")) ?? 0;

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            // An empty selection goes out as null, leaving the server to pick the sections.
            var chosen = _chosen.Count > 0 ? _chosen : null;
            Page = await _api.BoardRegistrationAsync(chosen);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    [RelayCommand]
    private async Task ToggleSectionAsync(BoardSectionChip chip)
    {
        // The selection is rebuilt from every chip's On flag, not from the chip passed in.
        _chosen = Sections.Where(s => s.On).Select(s => s.S.Id).ToList();
        // Empties the list at once while the reload runs; since LoadAsync then sends null, the
        // reply may bring sections back.
        if (_chosen.Count == 0) Rows.Clear();
        await LoadAsync();
    }

    [RelayCommand]
    private async Task SaveRowAsync(BoardCandidateRow r)
    {
        Error = Status = null;
        try
        {
            // An empty religion is sent as null, the third argument is always null and the address
            // is trimmed.
            var saved = await _api.SaveBoardDetailsAsync(
                r.R.Id,
                r.Religion.Length > 0 ? r.Religion : null,
                null,
                r.Address.Trim());
            Status = SvcText.Msg(saved.Message, saved.Template, saved.Args);
            await LoadAsync();   // a filled-in detail can move a candidate across Ready
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    [RelayCommand]
    private async Task OpenStudentAsync(BoardCandidateRow r)
    {
        // The id is set before ShowAsync so the student page opens on this candidate.
        var vm = _services.GetRequiredService<StudentViewModel>();
        vm.StudentId = r.R.Id;
        await _services.GetRequiredService<ShellViewModel>().ShowAsync(vm);
    }

    /// <summary>
    /// Example: chips "Class 10 A" and "Science" on give "class-10-a-science"; with none on it is
    /// empty, giving "board-.csv".
    /// </summary>
    private string FilePart => string.Join("-", Sections.Where(s => s.On).Select(s => s.S.Label.Replace(' ', '-'))).ToLowerInvariant();

    [RelayCommand]
    private async Task CsvAsync()
    {
        Error = Status = null;
        var dialog = new SaveFileDialog { FileName = $"board-{FilePart}.csv", Filter = "CSV|*.csv" };
        // A cancelled dialog returns before the server is contacted.
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The export uses _chosen as is, which after any load matches the server's reply.
            var bytes = await _api.BoardCsvAsync(_chosen);
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Error = ex.Message; }
    }

    [RelayCommand]
    private async Task PhotosAsync()
    {
        Error = Status = null;
        var dialog = new SaveFileDialog { FileName = $"board-photos-{FilePart}.zip", Filter = "ZIP|*.zip" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Same flow as the CSV export, with a ZIP of photos instead.
            var bytes = await _api.BoardPhotosAsync(_chosen);
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Error = ex.Message; }
    }

    partial void OnPageChanged(BoardRegistrationPage? value)
    {
        // With a null page both collections stay empty and _chosen keeps its previous value.
        Sections.Clear();
        Rows.Clear();
        if (value is not null)
        {
            _chosen = value.Chosen;
            foreach (var s in value.Sections) Sections.Add(new BoardSectionChip(s, value.Chosen.Contains(s.Id)));
            foreach (var r in value.Rows) Rows.Add(new BoardCandidateRow(r));
        }
        // These properties are computed from Page, so each page swap must announce them by hand.
        foreach (var n in new[] { nameof(Subtitle), nameof(Religions), nameof(Ready), nameof(Total), nameof(NoPhoto), nameof(NoCnic) })
            OnPropertyChanged(n);
    }
}
