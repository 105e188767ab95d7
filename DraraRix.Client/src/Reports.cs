/*
 * Immutable records describe a frozen document, charge lines grouped into batches, and id/name
 * choices; FrozenDocument keeps Layout, Data and Branding as raw JsonElement values rather than
 * typed objects.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

public sealed record FrozenDocument(string Id, string Kind, string SubjectType,
    string SubjectId, DateTimeOffset CreatedAt, string Sha256,
    JsonElement Layout, JsonElement Data, JsonElement Branding,
    string? VerifyUrl = null);

/// <summary>
/// The JSON keys "admission" and "cls" bind to AdmissionNo and Class.
/// </summary>
public sealed record ChargeLine(string Id, string StudentId, string Name, [property: JsonPropertyName("admission")] string? AdmissionNo, [property: JsonPropertyName("cls")] string? Class,
    decimal Amount, decimal Paid, string Status, string? CancelledReason);

/// <summary>
/// N, PaidN, CancelledN, Amount and Paid are stored alongside Rows, not computed from it.
/// </summary>
public sealed record ChargeBatch(string Key, string Source, string Description, string? Head, string? DueOn,
    int N, decimal Amount, decimal Paid, int PaidN, int CancelledN,
    IReadOnlyList<ChargeLine> Rows);

public sealed record Choice(string Id, string Name, string? Code = null);
