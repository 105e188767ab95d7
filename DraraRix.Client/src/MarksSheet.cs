using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>
/// One mark row: a status and an optional obtained mark.
/// </summary>
public sealed record MarkEntry(
    [property: JsonPropertyName("status")]   string Status,
    [property: JsonPropertyName("obtained")]  string? Obtained = null);

/// <summary>
/// Mark-entry payload — paper, roster, the already-saved marks and whether
/// the marks may be corrected.
/// </summary>
public sealed record MarksSheet(
    [property: JsonPropertyName("paper")] MarksPaper Paper,
    [property: JsonPropertyName("students")] IReadOnlyList<ExamRosterStudent> Students,
    [property: JsonPropertyName("marks")] IReadOnlyDictionary<string, SavedMark> Marks,
    [property: JsonPropertyName("can_correct")] bool CanCorrect);

/// <summary>
/// Save envelope — lock version, status and save time.
/// </summary>
public sealed record MarksSaved(
    [property: JsonPropertyName("lock_version")] int LockVersion,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("saved_at")] string SavedAt);

/// <summary>
/// Approve/Reject envelope for a paper.
/// </summary>
public sealed record PaperDecided(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("exam_id")] string? ExamId,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("template")] string? Template,
    [property: JsonPropertyName("args")] IReadOnlyDictionary<string, string>? Args);

/// <summary>
/// Results publish envelope.
/// </summary>
public sealed record ResultsPublished(
    [property: JsonPropertyName("published")] string Id,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("template")] string? Template,
    [property: JsonPropertyName("args")] IReadOnlyDictionary<string, string>? Args);
