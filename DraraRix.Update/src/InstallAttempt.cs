using System;
using System.Text.Json.Serialization;

namespace DraraRix.Update;

/// <summary>
/// Written before the installer is spawned, updated by its monitor.
///
/// If the update process is killed while the installer is running, the next
/// pass finds this still-present-but-unfinished attempt and cleans it up rather
/// than treating the machine as mid-update forever.
/// </summary>
public sealed record InstallAttempt
{
    /// <summary>
    /// Empty by default, so an attempt read back without this key carries no version rather than
    /// failing to load.
    /// </summary>
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    /// <summary>
    /// Null when nothing was installed before; rollback then has no version to return to.
    /// </summary>
    [JsonPropertyName("previous_version")] public string? PreviousVersion { get; init; }
    [JsonPropertyName("release_id")] public string? ReleaseId { get; init; }
    /// <summary>
    /// Lets the next pass judge how long an unfinished attempt has been outstanding.
    /// </summary>
    [JsonPropertyName("started")] public DateTimeOffset Started { get; init; }

    /// <summary>Path to the backed-up bundle, for rollback.</summary>
    [JsonPropertyName("backup")] public string? Backup { get; init; }

    /// <summary>"preparing" | "starting" | "splash" | "waiting" | "verifying" | "committed" | "failed"</summary>
    [JsonPropertyName("phase")] public string Phase { get; init; } = "preparing";
}
