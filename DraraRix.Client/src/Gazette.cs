/*
 * Immutable positional records with value equality hold result data: a student's identity,
 * per-subject figures, overall statistics, and a row that nests a ResultStudent with its lines and
 * subject totals.
 */
using System.Text.Json.Serialization;

namespace DraraRix.Client;

public sealed record ResultStudent(
    string? Name,
    string? NameUr,
    string? AdmissionNo,
    string? RollNo);

public sealed record GazetteSubject(
    string Subject,
    string? SubjectUr,
    decimal? Max,
    decimal? PassMarks,
    double Sum,
    int N,
    int Passed,
    double? Top,
    double? Average,
    double? PassRate);

public sealed record GazetteStats(
    int Students,
    int Appeared,
    int Passed,
    double? PassRate,
    double? Average,
    double? Highest,
    IReadOnlyDictionary<string, int> Grades);

/// <summary>
/// Percentage and Position are nullable, so a row can be built without them, while Obtained and Max
/// are required.
/// </summary>
public sealed record GazetteRow(
    string SnapshotId,
    string RollNo,
    ResultStudent Student,
    IReadOnlyList<ResultCardLine> Lines,
    IReadOnlyList<SubjectTotal> Subjects,
    decimal Obtained,
    decimal Max,
    double? Percentage,
    string Grade,
    string Result,
    int? Position);
