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
    /// Both roles that run the server (Host and Single) act as hosts; any other parsed role except
    /// Counter becomes Unassigned.
    /// </summary>
    public static string FromMode(string? mode)
        => ComputerRoles.Parse(mode) switch
        {
            var role when ComputerRoles.RunsServer(role) => Host,
            ComputerRole.Counter => Counter,
            _ => Unassigned,
        };
}
