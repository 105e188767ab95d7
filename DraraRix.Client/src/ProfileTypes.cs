using System.Text.Json;


namespace DraraRix.Client;

/// <summary>One month of an attendance grid: a label plus the day cells
/// that make it up.</summary>
public sealed record AttendanceMonth(string Label, IReadOnlyList<AttendanceDay> Cells);

/// <summary>Attendance summary for a profile over the
/// <see cref="From"/>–<see cref="To"/> window. <see cref="Counts"/> is the
/// status → count dictionary; the rate fields are optional.</summary>
public sealed record ProfileAttendance(
    string From,
    string To,
    IReadOnlyDictionary<string, int> Counts,
    int DaysMarked,
    double? DayRate,
    double? PeriodRate,
    IReadOnlyList<AttendanceMonth> Months,
    IReadOnlyList<string> RecentAbsences);

/// <summary>A published snapshot row. <see cref="Data"/> stays as a
/// JSON element so each surface can re-shape it.</summary>
public sealed record PublishedResult(
    string SnapshotId,
    string Exam,
    int Version,
    JsonElement Data);

/// <summary>Document list row — id, kind, creation time, plus an
/// optional label.</summary>
public sealed record ProfileDocument(
    string Id,
    string Kind,
    DateTimeOffset? CreatedAt,
    string? Label);

/// <summary>One row of the timeline feed.</summary>
public sealed record TimelineEvent(
    DateTimeOffset At,
    string Icon,
    string Tone,
    string Title,
    string? Text);

/// <summary>A historical enrollment row.</summary>
public sealed record EnrollmentHistory(
    string Session,
    string Section,
    string RollNo,
    string Status);
