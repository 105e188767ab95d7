using System.Text.Json.Serialization;

using DraraRix.Update.Signing;

namespace DraraRix.Update;

/// <summary>
/// The campus server's answer to GET updates/release: the version the campus agreed on, the
/// EduSig-signed announcement describing it, and notes for the operator. The server writes this
/// shape; DraraRix reads it, so the field names are fixed.
/// </summary>
public sealed record SharedRelease
{
    /// <summary>
    /// The JSON field names are fixed by the server; renaming a property here breaks reading
    /// it. The server names its own version "current".
    /// </summary>
    [JsonPropertyName("current")]
    public string Version { get; init; } = "";

    /// <summary>
    /// Null when the file carries no signed announcement.
    /// </summary>
    [JsonPropertyName("release")]
    public SignedRelease? Release { get; init; }

    [JsonPropertyName("notes")]
    public string Notes { get; init; } = "";
}
