/*
 * Immutable records for a session attendance report page: per-section counts, session details,
 * overall totals and selectable sections. System.Text.Json attributes give the page's properties
 * their serialized names.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace DraraRix.Client;

public sealed record SessionAttendanceSection(
    string Section, string SectionId, int Students,
    int Marked, double? Percentage, int Below);

public sealed record AttendanceSessionInfo(
    string Id, string Name, string StartsOn, string EndsOn);

public sealed record SessionAttendanceReport(
    string From, string To, int Days, int Threshold,
    IReadOnlyList<SessionAttendanceRow> Rows,
    IReadOnlyList<SessionAttendanceSection> Sections,
    double? Overall, int Below, int UnmarkedStudents,
    AttendanceSessionInfo Session);

public sealed record AttendanceSectionOption(string Id, string Label);

/// <summary>
/// OnlyBelow is serialized as "threshold" and AllSections as "sections". These names sit on the
/// page object, so they do not clash with the report's own Threshold and Sections.
/// </summary>
public sealed record SessionAttendancePage(
    SessionAttendanceReport Report, [property: JsonPropertyName("threshold")] bool OnlyBelow,
    [property: JsonPropertyName("sections")] IReadOnlyList<AttendanceSectionOption> AllSections);
