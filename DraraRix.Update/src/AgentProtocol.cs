/*
 * Declares immutable records whose JSON keys are fixed by JsonPropertyName attributes, so the keys
 * come from those strings rather than the C# property names. ReportRequest repeats every
 * UpdateReport field and adds product, token, device_fingerprint and role. AgentStatus nests a
 * CampusActivity. BackupResult holds a file name, a SHA-256 string and a byte size. The IDE0055
 * formatting diagnostic is off for the whole file and restored at its end.
 */
#pragma warning disable IDE0055
using System.Text.Json.Serialization;

namespace DraraRix.Update;

/// <summary>
/// Non-nullable strings start as "", so a missing key deserializes to an empty string; ReleaseId,
/// Log, Counter and CounterName stay null when absent.
/// </summary>
public sealed record UpdateReport
{
    [JsonPropertyName("event")]
    public string Event { get; init; } = "";

    [JsonPropertyName("release_id")]
    public string? ReleaseId { get; init; }

    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("from_version")]
    public string FromVersion { get; init; } = "";

    [JsonPropertyName("message")]
    public string Message { get; init; } = "";

    [JsonPropertyName("log")]
    public string? Log { get; init; }

    /// <summary>
    /// At is a non-nullable DateTimeOffset, so a missing "at" leaves default(DateTimeOffset) rather
    /// than null.
    /// </summary>
    [JsonPropertyName("at")]
    public DateTimeOffset At { get; init; }

    [JsonPropertyName("counter")]
    public string? Counter { get; init; }

    [JsonPropertyName("counter_name")]
    public string? CounterName { get; init; }
}

public sealed record ReportRequest
{
    /// <summary>
    /// Product and Role fall back to these literals when neither an initializer nor the JSON sets
    /// them.
    /// </summary>
    [JsonPropertyName("product")]
    public string Product { get; init; } = "drararix-campus";

    [JsonPropertyName("token")]
    public string Token { get; init; } = "";

    [JsonPropertyName("device_fingerprint")]
    public string DeviceFingerprint { get; init; } = "";

    [JsonPropertyName("role")]
    public string Role { get; init; } = "host";

    [JsonPropertyName("event")]
    public string Event { get; init; } = "";

    [JsonPropertyName("release_id")]
    public string? ReleaseId { get; init; }

    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("from_version")]
    public string FromVersion { get; init; } = "";

    [JsonPropertyName("message")]
    public string Message { get; init; } = "";

    [JsonPropertyName("log")]
    public string? Log { get; init; }

    [JsonPropertyName("at")]
    public DateTimeOffset At { get; init; }

    [JsonPropertyName("counter")]
    public string? Counter { get; init; }

    [JsonPropertyName("counter_name")]
    public string? CounterName { get; init; }
}

public sealed record AgentStatus
{
    /// <summary>
    /// Several keys here differ from their property names ("current" binds ServerVersion,
    /// "endpoint" binds CloudUrl), so match by the attribute string.
    /// </summary>
    [JsonPropertyName("current")]
    public string ServerVersion { get; init; } = "";

    [JsonPropertyName("database")]
    public bool DatabaseOk { get; init; }

    [JsonPropertyName("endpoint")]
    public string? CloudUrl { get; init; }

    [JsonPropertyName("token")]
    public string? LicenceToken { get; init; }

    [JsonPropertyName("fingerprint")]
    public string? DeviceFingerprint { get; init; }

    /// <summary>
    /// Activity starts as an empty CampusActivity, so it is not null when "activity" is absent.
    /// </summary>
    [JsonPropertyName("activity")]
    public CampusActivity Activity { get; init; } = new();
}

public sealed record CampusActivity
{
    [JsonPropertyName("last_mitevex_at")]
    public DateTimeOffset? LastRemoteRequestAt { get; init; }

    [JsonPropertyName("last_cashier_at")]
    public DateTimeOffset? LastLocalRequestAt { get; init; }

    /// <summary>
    /// A missing "open" key leaves OpenDrawers at 0.
    /// </summary>
    [JsonPropertyName("open")]
    public int OpenDrawers { get; init; }

    [JsonPropertyName("last_payment_at")]
    public DateTimeOffset? LastDrawerPaymentAt { get; init; }
}

public sealed record BackupResult
{
    [JsonPropertyName("file")]
    public string File { get; init; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; init; }
}
#pragma warning restore IDE0055
