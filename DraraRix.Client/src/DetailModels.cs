/*
 * Positional, immutable records with value equality hold session, class-page, exam and paper data,
 * with all dates kept as plain strings.
 */
using System.Collections.Generic;

namespace DraraRix.Client;

public sealed record SessionInfo(string Id, string Name, string StartsOn, string EndsOn);
/// <summary>
/// Bundles the class rows, one session and the teacher choices into a single value.
/// </summary>
public sealed record ClassesPage(IReadOnlyList<SchoolClassRow> Classes, SessionInfo Session, IReadOnlyList<Choice> Teachers);
public sealed record Exam(
    string Id, string CampusId, string SessionId, string GradeScaleId, string Name, string Kind,
    string StartsOn, string Status, int PublishedVersion, string PassRule, string AttendanceFrom);
/// <summary>
/// MaxMarks is decimal, so fractional mark totals stay exact.
/// </summary>
public sealed record MyPaper(
    string Id,
    string Status,
    decimal MaxMarks,
    string Exam,
    int PublishedVersion,
    string Subject,
    string Section);

public sealed record RemarkExam(
    string Id,
    string Name,
    int PublishedVersion);
