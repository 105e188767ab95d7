/*
 * Immutable records for exam and marks data, with System.Text.Json attributes renaming two summary
 * properties.
 */
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>
/// Rows binds to the JSON key "papers" and Generated to "clock", kept as an unparsed string.
/// </summary>
public sealed record ExamSummary(Exam Exam, [property: JsonPropertyName("papers")] IReadOnlyList<ExamSummaryRow> Rows,
    [property: JsonPropertyName("clock")] string Generated, string Campus);

public sealed record MarksPaper(
    string Id, string ExamId, string SectionId, string SubjectId, string Component,
    string GroupKey, string TeacherId, decimal MaxMarks, decimal PassMarks, string Status,
    int LockVersion, DateTimeOffset? SubmittedAt, string? ApprovedBy, DateTimeOffset? ApprovedAt,
    string Exam, string ExamStatus, int PublishedVersion, string Subject, string ClassName,
    string SectionName, string Teacher);

public sealed record ExamRosterStudent(string Id, string FullName, string FullNameUr,
    string AdmissionNo, string RollNo);

/// <summary>
/// Obtained is nullable, so a saved mark can have no numeric score.
/// </summary>
public sealed record SavedMark(string Status, decimal? Obtained, string? CorrectionReason, DateTimeOffset? UpdatedAt);
