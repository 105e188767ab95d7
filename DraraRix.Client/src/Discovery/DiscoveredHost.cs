namespace DraraRix.Client.Discovery;

/// <summary>
/// A main computer found on the network, kept free of the wire format.
/// </summary>
public sealed record DiscoveredHost(
    string Address,
    int Port,
    string HostName,
    string? School,
    string? Campus,
    string? Version,
    bool   NeedsSetup,
    bool   DatabaseOk)
{
    /// <summary>The link to write down, `http://address:port/` with an IPv6 split in brackets.</summary>
    public string Server => $"http://{(Address.Contains(':') ? $"[{Address}]" : Address)}:{Port}/";

    /// <summary>What a person picks this out by: the school, then the machine.</summary>
    public string Title => string.IsNullOrWhiteSpace(School) ? HostName : School!;
}
