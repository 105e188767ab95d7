/*
 * Declares immutable positional records with value equality that carry report data: teacher load
 * rows and their report, a cashier closing report, and session attendance rows.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

public sealed record TeacherLoadRow(string TeacherId, string Teacher, int Periods, int Sections, int Subjects, int CoveredForOthers, int CoveredByOthers, int Cancelled, int Free);

public sealed record TeacherLoadReport(string From, string To, IReadOnlyList<TeacherLoadRow> Rows, int Slots, TeacherLoadTimetable Timetable, int Max);

public sealed record CashierClosingReport(ReportPeriod Period, string Campus, IReadOnlyList<Drawer> Rows);

/// <summary>
/// Percentage is nullable, so code reading these rows must handle a row with no percentage value.
/// </summary>
public sealed record SessionAttendanceRow(string Id, string FullName, string AdmissionNo, string RollNo, string SectionId, string Section, int Present, int Late, int Absent, int Leave, int Marked, double? Percentage, bool Below, string LastAbsent);
