/*
 * Holds one student fee concession read from JSON, with Name bound to the "full_name" field.
 */
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>
/// Percent and Amount are nullable, so a row may carry either, both or neither.
/// </summary>
public sealed record ConcessionRow(string Id, string StudentId, [property: JsonPropertyName("full_name")] string Name,
    string AdmissionNo, string Class, string FeeHeadId, string Head,
    string Kind, string KindLabel, decimal? Percent, decimal? Amount,
    string Reason, string EffectiveFrom, string EffectiveTo,
    string ApprovedBy, string ApprovedByName);
