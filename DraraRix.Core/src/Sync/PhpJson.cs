using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraraRix.Core.Sync;

/// <summary>
/// JSON as the cloud's PHP side writes and reads it: loose readers that take a field whatever its
/// JSON type (a number where a string was meant, a missing key), ISO-8601 UTC times, and database
/// rows turned into plain JSON objects.
/// </summary>
public static class PhpJson
{
    /// <summary>Wire options: snake_case names, nulls kept, no HTML escaping.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>A node's text: a string as it is, a number or bool as written, an object or array as JSON; null stays null.</summary>
    public static string? Text(JsonNode? node) => node switch
    {
        null => null,
        JsonValue v when v.TryGetValue(out string? s) => s,
        JsonValue v when v.TryGetValue(out JsonElement e) && e.ValueKind == JsonValueKind.String => e.GetString(),
        JsonValue v when v.GetValueKind() == JsonValueKind.Null => null,
        _ => node.ToJsonString(Options),
    };

    /// <summary>A field of an object as text; null when the node is no object or the key is missing.</summary>
    public static string? Str(JsonNode? node, string key) => node is JsonObject o ? Text(o[key]) : null;

    public static Guid? Uuid(JsonNode? node, string key) => Guid.TryParse(Str(node, key), out var g) ? g : null;

    /// <summary>PHP truthiness: true, 1, "1", "true"; anything else is false.</summary>
    public static bool Bool(JsonNode? node, string key) => Str(node, key)?.Trim().ToLowerInvariant() is "true" or "1";

    /// <summary>The objects of an array field, skipping anything that isn't an object.</summary>
    public static IEnumerable<JsonObject> Objects(JsonNode? node, string key) =>
        (node as JsonObject)?[key] is JsonArray a ? a.OfType<JsonObject>() : [];

    public static bool IsUuid(string? s) => Guid.TryParse(s, out _);

    /// <summary>A time as the cloud sends it; null when missing or unreadable. A time without an offset is UTC.</summary>
    public static DateTimeOffset? Time(string? s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t) ? t : null;

    public static string Iso(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture);

    /// <summary>A database time; one read back without a kind is UTC.</summary>
    public static string Iso(DateTime at) => Iso(new DateTimeOffset(DateTime.SpecifyKind(at, at.Kind == DateTimeKind.Local ? DateTimeKind.Local : DateTimeKind.Utc)));

    /// <summary>Rows read by <see cref="Outbox.RowsAsync"/> as a JSON array of objects.</summary>
    public static JsonArray Rows(IEnumerable<Dictionary<string, object?>> rows)
    {
        var a = new JsonArray();
        foreach (var r in rows)
        {
            var o = new JsonObject();
            foreach (var (k, v) in r) o[k] = Value(v);
            a.Add(o);
        }
        return a;
    }

    private static JsonNode? Value(object? v) => v switch
    {
        null or DBNull => null,
        DateTime d => Iso(d),
        DateTimeOffset d => Iso(d),
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TimeOnly t => t.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        TimeSpan t => t.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture),
        Guid g => g.ToString(),
        JsonNode n => n.DeepClone(),
        _ => JsonSerializer.SerializeToNode(v, Options),
    };
}
