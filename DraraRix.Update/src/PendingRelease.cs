using System;
using System.Text.Json.Serialization;
using DraraRix.Update.Signing;

namespace DraraRix.Update;

/// <summary>
/// A release the server has said this machine should move to, but which has
/// not been installed yet.
///
/// <para>
/// Nothing here authorises a download — <see cref="ReleaseId"/> is cloud
/// metadata; the signed statement in <see cref="Release"/> is what counts.
/// </para>
/// </summary>
public sealed record PendingRelease
{
    /// <summary>Advisory. Matching it against <see cref="Release"/> gains nothing.</summary>
    [JsonPropertyName("release_id")] public string? ReleaseId  { get; init; }
    /// <summary>
    /// Defaults to an empty statement rather than null, so a state file missing this key still
    /// deserialises and Version reads whatever that empty statement holds.
    /// </summary>
    [JsonPropertyName("release")]    public SignedRelease Release { get; init; } = new();
    /// <summary>
    /// Comes from the same unsigned server metadata as the other plain fields here, so it can only
    /// change how the offer is presented or scheduled.
    /// </summary>
    [JsonPropertyName("required")]   public bool    Required    { get; init; }
    /// <summary>
    /// Empty rather than null when absent, so readers can show it without a null check.
    /// </summary>
    [JsonPropertyName("notes")]      public string  Notes       { get; init; } = "";

    /// <summary>
    /// Where to fetch the installer the next time this offer is acted on. It is
    /// NOT hash-bound — the hash the installer is checked against lives in the
    /// signed statement, so a server rewriting this field can redirect the
    /// download but cannot install its bytes.
    /// </summary>
    [JsonPropertyName("download_url")] public string? DownloadUrl { get; init; }

    /// <summary>
    /// Which channel fetch <see cref="StagedPath"/> came from:
    /// <c>"cloud"</c> / <c>"shared"</c>. Not hash-bound — it names WHICH
    /// already-bound artifact, it authorises nothing.
    /// </summary>
    [JsonPropertyName("source")] public string Source { get; init; } = "cloud";

    /// <summary>
    /// Unix seconds when the update process first received the offer. Cloud's
    /// wall clock, not this machine's.
    /// </summary>
    [JsonPropertyName("received")] public long Received { get; init; }

    /// <summary>
    /// Set once the installer has been downloaded and verified. Kept separate
    /// from the offer itself so a process killed mid-download cannot lose the
    /// server's hash.
    /// </summary>
    [JsonPropertyName("staged_path")] public string? StagedPath { get; init; }

    /// <summary>
    /// When this machine first saw the offer. Distinct from
    /// <see cref="Received"/>, which is the server's clock.
    /// </summary>
    [JsonPropertyName("offered_at")] public DateTimeOffset OfferedAt { get; init; }

    /// <summary>
    /// Taken from the signed statement, never from ReleaseId, so the version shown matches the
    /// bytes the installer hash will be checked against.
    /// </summary>
    [JsonIgnore] public string Version => Release.Version;
    /// <summary>
    /// Presence of a path alone marks the offer as staged; clearing StagedPath returns the offer to
    /// needing a fresh download.
    /// </summary>
    [JsonIgnore] public bool IsStaged => StagedPath is not null;
}
