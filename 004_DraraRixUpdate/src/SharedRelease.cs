using System.Text.Json.Serialization;

using DraraRix.Update.Signing;

namespace DraraRix.Update;

/// <summary>
/// The server's `shared/release.json`: the version the campus agreed on, the EduSig-signed
/// announcement describing it, and notes for the operator. EduSetup wrote this shape; DraraRix reads
/// it, so the field names are fixed.
/// </summary>
public sealed record SharedRelease
{
    /// <summary>
    /// The JSON field names are fixed by the file's writer; renaming a property here breaks reading
    /// it.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    /// <summary>
    /// Null when the file carries no signed announcement.
    /// </summary>
    [JsonPropertyName("release")]
    public SignedRelease? Release { get; init; }

    [JsonPropertyName("notes")]
    public string Notes { get; init; } = "";
}
