namespace DraraRix.Update;

/// <summary>
/// The campus server needs the counter single-purpose PCs to reach it, so a stopped server is restarted
/// quickly. The two guards are what keep that from fighting the rest of the installation: an update may
/// be restarting the server on purpose, and EduSetup owns the server while it runs.
/// </summary>
public static class ServerWatchdogRules
{
    /// <summary>How long the server must be down before an idle host starts it again.</summary>
    public static readonly TimeSpan StoppedFor = TimeSpan.FromMinutes(3);

    /// <summary>
    /// How long after EduSetup's window closed the watchdog still leaves the server alone.
    /// </summary>
    public static readonly TimeSpan SetupQuiet = TimeSpan.FromMinutes(5);

    /// <summary>
    /// When the watchdog may start the server. <paramref name="updating"/> is true while
    /// `update-state.json` claims a restart the host has not confirmed.
    /// </summary>
    public static bool ShouldStart(string role, bool updating, bool setupRunning,
        DateTimeOffset? stoppedSince, DateTimeOffset now)
    {
        // Every guard must hold; a null stoppedSince means the server is not known to be stopped,
        // so it is never started. Exactly StoppedFor down already counts.
        return role == "host" && !updating && !setupRunning && stoppedSince.HasValue
            && now - stoppedSince.Value >= StoppedFor;
    }
}
