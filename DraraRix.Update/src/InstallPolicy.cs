using DraraRix.Update.Roles;

namespace DraraRix.Update;

/// <summary>The answer the checker acts on.</summary>
public sealed record PolicyAnswer(InstallDecision Decision, string Reason);

/// <summary>
/// The rules that decide whether this computer installs now, asks DraraRix to close, or waits.
/// States in, one decision out. No I/O, no clock.
/// </summary>
public static class InstallPolicy
{
    /// <summary>
    /// Counters are handed to their own rule. A host waits while the campus is busy, installs at
    /// once when DraraRix is closed, and otherwise asks it to close when a request is on file, at
    /// night after <c>NightIdle</c>, or for a required update after <c>RequiredIdle</c>.
    /// </summary>
    public static PolicyAnswer Decide(
        DateTimeOffset now,
        string role,
        bool appRunning,
        AppActivity? app,
        CampusActivity? campus,
        InstallRequest? request,
        bool required,
        UpdateOptions o)
    {
        // Only the exact string "counter" gets counter rules; unassigned and any other role follow
        // the host path.
        if (role == PcRoles.Counter)
        {
            return DecideCounter(now, appRunning, app, request, o);
        }

        // Checked before appRunning, so a host waits without a campus answer even when DraraRix is
        // closed.
        if (campus is null)
        {
            return new PolicyAnswer(InstallDecision.Wait, "the campus server did not answer; the update waits until it does");
        }

        // Exact, case-sensitive match on "admin"; any other requester keeps the normal quiet
        // periods.
        var adminRequest = request?.By == "admin";
        var quiet = CampusBusy(now, campus,
            adminRequest ? o.AdminCampusIdle : o.CampusIdle,
            adminRequest ? o.AdminDrawerIdle : o.DrawerIdle);
        if (quiet is not null)
        {
            return new PolicyAnswer(InstallDecision.Wait, quiet);
        }

        if (!appRunning)
        {
            return new PolicyAnswer(InstallDecision.InstallNow,
                "DraraRix is closed and nobody is working at the counters");
        }

        // A request outranks Busy and idle time: DraraRix is asked to close even with work on
        // screen.
        if (request is not null)
        {
            return new PolicyAnswer(InstallDecision.AskAppToClose,
                request.By == "admin" ? "an administrator asked to install now" : "DraraRix is closing for the update");
        }

        if (app is null)
        {
            return new PolicyAnswer(InstallDecision.Wait, "DraraRix is open and has not said whether it is in use");
        }

        if (app.Busy)
        {
            return new PolicyAnswer(InstallDecision.Wait, "DraraRix is open with work on screen");
        }

        // With no reported activity, idle counts from HeardAt: heard 22:00, now 23:30 gives 1h30.
        var idle = now - (app.LastActivityUtc ?? app.HeardAt);
        if (IsNight(now, o) && idle >= o.NightIdle)
        {
            return new PolicyAnswer(InstallDecision.AskAppToClose, "night, DraraRix left open and idle");
        }

        if (required && idle >= o.RequiredIdle)
        {
            return new PolicyAnswer(InstallDecision.AskAppToClose, "a required update, DraraRix left idle");
        }

        return new PolicyAnswer(InstallDecision.Wait, "DraraRix is open: the update installs when it is closed, or tonight");
    }

    private static PolicyAnswer DecideCounter(
        DateTimeOffset now, bool appRunning, AppActivity? app, InstallRequest? request, UpdateOptions o)
    {
        if (!appRunning)
        {
            return new PolicyAnswer(InstallDecision.InstallNow, "DraraRix is closed on this counter");
        }

        if (request is not null)
        {
            return new PolicyAnswer(InstallDecision.AskAppToClose, "DraraRix is closing for the update");
        }

        if (app is null)
        {
            return new PolicyAnswer(InstallDecision.Wait, "DraraRix is open and has not said whether it is in use");
        }

        if (app.Busy)
        {
            return new PolicyAnswer(InstallDecision.Wait, "DraraRix is open with work on screen");
        }

        // Below CounterIdle a counter waits; it has no night or required-update exception.
        var idle = now - (app.LastActivityUtc ?? app.HeardAt);
        if (idle < o.CounterIdle)
        {
            return new PolicyAnswer(InstallDecision.Wait,
                "DraraRix is in use on this counter; it updates as soon as it is left idle");
        }

        return new PolicyAnswer(InstallDecision.AskAppToClose, "this counter is behind the campus server and DraraRix is idle");
    }

    /// <returns>
    /// Null when the campus is idle enough to act, otherwise the reason to wait. The quiet
    /// periods are arguments because an administrator's request uses its own.
    /// </returns>
    public static string? CampusBusy(DateTimeOffset now, CampusActivity campus, TimeSpan requestQuiet, TimeSpan drawerQuiet)
    {
        // A request time later than now gives a negative span, which counts as busy.
        if (campus.LastRemoteRequestAt is { } request && now - request < requestQuiet)
        {
            return "DraraRix is in use on a counter computer";
        }

        // A recent payment counts only while at least one drawer is open.
        if (campus.OpenDrawers > 0 && campus.LastDrawerPaymentAt is { } payment && now - payment < drawerQuiet)
        {
            return "a cash drawer is open and taking fees";
        }

        return null;
    }

    public static bool IsNight(DateTimeOffset now, UpdateOptions o)
    {
        var time = TimeOnly.FromTimeSpan(now.TimeOfDay);
        // When NightStart is not before NightEnd the window wraps midnight: 22:00–06:00 includes
        // 23:00 and 05:59, not 06:00. Equal bounds make every time night.
        return o.NightStart < o.NightEnd
            ? time >= o.NightStart && time < o.NightEnd
            : time >= o.NightStart || time < o.NightEnd;
    }

    /// <summary>
    /// True when DraraRix on this computer or on the campus was in use within <c>BusyWindow</c>.
    /// </summary>
    public static bool IsBusy(DateTimeOffset now, AppActivity? app, bool appRunning, CampusActivity? campus, UpdateOptions o)
    {
        // Unlike Decide, no reported activity means only Busy can count here; HeardAt is ignored.
        if (appRunning && app is not null &&
            (app.Busy || now - (app.LastActivityUtc ?? DateTimeOffset.MinValue) < o.BusyWindow))
        {
            return true;
        }

        return campus is not null && CampusBusy(now, campus, o.BusyWindow, o.BusyWindow) is not null;
    }
}
