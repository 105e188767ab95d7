using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Update;

/// <summary>
/// What the updater knows between runs.
///
/// Between runs there is only this file - the service does not stay up, so nothing it knew in memory would survive anyway.
/// </summary>
public sealed record UpdateState
{
    /// <summary>
    /// The parameterless constructor lets System.Text.Json build the record, with the collections
    /// starting empty rather than null when the file leaves them out.
    /// </summary>
    public UpdateState() {}

    /// <summary>The last time any check ran, successful or not. The schedule is kept from there, so checking on startup does not reset it.</summary>
    [JsonPropertyName("last_check")]
    public DateTimeOffset? LastCheck { get; init; }

    /// <summary>The last time a check WORKED. Kept apart from <see cref="LastCheck"/> because that one moves on a failure too.</summary>
    [JsonPropertyName("last_check_ok")]
    public DateTimeOffset? LastCheckOk { get; init; }

    /// <summary>When to ask again. Computed when a check FINISHES, which is why the service can check at 03:00 without checking again at 09:00.</summary>
    [JsonPropertyName("next_check")]
    public DateTimeOffset? NextCheck { get; init; }

    /// <summary>Why the last check did not say anything - the endpoint being down is routine and must not be logged as a problem.</summary>
    [JsonPropertyName("check_error")]
    public string? CheckError { get; init; }

    /// <summary>What is visibly wrong with this installation, if anything. It means: open the program.</summary>
    [JsonPropertyName("problem")]
    public string? Problem { get; init; }

    /// <summary>A new version found but not installable yet.</summary>
    [JsonPropertyName("pending")]
    public PendingRelease? Pending { get; init; }

    /// <summary>A decision waiting for the closed program to read it.</summary>
    [JsonPropertyName("request")]
    public InstallRequest? Request { get; init; }

    /// <summary>The install in progress, if the service died while installing this tells the next run what it was doing.</summary>
    [JsonPropertyName("installing")]
    public InstallAttempt? Installing { get; init; }

    /// <summary>The install that just finished, reported by the next run.</summary>
    [JsonPropertyName("last_install")]
    public LastInstall? LastInstall { get; init; }

    /// <summary>Versions the user said no to for good.</summary>
    [JsonPropertyName("skipped")]
    public List<string> Skipped { get; init; } = new();

    /// <summary>Install failures per version.</summary>
    [JsonPropertyName("failures")]
    public Dictionary<string, int> Failures { get; init; } = new();

    /// <summary>Nothing is installed before this. After a failure, so a release that breaks the installer is not reinstalled every five minutes.</summary>
    [JsonPropertyName("retry_after")]
    public DateTimeOffset? RetryAfter { get; init; }

    /// <summary>Signatures that were refused - persisted so the NEXT run refuses the same upload again instead of re-downloading it, and so the reason survives restarts.</summary>
    [JsonPropertyName("refused_signatures")]
    public List<string> RefusedSignatures { get; init; } = new();

    /// <summary>The last report of each kind. The interface reads this on open - it is a file, so no connection to a service is needed to show it.</summary>
    [JsonPropertyName("reports")]
    public List<UpdateReport> Reports { get; init; } = new();

    /// <summary>The anonymous installation ID.</summary>
    [JsonPropertyName("fingerprint")]
    public string? Fingerprint { get; init; }

    /// <summary>Which update server the NEXT check asks, if an operator pointed the machine at one.</summary>
    [JsonPropertyName("server")]
    public string? Server { get; init; }

    /// <summary>
    /// Versions are compared ordinally and exactly, so "1.2" and "1.2.0" count as different
    /// versions.
    /// </summary>
    public bool IsSkipped(string version) => Skipped.Contains(version, StringComparer.Ordinal);

    /// <summary>
    /// A version that never failed counts as zero failures, so callers need not check whether the
    /// key exists first.
    /// </summary>
    public int FailuresOf(string version) => Failures.TryGetValue(version, out var n) ? n : 0;
}

/// <summary>
/// The store holds only a path and reads the file fresh on every Load, so nothing in memory goes
/// stale between runs.
/// </summary>
public sealed class UpdateStateStore(string path)
{
    public string Path { get; } = path;

    /// <summary>No file is the first run - not an error.</summary>
    public UpdateState Load()
    {
        try
        {
            // A file that parses to JSON null also counts as a first run rather than a null state.
            return !File.Exists(Path) ? new UpdateState()
                : JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(Path), UpdateJson.Options)
                    ?? new UpdateState();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A corrupt state file must not stop the checks forever. They restart from nothing, which costs one extra lookup at the server.
            return new UpdateState();
        }
    }

    /// <summary>
    /// Saving goes through AtomicFile, so a crash mid-write leaves the previous state readable
    /// instead of a half-written file that Load would throw away.
    /// </summary>
    public void Save(UpdateState state) => AtomicFile.WriteAllText(Path, JsonSerializer.Serialize(state, UpdateJson.Indented));
}

/// <summary>
/// Write becomes the whole file or nothing.
/// </summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string text)
    {
        // The directory is created on first save, so a fresh machine with no state folder yet
        // still gets its file.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // The temporary file sits next to the target so the move stays on the same volume and
        // replaces the file in one step.
        var temp = path + ".tmp";
        File.WriteAllText(temp, text);
        // Until this move the old file is untouched; a leftover ".tmp" from a crash is simply
        // overwritten by the next save.
        File.Move(temp, path, overwrite: true);
    }
}
