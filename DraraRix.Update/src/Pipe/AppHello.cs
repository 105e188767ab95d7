using System.Text.Json.Serialization;

namespace DraraRix.Update.Pipe;

/// <summary>
/// What DraraRix says about itself on <c>hello</c>: its last user activity, whether work is on
/// screen, its version, the device fingerprint and server address it uses, and whether it has just
/// started.
/// </summary>
public sealed record AppHello
{
    /// <summary>Null when the app has seen no user activity yet.</summary>
    [JsonPropertyName("last_activity_utc")] public DateTimeOffset? LastActivityUtc { get; init; }

    [JsonPropertyName("busy")] public bool Busy { get; init; }

    [JsonPropertyName("app_version")] public string AppVersion { get; init; } = "";

    /// <summary>Kept by the service only when it is 64 hex digits.</summary>
    [JsonPropertyName("device_fingerprint")] public string? DeviceFingerprint { get; init; }

    /// <summary>The campus server the app talks to; kept only when an absolute http or https address.</summary>
    [JsonPropertyName("server")] public string? Server { get; init; }

    /// <summary>True on a fresh start of the app, which asks for a check.</summary>
    [JsonPropertyName("started")] public bool Started { get; init; }
}
