namespace DraraRix.Client.Discovery;

/// <summary>Something that can ask a computer, by its name/IP and port, who it is.</summary>
public interface IHelloProbe
{
    /// <summary>Asks and returns who answered, or null when there is no computer at that address.</summary>
    Task<CampusHello?> HelloAsync(string address, int port, CancellationToken ct);
}
