using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Update.Signing;

/// <summary>
/// A release description as published: the signed statement fields plus the identifier of the signing key and the
/// detached signature in Base64.
/// </summary>
public sealed record SignedRelease
{
    /// <summary>
    /// Defaults apply when a property is absent; the verifier rejects any format other than this
    /// one.
    /// </summary>
    [JsonPropertyName("format")]
    public string Format { get; init; } = "drararix-release/1";

    [JsonPropertyName("product")]
    public string Product { get; init; } = "drararix-campus";

    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("channel")]
    public string Channel { get; init; } = "stable";

    [JsonPropertyName("file")]
    public string FileName { get; init; } = "";

    [JsonPropertyName("size")]
    public long Size { get; init; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    [JsonPropertyName("min_supported")]
    public string MinSupported { get; init; } = "";

    /// <summary>
    /// Not part of the statement; it only selects the key.
    /// </summary>
    [JsonPropertyName("key_id")]
    public string KeyId { get; init; } = "";

    /// <summary>
    /// Base64 of the detached signature; also outside the signed statement.
    /// </summary>
    [JsonPropertyName("signature")]
    public string Signature { get; init; } = "";

    /// <summary>The statement the signature covers, built from this description's fields.</summary>
    [JsonIgnore]
    public ReleaseStatement Statement => new(Product, Version, Channel, FileName, Size, Sha256, MinSupported ?? "");

    /// <summary>Wraps a statement and its signature made with the key <paramref name="keyId"/>.</summary>
    public static SignedRelease Create(ReleaseStatement s, string keyId, byte[] signature) => new()
    {
        Product = s.Product,
        Version = s.Version,
        Channel = s.Channel,
        FileName = s.FileName,
        Size = s.Size,
        Sha256 = s.Sha256,
        MinSupported = s.MinSupported,
        KeyId = keyId,
        Signature = Convert.ToBase64String(signature)
    };

    /// <summary>
    /// Writes with the indented options; FromJson reads with the plain ones.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, UpdateJson.Indented);

    /// <summary>Reads a release description; returns null when the text is not valid JSON for it.</summary>
    public static SignedRelease? FromJson(string json)
    {
        // Only JsonException is caught; a null literal also yields null.
        try { return JsonSerializer.Deserialize<SignedRelease>(json, UpdateJson.Options); }
        catch (JsonException) { return null; }
    }
}
