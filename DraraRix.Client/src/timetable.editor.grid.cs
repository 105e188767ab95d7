using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>One cell in the editable grid, with display text.</summary>
public sealed record GridCell(
    string Id,
    int    Weekday,
    int    PeriodNo,
    string GroupKey,
    string SubjectId,
    string? TeacherId,
    string? RoomId,
    // display
    string Subject,
    string Code,
    string? Teacher,
    string? Room);

/// <summary>The weekly timetable laid out as a grid.</summary>
public sealed record TimetableGrid(
    IReadOnlyList<int> Days,
    IReadOnlyList<GridPeriod> Periods,                           // rows
    IReadOnlyDictionary<string, IReadOnlyList<GridCell>> Cells,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Clashes);
