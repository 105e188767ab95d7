using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One lesson card inside a slot.</summary>
public sealed class TimetableLine
{
    public TimetableLine(GridCell c) => Cell = c;
    public GridCell Cell { get; }
    public string Subject => Cell.Subject;
    /// <summary>
    /// The group is shown with a " · " separator in front, so it can follow the subject directly.
    /// With no group, nothing is added.
    /// </summary>
    public string Group => string.IsNullOrEmpty(Cell.GroupKey) ? "" : " · " + Cell.GroupKey;
    /// <summary>
    /// A missing teacher is shown as a dash. The room is added only when it has a value.
    /// </summary>
    public string Sub => (Cell.Teacher ?? "—") + (string.IsNullOrEmpty(Cell.Room) ? "" : " · " + Cell.Room);
}

/// <summary>
/// One timetable slot: a day and a period, with its lesson cards and clashes.
/// </summary>
public sealed partial class TimetableSlot(
    int day, int dayIndex, int periodNo, int periodIndex,
    IReadOnlyList<GridCell> cells, IReadOnlyList<string> clashes) : ObservableObject
{
    public int Day { get; } = day;
    public int DayIndex { get; } = dayIndex;
    public int PeriodNo { get; } = periodNo;
    public int PeriodIndex { get; } = periodIndex;
    /// <summary>
    /// The key joins the day and the period number, so "2:3" means day 2, period 3.
    /// </summary>
    public string SlotKey => Day + ":" + PeriodNo;
    public IReadOnlyList<GridCell> Cells { get; } = cells;
    /// <summary>
    /// The cards are built once, when the slot is created, and they follow the order of the cells.
    /// </summary>
    public IReadOnlyList<TimetableLine> Lines { get; } = cells.Select(c => new TimetableLine(c)).ToList();
    public IReadOnlyList<string> Clashes { get; } = clashes;
    /// <summary>
    /// A slot with no cards is free even if it still lists clashes.
    /// </summary>
    public bool IsFree => Cells.Count == 0;
    public bool HasClash => Clashes.Count > 0;

    /// <summary>True when this slot is selected.</summary>
    [ObservableProperty] private bool _selected;

    /// <summary>True while a dragged card is over this slot.</summary>
    [ObservableProperty] private bool _dropTarget;
}

/// <summary>One period's row across the days.</summary>
public sealed class TimetableRow(GridPeriod p, IReadOnlyList<TimetableSlot> slots)
{
    public string Label => p.Label;
    public string Time => p.Start + "–" + p.End;
    public IReadOnlyList<TimetableSlot> Slots { get; } = slots;
}

/// <summary>A note line under the grid: what it says, and whether it is a warning.</summary>
public sealed record TimetableNote(string Text, bool Warn);

/// <summary>One weekly lesson need as the form holds it: subject, teacher and lessons per week.</summary>
public sealed partial class TimetableNeed : ObservableObject
{
    [ObservableProperty]
    private string _subjectId = "";

    [ObservableProperty]
    private string _teacherId = "";

    /// <summary>
    /// This is held as text because the form edits it directly, and the default is 5 lessons a
    /// week.
    /// </summary>
    [ObservableProperty] private string _perWeek = "5";

    partial void OnSubjectIdChanged(string value)
    {
        // A null coming from the view is turned into an empty string, so SubjectId is never null
        // after a change.
        if (value == null) SubjectId = "";
    }

    partial void OnTeacherIdChanged(string value)
    {
        if (value == null) TeacherId = "";
    }
}
