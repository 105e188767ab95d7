/*
 * Runs the ID card page. LoadAsync asks the API for the page of the current Section, adopts the
 * section the server returns, rebuilds the section and student lists, and renders a front and back
 * preview from the page's preview data. Every student item notifies the view model on any property
 * change, so ticking students keeps the count, the button text and the select-all box in step.
 * Issuing sends the picked ids with an optional valid-until date, reloads the page, then fetches
 * the issued snapshots and opens a sheet window to print them.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;
using WpfApplication = System.Windows.Application;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Selected is fixed when the item is built, from whether the section's Id matched the loaded
/// page's section.
/// </summary>
public sealed class CardSectionItem(CardSection s, bool selected)
{
    public CardSection S { get; } = s;
    public bool Selected { get; } = selected;
}

public sealed partial class CardStudentItem(CardStudent s) : ObservableObject
{
    public CardStudent S { get; } = s;
    public bool HasPhoto => S.PhotoPath is not null;
    /// <summary>
    /// The roll part is added only when RollNo is non-null, e.g. "A-12 · roll 7" against plain
    /// "A-12".
    /// </summary>
    public string Meta => S.AdmissionNo + (S.RollNo is null ? "" : " · " + L.Instance.Get("roll") + " " + S.RollNo);
    /// <summary>
    /// The last card time is shifted to a fixed five-hour offset before it is formatted as day and
    /// short month.
    /// </summary>
    public string CardText => S.LastCard is { } d ? L.T("Card :date", ("date", d.ToOffset(TimeSpan.FromHours(5)).ToString("dd MMM", L.Instance.Culture))) : L.Instance.Get("No card yet");

    /// <summary>
    /// Students start picked, so a fresh load issues the whole section unless the user unticks
    /// some.
    /// </summary>
    [ObservableProperty] private bool _picked = true;
}

/// <summary>ID cards — pick a section, issue, print.</summary>
public sealed partial class IdCardsViewModel(DraraRixApi api, IServiceProvider services) : ObservableObject, IPage
{
    public string Key => "id-cards";
    public string Title => "ID cards";
    public string Subtitle => "Issue student cards by class — front and back, QR-verified, printed on A4 sheets or a card printer";

    public ObservableCollection<CardSectionItem> Sections { get; } = [];
    public ObservableCollection<CardStudentItem> Students { get; } = [];
    /// <summary>
    /// Falls back to "No section" when no page is loaded or no listed section has the current id.
    /// </summary>
    public string SectionLabel => Page?.Sections.FirstOrDefault(s => s.Id == Section)?.Label ?? L.Instance.Get("No section");
    public string PhotosText => L.T(":n of :total have a photo", ("n", Students.Count(s => s.HasPhoto)), ("total", Students.Count));
    public int PickedCount => Students.Count(s => s.Picked);
    public string IssueText => L.T(PickedCount == 1 ? "Issue & print :n card" : "Issue & print :n cards", ("n", PickedCount));

    public bool AllPicked
    {
        // The count check makes an empty list read as not all picked, since All alone is true for
        // an empty sequence.
        get => Students.Count > 0 && Students.All(s => s.Picked);
        set
        {
            // Each changed item raises its own PropertyChanged and so a Recount; the call below
            // still notifies when no item changed.
            foreach (var s in Students) s.Picked = value;
            OnPropertyChanged();
        }
    }

    public string PreviewName => (Page?.Preview?.GetValueOrDefault("name") ?? "") + " · " + L.Instance.Get("published design");
    /// <summary>
    /// Empty when there are no recent issues, so the line can be hidden.
    /// </summary>
    public string RecentText => Page?.Recent is { Count: > 0 } recent
        ? L.Instance.Get("Recently issued:") + " " + string.Join(" · ", recent.Select(r => L.T(":n cards by :name on :date",
            ("n", r.Cards), ("name", r.By ?? "—"), ("date", r.At.ToOffset(TimeSpan.FromHours(5)).ToString("dd MMM, hh:mm tt", L.Instance.Culture)))))
        : "";

    /// <summary>
    /// The designer action appears only when the page reports CanDesign.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => Page?.CanDesign == true
        ? [new PageAction("Card designer", "paint-brush-broad", DesignerCommand)]
        : [];

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            // Section can be null on first load; the section the server sends back then becomes
            // the current one.
            var page = await api.IdCardsAsync(Section);
            Page = page;
            Section = page.Section;

            Sections.Clear();
            foreach (var s in page.Sections) Sections.Add(new CardSectionItem(s, s.Id == page.Section));

            Students.Clear();
            foreach (var s in page.Students)
            {
                var item = new CardStudentItem(s);
                item.PropertyChanged += (_, _) => Recount();
                Students.Add(item);
            }

            // The live preview — the design with the selected section's sample student, exactly
            // what the printed card will look like.
            if (page.Preview?.GetValueOrDefault("valid_until_iso") is { } iso
                && DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var until))
                ValidUntil = until;

            // The valid-until date above is replaced only when the preview carries a parseable
            // value, otherwise the earlier one stays; here the preview dictionary is turned into a
            // JSON element for the renderer, and both faces are cleared when there is no preview.
            if (page.Preview is { } preview)
            {
                var data = System.Text.Json.JsonSerializer.SerializeToElement(preview);
                Front = CardRenderer.Face(page.Layout, "front", data, page.Branding, page.PreviewVerifyUrl);
                Back = CardRenderer.Face(page.Layout, "back", data, page.Branding, page.PreviewVerifyUrl);
            }
            else
            {
                Front = null;
                Back = null;
            }

            // These properties are computed from Page and Students and raise nothing themselves,
            // so they are notified by hand after each load.
            foreach (var p in new[] { nameof(SectionLabel), nameof(PhotosText), nameof(PreviewName), nameof(RecentText), nameof(Actions) })
                OnPropertyChanged(p);
            Recount();
        }
        catch (ApiException ex)
        {
            // A failed load keeps the earlier lists and preview and only shows the error text.
            Error = ApiErrorText.Text(ex);
        }
    }

    /// <summary>
    /// Refreshes the three values derived from the picked flags; run after each load and on any
    /// student item change.
    /// </summary>
    private void Recount()
    {
        OnPropertyChanged(nameof(PickedCount));
        OnPropertyChanged(nameof(IssueText));
        OnPropertyChanged(nameof(AllPicked));
    }

    [ObservableProperty] private IdCardsPage? _page;
    [ObservableProperty] private string? _section;
    [ObservableProperty] private DateTime? _validUntil;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private FrameworkElement? _front;
    [ObservableProperty] private FrameworkElement? _back;

    [RelayCommand]
    private async Task PickSectionAsync(string id)
    {
        // Set before reloading so the API call asks for the new section.
        Section = id;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task OpenStudentAsync(string id)
    {
        var sp = services.GetRequiredService<StudentViewModel>();
        sp.StudentId = id;
        await services.GetRequiredService<ShellViewModel>().ShowAsync(sp);
    }

    [RelayCommand]
    private async Task IssueAsync()
    {
        Error = Status = null;
        // With nothing picked the method returns before any call and without setting Busy.
        var ids = Students.Where(s => s.Picked).Select(s => s.S.Id).ToList();
        if (ids.Count == 0) return;

        Busy = true;
        try
        {
            // Only the date part of ValidUntil is sent, and null when none is set.
            var issued = await api.IssueCardsAsync(ids, ValidUntil is { } d ? DateOnly.FromDateTime(d) : null);
            // Reloads before printing, so the print window opens over an updated page.
            await LoadAsync();
            await PrintAsync(issued.SnapshotIds);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            // Busy is cleared on success, on API errors and on any other exception.
            Busy = false;
        }
    }

    /// <summary>Opens the sheet preview with the given cards.</summary>
    public async Task<CardSheetWindow> PrintAsync(IReadOnlyList<string> snapshotIds)
    {
        // Each card is rendered from its issued snapshot.
        var issued = await api.CardsAsync(snapshotIds);
        // One face per card returned, kept in returned order.
        var faces = issued
            .Select(c => new CardRenderer.CardFace(c.Layout, c.Data, c.Branding, c.VerifyUrl))
            .ToList();

        // Owned by the main window, shown without blocking, and returned to the caller.
        var sheet = new CardSheetWindow(faces, services.GetRequiredService<DocumentPrinter>()) { Owner = WpfApplication.Current.MainWindow };
        sheet.Show();
        return sheet;
    }

    [RelayCommand]
    private Task DesignerAsync() =>
        services.GetRequiredService<ShellViewModel>().ShowAsync(services.GetRequiredService<CardDesignerViewModel>());
}
