/*
 * Immutable records that hold one day's attendance. Register states and section summaries are
 * gathered into a day report, and that report is paired with the list of absentees. A separate
 * record carries the chosen attendance mode.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Text.Json;

namespace DraraRix.Client;

public sealed record DailyRegisterState(
    string SectionId,
    string Section,
    string Teacher,
    string State,
    string RegisterId,
    int? MinutesOverdue,
    int Present,
    int Late,
    int Absent,
    int Leave,
    bool Derived = false);

public sealed record AttendanceDayReport(
    string Date,
    string At,
    string Holiday,
    string Schedule,
    IReadOnlyList<AttendancePeriod> Periods,
    IReadOnlyList<AttendanceSectionSummary> Sections,
    IReadOnlyList<DailyRegisterState> Daily,
    IReadOnlyDictionary<string, int> Totals,
    string Mode = "daily");

public sealed record Absentee(
    string Id,
    string FullName,
    string AdmissionNo,
    string Section,
    int PeriodsAbsent);

/// <summary>
/// Under System.Text.Json, TimetableOn is read from and written to the JSON key modules_on rather
/// than a key based on its own name.
/// </summary>
public sealed record AttendanceModePage(string Mode, string Chosen, [property: JsonPropertyName("modules_on")] bool TimetableOn);

public sealed record AttendanceToday(
    AttendanceDayReport Day,
    IReadOnlyList<Absentee> Absentees);
