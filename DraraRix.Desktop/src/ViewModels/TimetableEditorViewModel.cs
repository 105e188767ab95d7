/*
 * Loads one section of a timetable through the API and turns the returned grid into rows of
 * day-by-period slots, editing one slot at a time through a form of group, subject, teacher and
 * room ids. Every save, clear, move or auto-fill sends a request and replaces Grid with the grid
 * the server returns; the Grid change handler then rebuilds Rows and DayHeads and reselects the
 * open slot by its day:period key. The form fields are reloaded from the open slot's cell whose
 * group matches GroupKey. A _switching flag stops LoadAsync's own write of SelectedSectionId from
 * starting a second load.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>Grid editor: cell edits, drag-and-drop and auto-fill.
/// Clash rules are checked server-side; every placement change
/// returns the full grid, clashes included.</summary>
public sealed partial class TimetableEditorViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi api;
    private readonly IServiceProvider services;

    [ObservableProperty]
    private TimetableEditorPage? _page;

    [ObservableProperty]
    private TimetableGrid? _grid;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _busy;

    [ObservableProperty]
    private string? _selectedSectionId;

    [ObservableProperty]
    private TimetableSlot? _editing;

    [ObservableProperty]
    private string _groupKey;

    [ObservableProperty]
    private string _subjectId;

    [ObservableProperty]
    private string _teacherId;

    [ObservableProperty]
    private string _roomId;

    [ObservableProperty]
    private AutoFillResult? _result;

    /// <summary>
    /// True only while LoadAsync writes SelectedSectionId, so OnSelectedSectionIdChanged ignores
    /// that write instead of reloading the same section.
    /// </summary>
    private bool _switching;

    public string Key => "timetable";

    /// <summary>Set by navigation; empty opens the default.</summary>
    public string? TimetableId { get; set; }

    /// <summary>Empty = the default section; switched via
    /// <see cref="SelectedSectionId"/>.</summary>
    public string? SectionId { get; set; }

    public ObservableCollection<TimetableRow> Rows { get; } = [];
    public ObservableCollection<string> DayHeads { get; } = [];

    public ObservableCollection<TimetableNeed> Needs { get; } = [];
    public ObservableCollection<TimetableNote> ResultLines { get; } = [];
    public ObservableCollection<string> EditingClashes { get; } = [];

    public TimetableEditorViewModel(DraraRixApi api, IServiceProvider services)
    {
        this.api = api;
        this.services = services;
        // Empty ids ask the server for the default timetable and section; the form fields start as
        // "" because later code calls Length and compares them without null checks.
        TimetableId = "";
        SectionId = "";
        _groupKey = "";
        _subjectId = "";
        _teacherId = "";
        _roomId = "";
    }

    public string Title => Page is { } p
        ? L.T("Timetable v:v", ("v", p.Timetable.Version))
        : "Timetable";

    public string Subtitle => Page is { } p
        ? $"{p.Section.Label} · {(p.Editable
            ? L.Instance.Get("draft, not visible until published")
            : L.T("read-only (:status)", ("status", L.Instance.Get(p.Timetable.Status))))}" +
          $" · {L.T("from :date", ("date", TimetableText.Day(p.Timetable.EffectiveFrom)))}"
        : "";

    /// <summary>
    /// The publish action is offered only while the timetable status is "draft"; any other status
    /// gives no actions.
    /// </summary>
    public IReadOnlyList<PageAction> Actions =>
        Page?.Timetable.Status == "draft"
            ? [new PageAction("Check & publish", "check-circle", CheckCommand, Primary: true)]
            : [];

    public bool Editable => Page?.Editable ?? false;
    public IReadOnlyList<SectionLabel> Sections => Page?.Sections ?? [];

    /// <summary>
    /// Never below 1: with no grid or a grid with zero days the width is 1.
    /// </summary>
    public int DayCount => Math.Max(1, Grid?.Days.Count ?? 1);

    static Choice Blank(string text) => new("", L.Instance.Get(text));

    /// <summary>
    /// Each choice list leads with a blank entry whose value is "", which Id later turns into null
    /// when the form is saved.
    /// </summary>
    public IReadOnlyList<Choice> SubjectChoices => Page is null
        ? []
        : [Blank("— Free period —"), .. Page.Subjects];
    public IReadOnlyList<Choice> TeacherChoices => Page is null
        ? [] : [Blank("—"), .. Page.Teachers];
    public IReadOnlyList<Choice> RoomChoices => Page is null
        ? [] : [Blank("—"), .. Page.Rooms];
    public IReadOnlyList<Choice> GroupChoices => Page is null
        ? []
        : [Blank("Whole section"), .. Page.Groups.Select(g => new Choice(g, g))];
    public IReadOnlyList<Choice> NeedSubjects => Page is null
        ? [] : [Blank("Subject"), .. Page.Subjects];
    public IReadOnlyList<Choice> NeedTeachers => Page is null
        ? [] : [Blank("Teacher"), .. Page.Teachers];

    /// <summary>Group field only for sub-section cells.</summary>
    public bool ShowGroup =>
        Page?.Groups is { Count: > 0 } || GroupKey.Length > 0;

    public string EditingTitle => Editing is { } s
        ? $"{TimetableText.DayName(s.Day)} · {L.T("Period :n", ("n", s.PeriodNo))}"
        : L.Instance.Get("Select a period");

    /// <summary>
    /// Computed, so it has no change event of its own; OnBusyChanged, AddNeed, RemoveNeed and
    /// OnPageChanged raise it by hand.
    /// </summary>
    public bool CanAutoFill => Editable && !Busy && Needs.Count > 0;

    /// <summary>
    /// Formats the period label with an empty number and trims it, leaving only the localized word,
    /// upper-cased in the current culture.
    /// </summary>
    public string PeriodHead =>
        L.T("Period :n", ("n", "")).Trim().ToUpper(L.Instance.Culture);

    partial void OnPageChanged(TimetableEditorPage? value)
    {
        // All these computed properties read Page, so each one is re-announced when Page changes.
        foreach (var name in new[]
                 {
                     nameof(Title), nameof(Subtitle), nameof(Actions), nameof(Editable),
                     nameof(Sections), nameof(SubjectChoices), nameof(TeacherChoices),
                     nameof(RoomChoices), nameof(GroupChoices), nameof(NeedSubjects),
                     nameof(NeedTeachers), nameof(ShowGroup), nameof(CanAutoFill),
                     nameof(PeriodHead),
                 })
            OnPropertyChanged(name);
    }

    partial void OnGridChanged(TimetableGrid? value) => Build();

    partial void OnBusyChanged(bool value) => OnPropertyChanged(nameof(CanAutoFill));

    async partial void OnSelectedSectionIdChanged(string? value)
    {
        // Ignores the write made inside LoadAsync, a null value, and a reselect of the section
        // already shown.
        if (_switching || value is null || value == SectionId) return;
        SectionId = value;
        // The open slot and the auto-fill result belong to the old section, so both are dropped
        // before loading.
        Editing = null;
        Result = null;
        await LoadAsync();
    }

    partial void OnEditingChanged(TimetableSlot? oldValue, TimetableSlot? newValue)
    {
        // Moves the Selected flag from the old slot to the new one and copies the new slot's clash
        // texts, leaving EditingClashes empty when nothing is open.
        if (oldValue is not null)
            oldValue.Selected = false;
        if (newValue is not null)
            newValue.Selected = true;
        EditingClashes.Clear();
        foreach (var clash in newValue?.Clashes ?? Array.Empty<string>())
            EditingClashes.Add(clash);
        OnPropertyChanged(nameof(EditingTitle));
    }

    partial void OnGroupKeyChanged(string value)
    {
        // Bindings can write null despite the non-nullable type; it is normalized to "", and that
        // second change runs the handler again to reload the form.
        if (value is null)
        {
            GroupKey = "";
            return;
        }
        OnPropertyChanged(nameof(ShowGroup));
        LoadForm();
    }

    partial void OnSubjectIdChanged(string value)
    {
        // Keeps the rule that the form fields are never null; Id maps "" to null when saving.
        if (value is null) SubjectId = "";
    }

    partial void OnTeacherIdChanged(string value)
    {
        if (value is null) TeacherId = "";
    }

    partial void OnRoomIdChanged(string value)
    {
        if (value is null) RoomId = "";
    }

    partial void OnResultChanged(AutoFillResult? value) => ShowResult(value);

    void Build()
    {
        // Taken before Rows is cleared because Editing still points at a slot object of the old
        // grid.
        var key = Editing?.SlotKey;
        Rows.Clear();
        DayHeads.Clear();
        if (Grid is not { } g)
        {
            Editing = null;
            return;
        }
        foreach (var d in g.Days)
            DayHeads.Add(TimetableText.DayName(d).ToUpper(L.Instance.Culture));
        TimetableSlot? restored = null;
        for (var pi = 0; pi < g.Periods.Count; pi++)
        {
            var p = g.Periods[pi];
            var slots = new List<TimetableSlot>();
            for (var di = 0; di < g.Days.Count; di++)
            {
                // Cells and Clashes share this key format, e.g. a day value followed by ":3" for
                // period 3; a key missing from either dictionary gives an empty array.
                var slotKey = $"{g.Days[di]}:{p.No}";
                var slot = new TimetableSlot(
                    g.Days[di], di, p.No, pi,
                    g.Cells.TryGetValue(slotKey, out var slotCells)
                        ? slotCells : Array.Empty<GridCell>(),
                    g.Clashes.TryGetValue(slotKey, out var slotClashes)
                        ? slotClashes : Array.Empty<string>());
                if (slotKey == key)
                    restored = slot;
                slots.Add(slot);
            }
            Rows.Add(new TimetableRow(p, slots));
        }
        OnPropertyChanged(nameof(DayCount)); // width changes per section
        // The open slot is swapped for its rebuilt object and the form reloaded from the new
        // cells; if the slot no longer exists, editing closes.
        if (restored is not null)
        {
            Editing = restored;
            LoadForm();
        }
        else
        {
            Editing = null;
        }
    }

    /// <summary>The slot at grid position, for keyboard moves;
    /// null when there is nothing to pick.</summary>
    public TimetableSlot? SlotAt(int dayIndex, int periodIndex)
    {
        if (Rows.Count == 0) return null;
        // Indexes are clamped rather than rejected: with 5 rows, periodIndex 7 picks row 4 and
        // dayIndex -1 picks the first day.
        var pi = Math.Clamp(periodIndex, 0, Rows.Count - 1);
        var row = Rows[pi].Slots;
        return row.Count == 0 ? null : row[Math.Clamp(dayIndex, 0, row.Count - 1)];
    }

    public void Relocalize()
    {
        // Build reloads the form from the grid, so the current form values are saved first and
        // written back afterwards, keeping unsaved input across a language switch.
        OnPageChanged(Page); // every label choice set
        var (group, subject, teacher, room) =
            (GroupKey, SubjectId, TeacherId, RoomId);
        Build();
        (GroupKey, SubjectId, TeacherId, RoomId) =
            (group, subject, teacher, room);
        // Result notes are built from localized text, so they are rebuilt in the new language.
        ShowResult(Result);
    }

    // ─── mutations (every one re-tiles from the full grid) ───

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            var page = await api.TimetableEditorAsync(TimetableId, SectionId);
            // The ids the server resolved replace empty ones, so later calls send concrete ids.
            TimetableId = page.Timetable.Id;
            SectionId = page.Section.Id;
            Page = page;
            _switching = true;
            SelectedSectionId = page.Section.Id;
            _switching = false;
            // Assigning Grid runs Build through OnGridChanged.
            Grid = page.Grid;
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
    }

    [RelayCommand]
    public void Open(TimetableSlot slot)
    {
        Editing = slot;
        if (GroupKey.Length > 0)
            GroupKey = ""; // the group change reloads the form
        else
            LoadForm(); // already whole-section: load it directly
    }

    void LoadForm()
    {
        if (Editing is not { } slot) return;
        // A cell with a null group counts as whole-section; the first cell whose group equals
        // GroupKey wins, and no match blanks all three fields.
        var cell = slot.Cells.FirstOrDefault(x => (x.GroupKey ?? "") == GroupKey);
        SubjectId = cell?.SubjectId ?? "";
        TeacherId = cell?.TeacherId ?? "";
        RoomId = cell?.RoomId ?? "";
    }

    static string? Id(string v) => string.IsNullOrEmpty(v) ? null : v;

    /// <summary>
    /// Busy is set for the whole request and always reset; on an API error the message goes to
    /// Error and Grid keeps its previous value.
    /// </summary>
    async Task CallAsync(Func<Task<TimetableGrid>> run)
    {
        Busy = true;
        Error = null;
        try
        {
            Grid = await run();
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

    /// <summary>Sets (or clears, empty subject) the open slot's
    /// lesson — the whole thing in one request.</summary>
    [RelayCommand]
    public async Task SaveAsync()
    {
        if (!Editable || Editing is not { } slot) return;
        // The ids are assumed set by a prior LoadAsync; empty form fields are sent as null.
        await CallAsync(() => api.SetTimetableCellAsync(
            TimetableId!, SectionId!, slot.Day, slot.PeriodNo,
            Id(SubjectId), Id(TeacherId), Id(RoomId), Id(GroupKey)));
    }

    /// <summary>Clears the open slot's lesson.</summary>
    [RelayCommand]
    public async Task ClearAsync()
    {
        // Only the subject is emptied; teacher, room and group are still sent with it.
        SubjectId = "";
        await SaveAsync();
    }

    /// <summary>Right-click "Clear" on a slot, without depending on
    /// the slot being the currently shown one.</summary>
    public async Task ClearSlotAsync(TimetableSlot slot)
    {
        if (!Editable) return;
        // Opening the slot first makes it the edited one and resets the group to whole-section, so
        // the clear targets that slot's whole-section lesson.
        Open(slot);
        await ClearAsync();
    }

    /// <summary>Drag a chip onto another slot: the whole lesson
    /// moves (clash-screened server-side).</summary>
    public async Task MoveAsync(TimetableSlot from, TimetableSlot to)
    {
        // Does nothing when dropped on its own slot or when the source slot holds no lesson.
        if (!Editable || from.SlotKey == to.SlotKey || from.IsFree) return;
        await CallAsync(() => api.MoveTimetableCellAsync(
            TimetableId!, SectionId!, from.Day, from.PeriodNo,
            to.Day, to.PeriodNo));
    }

    [RelayCommand]
    public void AddNeed()
    {
        Needs.Add(new TimetableNeed());
        OnPropertyChanged(nameof(CanAutoFill));
    }

    [RelayCommand]
    void RemoveNeed(TimetableNeed need)
    {
        Needs.Remove(need);
        OnPropertyChanged(nameof(CanAutoFill));
    }

    [RelayCommand]
    public async Task AutoFillAsync()
    {
        if (!Editable) return;
        // Rows missing a subject or teacher are left out; PerWeek is trimmed and parsed, so " 3 "
        // gives 3 and any non-number gives 0.
        var needs = Needs
            .Where(n => n.SubjectId.Length > 0 && n.TeacherId.Length > 0)
            .Select(n => new PlacementNeed(
                n.SubjectId, n.TeacherId,
                int.TryParse(n.PerWeek.Trim(), out var p) ? p : 0))
            .ToList();
        Busy = true;
        Error = null;
        try
        {
            var result = await api.AutoFillTimetableAsync(TimetableId!, SectionId!, needs);
            // The auto-fill response is repacked into a grid, which triggers Build; Result is set
            // afterwards, which renders its notes.
            Grid = new TimetableGrid(result.Days, result.Periods, result.Cells, result.Clashes);
            Result = result.Result;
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

    void ShowResult(AutoFillResult? r)
    {
        ResultLines.Clear();
        if (r is null) return;
        // The placed-count note is flagged false; each unplaced subject adds a note flagged true.
        ResultLines.Add(new TimetableNote(
            L.T(":n periods placed.", ("n", r.Placed)), false));
        foreach (var u in r.Unplaced)
            ResultLines.Add(new TimetableNote(
                L.T(":subject: :n not placed — :reason.",
                    ("subject", u.Subject), ("n", u.Missing), ("reason", u.Reason)), true));
    }

    /// <summary>Opens the timetable's Check & publish page
    /// — the lock lives on that page, not in the editor.</summary>
    [RelayCommand]
    public async Task CheckAsync()
    {
        // The check page gets this editor's timetable id before the shell is asked to show it.
        var checking = services.GetRequiredService<TimetableViewModel>();
        checking.CheckId = TimetableId;
        await services.GetRequiredService<ShellViewModel>().ShowAsync(checking);
    }
}
