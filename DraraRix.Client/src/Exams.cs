/*
 * Records that carry the request and response bodies for exams and grade scales, read and written
 * with System.Text.Json. Attributes fix the wire names exam_id, grade_scales, message_t and
 * message_a; all other properties follow whatever naming the serializer options apply.
 */
namespace DraraRix.Client;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>Body to build an exam across sections.</summary>
public sealed record NewExam(
    string Name,
    string Kind,
    DateOnly StartsOn,
    IReadOnlyList<string> SectionIds,
    IReadOnlyDictionary<string, ExamSubjectChoice> Subjects,
    string PassRule = "each_paper",
    string? GradeScaleId = null);

/// <summary>
/// Papers is an integer count returned by the server, and Message comes with a template and an
/// argument map under separate names.
/// </summary>
public sealed record ExamCreated(
    [property: JsonPropertyName("exam_id")] string Id,
    int Papers,
    string Message,
    [property: JsonPropertyName("message_t")] string Template,
    [property: JsonPropertyName("message_a")] IReadOnlyDictionary<string, string> Args);

/// <summary>The combined Add Exam page: session + scales + existing exams in one call.</summary>
public sealed record CombinedExamForm(
    SessionInfo Session,
    [property: JsonPropertyName("grade_scales")] IReadOnlyList<GradeScale> Scales,
    IReadOnlyList<Exam> Exams);

/// <summary>
/// Min is held as a string rather than a number, so the band threshold is sent in whatever text
/// form the caller gives it.
/// </summary>
public sealed record GradeBandInput(string Min, string Grade, string? Remark = null);

public sealed record GradeScaleSaved(
    string Id,
    string Name,
    IReadOnlyList<GradeBand> Bands,
    string Message,
    [property: JsonPropertyName("message_t")] string Template,
    [property: JsonPropertyName("message_a")] IReadOnlyDictionary<string, string> Args);
