/*
 * Reads the JSON status file that a provisioning run writes, and accepts it only when its run id
 * matches the caller's. Gives the ordered step names for each computer role. A missing, unreadable
 * or malformed file, or one from another run, yields null rather than an exception.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Update.Roles;

/// <summary>The progress a provisioning run writes to its status file.</summary>
public sealed record ProvisionStatus
{
    [JsonPropertyName("run_id")] public string RunId { get; init; } = "";

    [JsonPropertyName("step")] public string Step { get; init; } = "";

    /// <summary>
    /// A file with no state property keeps this default, so it reads as neither Failed nor
    /// Finished.
    /// </summary>
    [JsonPropertyName("state")] public string State { get; init; } = "running";

    [JsonPropertyName("message")] public string? Message { get; init; }

    [JsonPropertyName("http_port")] public int? HttpPort { get; init; }

    [JsonPropertyName("log_dir")] public string? LogDir { get; init; }

    [JsonPropertyName("log_file")] public string? LogFile { get; init; }

    public bool Failed => State == "failed";

    /// <summary>
    /// Any state other than done or failed, including an unknown one, counts as unfinished.
    /// </summary>
    public bool Finished => State is "done" or "failed";

    /// <summary>Null when the file is missing, unreadable or belongs to another run.</summary>
    public static ProvisionStatus? TryRead(string path, string runId)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            // Sharing write and delete lets this open succeed while another process still holds
            // the file for writing or deleting.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            ProvisionStatus? status = JsonSerializer.Deserialize<ProvisionStatus>(stream);
            // Run ids are compared without case, so "ab12" matches "AB12". A status left by an
            // earlier run is treated as absent.
            return status is not null && string.Equals(status.RunId, runId, StringComparison.OrdinalIgnoreCase)
                ? status
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>The steps a run for the role goes through, in order.</summary>
    public static IReadOnlyList<string> StepsFor(ComputerRole role) => role switch
    {
        ComputerRole.Host => ["check", "database", "settings", "migrate", "service", "network", "role"],
        ComputerRole.Single => ["check", "database", "settings", "migrate", "service", "role"],
        _ => ["check", "role"],
    };
}
