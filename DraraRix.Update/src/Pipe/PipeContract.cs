using System.Text.Json.Serialization;

namespace DraraRix.Update.Pipe;

/// <summary>What the service sends back for one request. Unknown/failed commands get <c>Ok =
/// false</c> with an <c>Error</c> the control can show as-is.</summary>
public sealed record PipeResponse
{
    /// <summary>Whether the request was understood and answered.</summary>
    [JsonPropertyName("ok")] public bool Ok { get; init; }

    /// <summary>Set when <c>ok</c> is false: a short English reason (no user text).</summary>
    [JsonPropertyName("error")] public string? Error { get; init; }

    /// <summary>The answer to <c>status</c>; null for any other command.</summary>
    [JsonPropertyName("status")] public UpdateStatus? Status { get; init; }

    /// <summary>The decision answer to a close-for-update request.</summary>
    [JsonPropertyName("close_for_update")] public bool CloseForUpdate { get; init; }

    /// <summary>Echoes <c>{accept_deferred_install}</c> as "accepted".</summary>
    [JsonPropertyName("accepted")] public bool Accepted { get; init; }

    /// <summary>Echoes the accepted reason, if one was sent.</summary>
    [JsonPropertyName("reason")] public string? Reason { get; init; }

    /// <summary>An error answer for the caller to serialize.</summary>
    public static PipeResponse Fail(string error) => new() { Ok = false, Error = error };
}

/// <summary>
/// Everything the Control Panel row needs, in the agreed field order.
/// </summary>
public sealed record UpdateStatus
{
    /// <summary>Whether automatic updates are configured on.</summary>
    [JsonPropertyName("automatic")] public bool Automatic { get; init; } = true;

    /// <summary>The running update service's version.</summary>
    [JsonPropertyName("service_version")] public string ServiceVersion { get; init; } = "";

    /// <summary>The installed product version, if known.</summary>
    [JsonPropertyName("installed_version")] public string? InstalledVersion { get; init; }

    /// <summary>"host" (or "worker" on a future teacher PC).</summary>
    [JsonPropertyName("role")] public string Role { get; init; } = "host";

    /// <summary>The release stream: stable | beta | insider.</summary>
    [JsonPropertyName("channel")] public string Channel { get; init; } = "stable";

    /// <summary>Where Setup put the school's files.</summary>
    [JsonPropertyName("install_dir")] public string? InstallDir { get; init; }

    /// <summary>When the last check ran, if ever.</summary>
    [JsonPropertyName("last_check")] public DateTimeOffset? LastCheck { get; init; }

    /// <summary>When a check last succeeded, if ever.</summary>
    [JsonPropertyName("last_check_ok")] public DateTimeOffset? LastCheckOk { get; init; }

    /// <summary>A short English reason the last check failed, or null when all is well.</summary>
    [JsonPropertyName("problem")] public string? Problem { get; init; }

    /// <summary>True in the file-source-only mode (no release key): cloud checks disabled.</summary>
    [JsonPropertyName("no_release_key")] public bool NoReleaseKey { get; init; }

    /// <summary>A staged or downloading update, if one is pending (otherwise "no update").</summary>
    [JsonPropertyName("available")] public AvailableUpdate? Available { get; init; }

    /// <summary>The install order's progress, when one is running or waiting.</summary>
    [JsonPropertyName("installing")] public InstallProgress? Installing { get; init; }

    /// <summary>The outcome of the last install, folded into the control row's message.</summary>
    [JsonPropertyName("last_install")] public LastInstall? LastInstall { get; init; }

    /// <summary>Which half is stuck, when that is the cause; absent otherwise.</summary>
    [JsonPropertyName("waiting_for")] public string? WaitingFor { get; init; }
}

/// <summary>A downloaded update that will install at the next (re)start.</summary>
public sealed record AvailableUpdate
{
    /// <summary>The version that will be installed.</summary>
    [JsonPropertyName("version")] public string Version { get; init; } = "";

    /// <summary>The school-safe release notes supplied by the feed.</summary>
    [JsonPropertyName("notes")] public string Notes { get; init; } = "";

    /// <summary>Whether the school is running below the feed's minimum safe version.</summary>
    [JsonPropertyName("required")] public bool Required { get; init; }

    /// <summary>Where the files came from: cloud or sync.</summary>
    [JsonPropertyName("source")] public string Source { get; init; } = "cloud";

    /// <summary>"downloading" or "staged".</summary>
    [JsonPropertyName("state")] public string State { get; init; } = "downloading";

    /// <summary>Bytes received so far.</summary>
    [JsonPropertyName("received")] public long Received { get; init; }

    /// <summary>Total the feed promised (0 when unknown).</summary>
    [JsonPropertyName("size")] public long Size { get; init; }

    /// <summary>"closed-or-tonight" or "refresher-now".</summary>
    [JsonPropertyName("install_when")] public string InstallWhen { get; init; } = "closed-or-tonight";
}

/// <summary>The update service's half of one install order.</summary>
public sealed record InstallProgress
{
    /// <summary>The version being installed.</summary>
    [JsonPropertyName("version")] public string Version { get; init; } = "";

    /// <summary>The version visible before the files changed.</summary>
    [JsonPropertyName("previous_version")] public string? PreviousVersion { get; init; }

    /// <summary>downloading | validating | installing | waiting-for-host | failed.</summary>
    [JsonPropertyName("phase")] public string Phase { get; init; } = "";

    /// <summary>When the order started.</summary>
    [JsonPropertyName("started")] public DateTimeOffset Started { get; init; }
}
