namespace DraraRix.Update;

public sealed record RollbackVerdict(RollbackAction Action, string Reason);

/// <summary>
/// Decides, from one report, whether an update that never proved itself is undone. On the host the
/// campus server is given the startup grace to come up on the new version; an app is rolled back after
/// it has failed to start often enough.
/// </summary>
public static class RollbackRules
{
    public static RollbackVerdict Decide(LastInstall? last, string role, DateTimeOffset now,
        string? serverVersion, bool serverDatabaseOk, UpdateOptions o)
    {
        // Settled once rolled back, or confirmed with a server that came up; on a counter,
        // confirmation alone settles it because no server runs there.
        if (last == null || last.RolledBack || last.Confirmed && (last.ServerOk || role == "counter"))
        {
            return new RollbackVerdict(RollbackAction.None, "settled");
        }
        // Without a previous version there is nothing to roll back to, so every later rule is
        // skipped.
        if (last.PreviousVersion == null)
        {
            return new RollbackVerdict(RollbackAction.None, "no previous version to go back to");
        }

        if (role == "host" && !last.ServerOk)
        {
            // Both the new version and a working database are needed; a server on the new version
            // that cannot open its database is rolled back after the grace.
            if (serverVersion == last.Version && serverDatabaseOk)
            {
                return new RollbackVerdict(RollbackAction.Keep, "the campus server runs the new version");
            }
            // Until the grace passes, a down or wrong-version server is only waited on.
            if (now - last.Installed >= o.StartupGrace)
            {
                return new RollbackVerdict(
                    RollbackAction.RollBack,
                    serverVersion != null
                        ? serverVersion != last.Version
                            ? "the campus server still answers as " + serverVersion
                            : "the campus server cannot open its database"
                        : $"the campus server did not start within {(int)o.StartupGrace.TotalMinutes} minutes of the update");
            }

            return new RollbackVerdict(RollbackAction.Wait, "waiting for the campus server to start");
        }

        // A host whose server is fine also reaches the app checks.
        if (!last.Confirmed && last.AppFailures >= o.AppFailuresForRollback)
        {
            return new RollbackVerdict(RollbackAction.RollBack,
                $"the new DraraRix app failed to start {last.AppFailures} times");
        }
        // Below the failure count an unconfirmed app is given more starts.
        if (!last.Confirmed)
        {
            return new RollbackVerdict(RollbackAction.Wait, "waiting for the app to start");
        }

        return new RollbackVerdict(RollbackAction.Keep, "the app runs the new version");
    }
}
