using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// The list of grade scales and the editor behind one of them. A new scale is seeded with the
/// standard school bands.
/// </summary>
public sealed partial class GradeScalesViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;

    private readonly IServiceProvider _services;

    [ObservableProperty]
    private bool _editing;

    /// <summary>
    /// Changing the id also changes whether the editor reads as new or edit, and whether the name
    /// is locked, so both are refreshed with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormTitle))]
    [NotifyPropertyChangedFor(nameof(NameLocked))]
    private string? _editId;

    [ObservableProperty]
    private string _editName = string.Empty;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string? _flash;

    [ObservableProperty]
    private bool _busy;

    /// <summary>The scale's name when the editor opened. Empty while a new one is being written.</summary>
    private string _originalName = string.Empty;

    public GradeScalesViewModel(DraraRixApi api, IServiceProvider services)
    {
        _api = api;
        _services = services;
    }

    /// <summary>Sits under Exams in the navigation.</summary>
    public string Key => "exams";

    public string Title => "Grade scales";

    public string Subtitle => "The bands that turn a percentage into a grade. Each exam uses one; published result cards keep the bands they were published with.";

    public IReadOnlyList<PageAction> Actions =>
    [
        new PageAction("Exams", "arrow-left", BackCommand),
        new PageAction("New grade scale", "plus", NewCommand, Primary: true),
    ];

    /// <summary>Every grade scale.</summary>
    public ObservableCollection<GradeScaleRow> Scales { get; } = [];

    /// <summary>The editor's bands, best first, so the form is what ends up on the server.</summary>
    public ObservableCollection<GradeScaleBandRow> Bands { get; } = [];

    /// <summary>What the editor is editing. Also used for "New grade scale".</summary>
    public string FormTitle => EditId is null ? L.Instance.Get("New grade scale") : L.T("Edit :name", ("name", L.Instance.Get(EditName)));

    /// <summary>
    /// The Default scale keeps its name once it exists; every other scale may be renamed.
    /// </summary>
    public bool NameLocked => EditId is not null && _originalName == "Default";

    /// <summary>Every grade scale goes to a row of the table.</summary>
    public async Task LoadAsync()
    {
        Error = null;

        try
        {
            var list = await _api.GradeScalesAsync();
            Scales.Clear();

            foreach (var scale in list)
            {
                Scales.Add(new GradeScaleRow(scale));
            }
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
    }

    [RelayCommand]
    private Task BackAsync() => _services.GetRequiredService<ShellViewModel>().BackCommand.ExecuteAsync(null);

    /// <summary>Fills the editor from one scale. New ones start from the standard bands.</summary>
    private void Fill(string? id, string name, IEnumerable<(string Grade, string Min, string Remark)> bands)
    {
        // Set before EditId, because setting EditId raises NameLocked, and NameLocked reads this
        // field.
        _originalName = name;
        EditName = name;
        EditId = id;
        Bands.Clear();

        foreach (var band in bands)
        {
            Bands.Add(new GradeScaleBandRow { Grade = band.Grade, Min = band.Min, Remark = band.Remark });
        }

        Editing = true;
        Error = null;
        // Raised again so the title and the lock follow the new name and original name even when
        // the id is the same as before, for example two new scales in a row, where null to null
        // raises nothing.
        OnPropertyChanged(nameof(FormTitle));
        OnPropertyChanged(nameof(NameLocked));
        // Different scales can have different band counts, so the add and remove flags are read
        // again.
        BandsChanged();
    }

    private void BandsChanged()
    {
        OnPropertyChanged(nameof(CanRemoveBand));
        OnPropertyChanged(nameof(CanAddBand));
    }

    /// <summary>A fresh scale seeded with the standard bands, so the most common step needs one save.</summary>
    [RelayCommand]
    private void New() => Fill(null, string.Empty,
    [
        ("A+", "80", "Outstanding"),
        ("A", "70", "Excellent"),
        ("B", "60", "Very good"),
        ("C", "50", "Good"),
        ("D", "40", "Fair"),
        ("E", "33", "Pass"),
        ("F", "0", "Fail"),
    ]);

    /// <summary>Fills the editor from one scale, so the form is what ends up on the server.</summary>
    [RelayCommand]
    public void Edit(GradeScaleRow row) => Fill(
        row.Scale.Id,
        row.Scale.Name,
        row.Scale.Bands.Select(b => (b.Grade, b.Min.ToString("0.##", CultureInfo.InvariantCulture), b.Remark ?? string.Empty)));

    [RelayCommand]
    private void Cancel()
    {
        Editing = false;
        Error = null;
    }

    /// <summary>A scale keeps at least two bands.</summary>
    public bool CanRemoveBand => Bands.Count > 2;

    /// <summary>The upper bound on bands, so the editor can never be taken past what the server accepts.</summary>
    public bool CanAddBand => Bands.Count < 12;

    /// <summary>A fresh band, for a step the seed set does not mark.</summary>
    [RelayCommand]
    private void AddBand()
    {
        // This is checked here as well as in the view, so a stale button or a key binding can't
        // add past the cap.
        if (!CanAddBand)
        {
            return;
        }

        Bands.Add(new GradeScaleBandRow());
        BandsChanged();
    }

    /// <summary>Takes a band out, as long as the scale keeps its minimum.</summary>
    [RelayCommand]
    private void RemoveBand(GradeScaleBandRow band)
    {
        // At the floor of two bands the call does nothing, even when the row passed in belongs to
        // this scale.
        if (!CanRemoveBand)
        {
            return;
        }

        Bands.Remove(band);
        BandsChanged();
    }

    /// <summary>
    /// Saves the editor, then reloads the list.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // Stops a second click from sending a second save while the first is still on the network.
        if (Busy)
        {
            return;
        }

        Error = null;
        Busy = true;

        try
        {
            // Minimums go to the server as trimmed text, not parsed numbers. A blank remark is
            // sent as null, not as an empty string.
            var bands = Bands
                .Select(b => new GradeBandInput(b.Min.Trim(), b.Grade.Trim(), string.IsNullOrEmpty(b.Remark.Trim()) ? null : b.Remark.Trim()))
                .ToList();

            var saved = await _api.SaveGradeScaleAsync(EditId, EditName.Trim(), bands);

            // The message comes back from the server and is localized here. The editor closes only
            // after a save succeeds, so when it fails, the form and its bands stay as they were
            // and can be sent again.
            Flash = L.Error(saved.Message, saved.Template, saved.Args);
            Editing = false;
            // The reload puts the saved scale into the table. If the reload fails, the error shows
            // while the editor stays closed.
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            // Cleared even when the save fails, so the form can always be saved again.
            Busy = false;
        }
    }
}
