/*
 * Immutable records shaped for System.Text.Json, most pairing a count, identifier or status with a
 * message, a template and its named arguments; some properties are renamed to different JSON keys.
 */
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>
/// Saved takes its value from the JSON key "papers".
/// </summary>
public sealed record DateSheetSaved(
    [property: JsonPropertyName("papers")] int Saved,
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args);

/// <summary>
/// Given is bound to the JSON key "assigned".
/// </summary>
public sealed record RollNumbersGiven(
    [property: JsonPropertyName("assigned")] int Given,
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args);

/// <summary>
/// Withheld is bound to the JSON key "released".
/// </summary>
public sealed record SlipsWithheld(
    [property: JsonPropertyName("released")] int Withheld,
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args);

/// <summary>
/// Status uses the JSON key "outcome".
/// </summary>
public sealed record CandidateDecided(
    string Id,
    [property: JsonPropertyName("outcome")] string Status,
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args);

public sealed record SlipsPrinted(
    Exam Exam,
    int Withheld,
    IReadOnlyList<FrozenDocument> Documents);

public sealed record StaffAction(
    string Id,
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args);

/// <summary>
/// Auto may be omitted and then defaults to null.
/// </summary>
public sealed record PayLine(
    string Name,
    decimal Amount,
    string? Auto = null);
