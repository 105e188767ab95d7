using System;
using System.Text.Json.Serialization;

namespace DraraRix.Update;

/// <summary>
/// What the last install actually was — written once it commits, cleared once
/// the verdict is delivered.
///
/// This is not part of <c>offered</c>. A client that has already installed that
/// release clears its own offer, so without this the tray had no way to ask
/// "did the version I just installed work?".
/// </summary>
public sealed record LastInstall
{
    /// <summary>
    /// Copied from the committed attempt, so the tray can ask about exactly the version that was
    /// installed even after its offer is cleared.
    /// </summary>
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("previous_version")] public string? PreviousVersion { get; init; }
    [JsonPropertyName("release_id")] public string? ReleaseId { get; init; }

    /// <summary>
    /// This machine's clock, unlike the server-clock Received kept on the offer.
    /// </summary>
    [JsonPropertyName("installed")] public DateTimeOffset Installed { get; init; }
    /// <summary>
    /// Empty rather than null when absent, so the tray can display it directly.
    /// </summary>
    [JsonPropertyName("notes")] public string Notes { get; init; } = "";

    /// <summary>
    /// Whether the server accepted the <c>installed</c> report. A committed
    /// install is not a healthy deployment, and the tray must report those cases
    /// distinctly. This value is telemetry and nothing else — it can only change
    /// what the tray tells the user.
    /// </summary>
    [JsonPropertyName("server_ok")] public bool ServerOk { get; init; }

    /// <summary>
    /// Whether the server matched this installed version and recorded a
    /// deployment proof.
    /// </summary>
    [JsonPropertyName("confirmed")] public bool Confirmed { get; init; }

    /// <summary>
    /// How often the installed version failed an app-level self-test soon
    /// after starting (APP_SMOKE_FAILED). "Installed" is not the same as
    /// "working on this machine".
    /// </summary>
    [JsonPropertyName("app_failures")]
    public int AppFailures { get; init; }

    /// <summary>
    /// True once the update process has had to put this machine back onto its
    /// previous version.
    /// </summary>
    [JsonPropertyName("rolled_back")] public bool RolledBack { get; init; }

    /// <summary>
    /// Whether the app has reported the outcome upward already.
    /// </summary>
    [JsonPropertyName("seen_by_app")] public bool SeenByApp { get; init; }
}
