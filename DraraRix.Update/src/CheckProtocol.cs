using System.Text.Json.Serialization;

using DraraRix.Update.Signing;

namespace DraraRix.Update;

/// <summary>What a host POSTs to the cloud's <c>api/v1/updates/check</c>.</summary>
public sealed record CheckRequest
{
    /// <summary>The installed version, or the service's own when that is unknown.</summary>
    [JsonPropertyName("version")] public string Version { get; init; } = "";

    [JsonPropertyName("channel")] public string Channel { get; init; } = "stable";

    /// <summary>The licence token the campus server holds.</summary>
    [JsonPropertyName("token")] public string Token { get; init; } = "";

    [JsonPropertyName("device_fingerprint")] public string DeviceFingerprint { get; init; } = "";

    [JsonPropertyName("service_version")] public string ServiceVersion { get; init; } = "";
}

/// <summary>The cloud's answer to a check: when to ask again, and the release offered, if any.</summary>
public sealed record CheckAnswer
{
    /// <summary>The cloud's suggested gap before the next check; null keeps the service's own.</summary>
    [JsonPropertyName("next_check_seconds")] public int? NextCheckSeconds { get; init; }

    /// <summary>Null when nothing is offered.</summary>
    [JsonPropertyName("update")] public ReleaseOffer? Update { get; init; }
}

/// <summary>
/// One offered release. Only <see cref="Signed"/> is checked against the release keys; the other
/// fields are cloud metadata that can change how the offer is scheduled, not what is installed.
/// </summary>
public sealed record ReleaseOffer
{
    [JsonPropertyName("signed")] public SignedRelease Signed { get; init; } = new();

    [JsonPropertyName("release_id")] public string? ReleaseId { get; init; }

    [JsonPropertyName("required")] public bool Required { get; init; }

    /// <summary>A beta build offered to this stable computer as a pilot.</summary>
    [JsonPropertyName("pilot")] public bool Pilot { get; init; }

    [JsonPropertyName("notes")] public string Notes { get; init; } = "";

    [JsonPropertyName("download_url")] public string? DownloadUrl { get; init; }
}
