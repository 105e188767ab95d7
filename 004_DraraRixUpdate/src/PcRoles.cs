using DraraRix.Update.Roles;

namespace DraraRix.Update;

/// <summary>
/// The roles recorded in a heartbeat or in the campus snapshot, and how a setup mode maps onto them.
/// </summary>
public static class PcRoles
{
    public const string Host = "host";
    public const string Counter = "counter";
    public const string Unassigned = "unassigned";

    /// <summary>
    /// Standalone and Admin both act as hosts; any other parsed role except Workstation becomes
    /// Unassigned.
    /// </summary>
    public static string FromMode(string? mode)
        => ComputerRoles.Parse(mode) switch
        {
            ComputerRole.Standalone or ComputerRole.Admin => Host,
            ComputerRole.Workstation => Counter,
            _ => Unassigned,
        };
}
