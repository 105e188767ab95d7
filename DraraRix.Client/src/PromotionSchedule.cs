using System.Text.Json.Serialization;
using System.Net.Http.Json;

namespace DraraRix.Client;

/// <summary>
/// Planned end-of-session promotion: outcome counts and a summary message.
/// </summary>
public sealed record PromotionPlanned(
    [property: JsonPropertyName("totals")] IReadOnlyDictionary<string, int> Counts,
    string Message,
    string? Template = null,
    IReadOnlyDictionary<string, string>? Args = null);

/// <summary>
/// Result of starting a session: promotion outcome counts and the number of fee plans generated.
/// </summary>
public sealed record SessionStarted(
    int Promote,
    int Repeat,
    int Graduate,
    int Leave,
    int FeePlans,
    string Session,
    string Message,
    string? Template = null,
    IReadOnlyDictionary<string, string>? Args = null);
