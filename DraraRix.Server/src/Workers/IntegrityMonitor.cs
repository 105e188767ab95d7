using System.Text.Json.Nodes;
using DraraRix.Update.Integrity;
using DraraRix.Update.Signing;

namespace DraraRix.Server.Workers;

/// <summary>
/// Holds the server's latest check of its own installed files, which are
/// hashed and signed (see the Integrity namespace). Deleting or changing an
/// installed file shows up here.
/// </summary>
public sealed class IntegrityMonitor
{
    /// <summary>The files are checked this often (every six hours).</summary>
    public static readonly TimeSpan Every = TimeSpan.FromHours(6);

    /// <summary>
    /// Guards only the swap of _current. Results are replaced whole and never mutated, so readers
    /// take the reference under the lock and use it outside it.
    /// </summary>
    private readonly object _lock = new();
    private IntegrityResult _current;

    public IntegrityMonitor(string installDir, ReleaseKeys keys, bool requireSignature)
    {
        InstallDir = installDir;
        Keys = keys;
        RequireSignature = requireSignature;
        // Until the first check, the status is "unknown" with zero files and no changes. This is
        // not a locked result.
        _current = new IntegrityResult("unknown", null, 0, [], 0, null,
            "Not checked yet.", DateTimeOffset.UtcNow);
    }

    public string InstallDir { get; }
    public ReleaseKeys Keys { get; }
    public bool RequireSignature { get; }

    public IntegrityResult Current
    {
        get { lock (_lock) return _current; }
    }

    /// <summary>The folder one level above this program's own folder. This
    /// matches where the installer places DraraRix.Server.exe
    /// (…\DraraRix\Server\).</summary>
    public static string DefaultInstallDir =>
        Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('\\', '/')) ?? AppContext.BaseDirectory;

    /// <summary>Runs a check now and stores the result. Call this off the
    /// request path (e.g. from the background worker), because hashing a
    /// dozen megabytes takes a moment.</summary>
    public IntegrityResult CheckNow()
    {
        // Any exception from the checker becomes a locked "check_failed" result rather than
        // escaping. A check that cannot run is therefore treated like a failed one.
        IntegrityResult result;
        try
        {
            result = IntegrityChecker.Check(InstallDir, Keys, RequireSignature, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            result = IntegrityResult.Lock("check_failed",
                "The DraraRix program files could not be checked: " + ex.Message,
                DateTimeOffset.UtcNow);
        }

        // The result is published only after the check has finished, so Current never shows a
        // half-done check.
        lock (_lock) _current = result;
        return result;
    }

    /// <summary>The latest result in the <c>{status, version, files, changed,
    /// changed_count, reason}</c> shape.</summary>
    public JsonObject Report()
    {
        // Reads a single snapshot, so every field of the report comes from the same result even if
        // a check finishes meanwhile.
        IntegrityResult r = Current;
        return new JsonObject
        {
            ["status"] = r.Status,
            ["version"] = r.Version,
            ["files"] = r.Files,
            ["changed"] = new JsonArray([.. r.Changed.Select(c => (JsonNode?)JsonValue.Create(c))]),
            ["changed_count"] = r.ChangedCount,
            ["reason"] = r.ReasonCode,
        };
    }
}
