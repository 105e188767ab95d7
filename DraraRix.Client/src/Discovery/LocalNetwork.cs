using System.Net;

namespace DraraRix.Client.Discovery;

/// <summary>One network this computer is on: its own address there and the network's prefix length.</summary>
public sealed record LocalNetwork(IPAddress Address, int PrefixLength);
