/*
 * Runs in one of two modes chosen by CheckId: with no id it loads the timetable overview, lists
 * its versions and lets the user start a draft and open it in the editor; with an id it loads that
 * draft's check, lists its clashes and the affected teachers and sections, and can publish or
 * discard the draft. Checking a version resolves a TimetableViewModel from the service provider,
 * sets its CheckId and shows it through the shell. Publishing or discarding clears CheckId and
 * reloads, which turns the page back into the version list with a status line. Change hooks
 * rebuild the collections and then call Refresh so every computed property is raised again.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Desktop.Support;
using DraraRix.Client.Http;
using DraraRix.Client;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class TimetableViewModel(DraraRixApi api, IServiceProvider services)
    : ObservableObject, IPage
{
    private readonly DraraRixApi api = api;
    private readonly IServiceProvider services = services;

    /// <summary>
    /// checkId == null → list of версии; otherwise → проверка и публикация for that draft.
    /// Navigation sees the single page key; the split is internal, like the editor.
    /// </summary>
    [ObservableProperty]
    private string? _checkId;

    [ObservableProperty]
    private TimetableOverview? _overview;

    [ObservableProperty]
    private TimetableCheck? _check;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string? _status;

    [ObservableProperty]
    private bool _busy;

    [ObservableProperty]
    private DateTime _effectiveFrom = TimetableText.NextWeekMonday();

    [ObservableProperty]
    private string? _notes = "";

    [ObservableProperty]
    private DateTime _publishFrom = TimetableText.NextWeekMonday();

    [ObservableProperty]
    private bool _confirmingDiscard;

    public ObservableCollection<TimetableVersionItem> Versions { get; } = [];
    public ObservableCollection<TimetableClashItem> Clashes { get; } = [];

    public string Key => "timetable";

    /// <summary>
    /// With a loaded check the title carries its version number; in check mode before the check
    /// arrives it falls back to the plain localized heading.
    /// </summary>
    public string Title => Check is { } check
        ? L.T("Check & publish · v:v", ("v", check.Timetable.Version))
        : (IsCheck
            ? L.Instance.Get("Check & publish")
            : "Timetable");

    public string Subtitle => IsCheck
        ? "Clashes must be resolved; review who is affected before the timetable changes for everyone"
        : "Versions — the published one is in force; drafts are edited and checked before publishing";

    public bool IsCheck => CheckId != null;
    public bool CanStartDraft => !IsCheck && Overview is { CanEdit: true, Draft: null };
    public bool NoVersions => !IsCheck && Overview is { Versions: { Count: 0 } };
    public bool HasClashes => Clashes.Count > 0;

    public string ClashCountText => L.T(":n to resolve", ("n", Clashes.Count));

    public string ComparedText => L.T("compared with v:v in force",
        ("v", Check?.Impact.CurrentVersion?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—"));

    public string TeachersText =>
        Check?.Impact.Teachers is { Count: > 0 } teachers
            ? string.Join(", ", teachers)
            : L.Instance.Get("none");

    public string SectionsText =>
        Check?.Impact.Sections is { Count: > 0 } sections
            ? string.Join(", ", sections)
            : L.Instance.Get("none");

    /// <summary>
    /// Publishing needs both the server's permission flag and a timetable still in "draft" status;
    /// PublishEnabled also requires no clashes and no request in flight.
    /// </summary>
    public bool CanPublish => Check is { CanPublish: true, Timetable: { Status: "draft" } };

    public bool PublishEnabled => CanPublish && !HasClashes && !Busy;

    public string PublishText => L.T("Publish v:v", ("v", Check?.Timetable.Version ?? 0));

    public IReadOnlyList<PageAction> Actions => [];

    private void Refresh()
    {
        // The computed properties have no backing fields, so each change to CheckId, Overview or
        // Check must raise them all here; a new computed property left out of this list would not
        // update in the view.
        foreach (var property in new[]
        {
            nameof(Title), nameof(Subtitle), nameof(IsCheck), nameof(CanStartDraft),
            nameof(NoVersions), nameof(HasClashes), nameof(ClashCountText), nameof(ComparedText),
            nameof(TeachersText), nameof(SectionsText), nameof(CanPublish), nameof(PublishEnabled),
            nameof(PublishText), nameof(Actions),
        })
        {
            OnPropertyChanged(property);
        }
    }

    public void Relocalize()
    {
        // Re-running the change hooks rebuilds the items and raises the texts again in the new
        // language.
        OnOverviewChanged(Overview);
        // OnCheckChanged resets PublishFrom to the draft's effective date, so the date the user
        // picked is saved here and restored afterwards.
        var from = PublishFrom;
        OnCheckChanged(Check);
        PublishFrom = from;
    }

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            // The mode decides what is fetched: in check mode the overview is left as it was, and
            // in list mode the check is.
            if (CheckId is { } id)
            {
                Check = await api.CheckTimetableAsync(id);
            }
            else
            {
                Overview = await api.TimetableAsync();
            }
        }
        catch (ApiException caught)
        {
            Error = ApiErrorText.Text(caught);
        }
    }

    private ShellViewModel Shell => services.GetRequiredService<ShellViewModel>();

    /// <summary>Open a draft in the editor.</summary>
    public async Task OpenEditorAsync(string timetableId, string? sectionId = null)
    {
        // Without a given section the overview's first section is used; with no sections at all
        // the editor is not opened.
        sectionId ??= Overview?.Sections.FirstOrDefault()?.Id;
        if (sectionId == null)
        {
            return;
        }
        var editor = services.GetRequiredService<TimetableEditorViewModel>();
        editor.TimetableId = timetableId;
        editor.SectionId = sectionId;
        await Shell.ShowAsync(editor);
    }

    [RelayCommand]
    public async Task StartDraftAsync()
    {
        Error = null;
        Status = null;
        Busy = true;
        try
        {
            // Whitespace-only notes are sent as null and other notes are trimmed; the picked
            // DateTime is cut to its date.
            var created = await api.CreateTimetableDraftAsync(DateOnly.FromDateTime(EffectiveFrom),
                string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim());
            Notes = "";
            // The overview is reloaded before the editor opens, so the version list already holds
            // the new draft.
            await LoadAsync();
            await OpenEditorAsync(created.Id, created.SectionId);
        }
        catch (ApiException caught)
        {
            Error = ApiErrorText.Text(caught);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private Task OpenAsync(TimetableVersionItem item) => OpenEditorAsync(item.V.Id);

    /// <summary>Check a draft before publishing — clashes and who is affected.</summary>
    [RelayCommand]
    public async Task CheckVersionAsync(TimetableVersionItem item)
    {
        // The check runs on a separate page instance, so this list page keeps its own CheckId as
        // null.
        var next = services.GetRequiredService<TimetableViewModel>();
        next.CheckId = item.V.Id;
        await Shell.ShowAsync(next);
    }

    [RelayCommand]
    private Task OpenSubstitutionsAsync() => Shell.OpenAsync("substitutions");

    [RelayCommand]
    public async Task PublishAsync()
    {
        // In list mode, or while PublishEnabled is false (clashes present or Busy), the call does
        // nothing, which also drops repeated clicks during a publish.
        if (CheckId is not { } id || !PublishEnabled)
        {
            return;
        }
        Error = null;
        Status = null;
        Busy = true;
        try
        {
            var result = await api.PublishTimetableAsync(id, DateOnly.FromDateTime(PublishFrom));
            await BackToVersionsAsync(L.Error(result.Message, result.Template, result.Args));
        }
        catch (ApiException caught)
        {
            Error = ApiErrorText.Text(caught);
            // A clash rejection triggers a fresh check; setting Check rebuilds Clashes, so
            // HasClashes turns true and Publish is disabled.
            if (caught.Code == "timetable_clashes")
            {
                // The server's word is the truth — refresh rather than keep a stale picture.
                try
                {
                    Check = await api.CheckTimetableAsync(id);
                }
                catch (ApiException)
                {
                    // The publish error already shown is kept when the re-check also fails.
                }
            }
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void AskDiscard() => ConfirmingDiscard = true;

    [RelayCommand]
    private void KeepDraft() => ConfirmingDiscard = false;

    [RelayCommand]
    public async Task DiscardAsync()
    {
        if (CheckId is not { } id)
        {
            return;
        }
        Error = null;
        Status = null;
        Busy = true;
        try
        {
            var result = await api.DiscardTimetableDraftAsync(id);
            await BackToVersionsAsync(L.Error(result.Message, result.Template, result.Args));
        }
        catch (ApiException caught)
        {
            Error = ApiErrorText.Text(caught);
        }
        finally
        {
            Busy = false;
            // Closing the confirmation in finally hides it whether the discard succeeded or
            // failed.
            ConfirmingDiscard = false;
        }
    }

    private async Task BackToVersionsAsync(string? status)
    {
        // CheckId must be null before LoadAsync, or LoadAsync would fetch the check again instead
        // of the overview.
        CheckId = null;
        Check = null;
        await LoadAsync();
        // The status is set only after the reload, so it shows on the refreshed version list.
        Status = status;
    }

    partial void OnCheckIdChanged(string? value) => Refresh();

    partial void OnOverviewChanged(TimetableOverview? value)
    {
        Versions.Clear();
        if (value is not null)
        {
            foreach (var version in value.Versions)
            {
                // The flag says whether the overview has any section, which OpenEditorAsync needs
                // before it can open an editor.
                Versions.Add(new TimetableVersionItem(version,
                    value.Sections.Count > 0));
            }
        }
        Refresh();
    }

    partial void OnCheckChanged(TimetableCheck? value)
    {
        Clashes.Clear();
        if (value is not null)
        {
            foreach (var clash in value.Clashes)
            {
                Clashes.Add(new TimetableClashItem(clash));
            }
            // The effective date is parsed with the invariant culture so the server's text reads
            // the same under any UI language; text that fails to parse leaves PublishFrom as it
            // was.
            if (DateTime.TryParse(value.Timetable.EffectiveFrom,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var from))
            {
                PublishFrom = from;
            }
        }
        Refresh();
    }

    /// <summary>
    /// Busy is outside the Refresh path, so PublishEnabled, which depends on it, is raised here.
    /// </summary>
    partial void OnBusyChanged(bool value) => OnPropertyChanged(nameof(PublishEnabled));
}
