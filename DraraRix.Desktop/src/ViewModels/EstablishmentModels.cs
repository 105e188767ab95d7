using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

// ── Setup — which school and branch this computer is set up for ─────────────
// The records behind the setup list: the schools that may be set up here (both
// editions), their branches, and the periods to choose.

/// <summary>
/// A timetable period to choose from, by code and label.
/// </summary>
public sealed record PeriodOption(string Code, string Label);

/// <summary>
/// One school in the setup list, with its branches grouped under it.
/// </summary>
public sealed record SchoolOption(SetupSchool School, IReadOnlyList<BranchOption> Branches)
{
    public bool IsWaiting => School.Status == "waiting";

    public bool HasMessage => !string.IsNullOrEmpty(School.Message);

    /// <summary>
    /// Any edition other than "offline", including an unknown one, shows as Cloud.
    /// </summary>
    public string EditionName => School.Edition == "offline"
        ? "DraraRix Offline"
        : "DraraRix Cloud";

    /// <summary>
    /// Owning needs both a ready school and permission; either alone is not enough.
    /// </summary>
    public bool CanOwn => School.IsReady && School.MayOwn;
}

public sealed record BranchOption(SetupSchool School, SetupBranch Branch)
{
    /// <summary>Whether setup can be run for this branch right now.</summary>
    public bool CanSetUp => School.IsReady && Branch.MaySetUp;

    public bool HasMainComputer => Branch.MainComputer is not null;

    /// <summary>
    /// The last-seen time is shown in local time with invariant culture, so month and AM/PM names
    /// stay in English whatever the machine's language.
    /// </summary>
    public string MainComputerText =>
        Branch.MainComputer is { } m
            ? L.T("Main computer in use · last in touch :when",
                ("when", m.LastSeen.ToLocalTime().ToString("d MMM, h:mm tt",
                    System.Globalization.CultureInfo.InvariantCulture)))
            : L.Instance.Get("No main computer yet");

    /// <summary>Why setup is not offered here, when it isn't.</summary>
    public string? Blocked
    {
        get
        {
            // A school that is not ready gives no reason here, so this text only ever explains a
            // branch-level refusal.
            if (!School.IsReady) return null;
            if (!Branch.MaySetUp)
                return L.Instance.Get("Only the owner or this branch’s principal can set it up.");
            return null;
        }
    }
}
