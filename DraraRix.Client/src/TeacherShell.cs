/*
 * Immutable records hold a teacher's view of a timetable day, each period's attendance counts and
 * each section's attendance totals.
 */
namespace DraraRix.Client;

public sealed record MyClassRegister(string Id, string Label, string Status);

/// <summary>
/// Mode is "daily" unless a caller passes another value.
/// </summary>
public sealed record TeacherDayView(
    TimetableDay Day,
    IReadOnlyDictionary<string, string> Registers,
    IReadOnlyList<MyClassRegister> Classes,
    bool Weekend,
    bool CanCorrect,
    string Mode = "daily");

public sealed record AttendancePeriod(
    string EntryId,
    int PeriodNo,
    string Start,
    string End,
    string Section,
    string SectionId,
    string Subject,
    string Teacher,
    bool Substituted,
    string State,
    int? MinutesOverdue,
    int Present,
    int Late,
    int Absent,
    int Leave);

/// <summary>
/// Present, Absent, Leave and Percentage may be null, while Marked is always a number.
/// </summary>
public sealed record AttendanceSectionSummary(
    string Section,
    int Periods,
    int Submitted,
    int Missing,
    int? Present,
    int? Absent,
    int? Leave,
    int Marked,
    double? Percentage,
    bool Daily);
