/*
 * Immutable records holding messaging batches with their counts and costs, sections, notification
 * events and rates.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

public sealed record MessageBatch(string Id, string Event, string Title, string Audience, int Recipients, decimal EstimatedCost, string ByName, DateTimeOffset CreatedAt, int Sent, int Problems, decimal Cost);
public sealed record MessageSection(string Id, string Class, string Name);
/// <summary>
/// System.Text.Json reads and writes Key under the JSON name "id", while the other properties keep
/// their default names.
/// </summary>
public sealed record NotificationEvent([property: JsonPropertyName("id")] string Key, string Label, string Description, string Audience, IReadOnlyList<string> Placeholders);
public sealed record MessageRates(decimal Sms, decimal Whatsapp);
