/*
 * Immutable records carry card, card-design and photo results, and their JsonElement members keep
 * layout, data and branding as raw JSON with no fixed shape.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

public sealed record IssuedCard(string Id, string Kind, string SubjectId, DateTimeOffset CreatedAt, int? TemplateVersion,
    JsonElement Layout, JsonElement Data, JsonElement Branding, string VerifyUrl);

public sealed record CardCheck(string State, DateTimeOffset IssuedAt, JsonElement Data, JsonElement Branding);

/// <summary>
/// The attributes map the JSON keys "ids" and "count" onto properties whose names differ, for both
/// reading and writing.
/// </summary>
public sealed record CardsIssued([property: JsonPropertyName("ids")] IReadOnlyList<string> SnapshotIds,
    [property: JsonPropertyName("count")] int Cards);

public sealed record CardDesignPublished(int Version, string Message);

public sealed record CardDraftSaved(int Version, string Status, JsonElement Layout, string SavedAt);

/// <summary>
/// The JSON key "photo_url" fills PhotoPath.
/// </summary>
public sealed record PhotoSaved([property: JsonPropertyName("photo_url")] string PhotoPath, string Message);
