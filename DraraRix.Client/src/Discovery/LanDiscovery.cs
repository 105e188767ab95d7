using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DraraRix.Client.Discovery;

/// <summary>
/// Finds main computers on the school network by asking each address its hello.
///
/// There is no beacon to listen for, so this asks: every address on every attached network at
/// the main computer's default port, many at a time. On a `/24` network that is about
/// 254 addresses and the whole sweep finishes in a few seconds, because most addresses refuse in
/// a millisecond and only a machine actually listening has to answer. A main computer moved to a
/// custom port is found by the ports it is remembered by.
/// </summary>
public sealed class LanDiscovery
{
    public const int DefaultPort = 8100;

    /// <summary>How long one address gets before the sweep moves on.</summary>
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// The wait when the person typed one address.
    /// </summary>
    public static readonly TimeSpan TypedTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Adapters that never carry a school LAN link, named here rather than trusted.</summary>
    private static readonly string[] VirtualAdapters =
    [
        "virtualbox", "vmware", "loopback", "bluetooth", "npcap", "wsl"
    ];

    private readonly IHelloProbe _probe;
    private readonly Func<IReadOnlyList<LocalNetwork>> _networks;
    private readonly string _machineName;
    private readonly TimeSpan _timeout;
    private readonly int _parallel;

    /// <summary>
    /// <paramref name="probe"/> is what asks an address: the real HTTP ask, or a test's answer
    /// table. <paramref name="networks"/> is where this machine is, replaceable by a test.
    /// </summary>
    public LanDiscovery(IHelloProbe probe, Func<IReadOnlyList<LocalNetwork>> networks,
                        string machineName, TimeSpan? probeTimeout = null, int parallel = 128)
    {
        _probe       = probe;
        _networks    = networks;
        _machineName = machineName;
        _timeout     = probeTimeout ?? ProbeTimeout;
        _parallel    = parallel;
    }

    /// <summary>What the app wires: the real probe, this machine's networks and its name.</summary>
    public static LanDiscovery ForThisComputer(IHelloProbe probe)
        => new(probe, LocalNetworks, Environment.MachineName);

    /// <summary>
    /// Every address worth asking, across the machine's attached networks. Each network is swept
    /// at most as a `/24` block around this machine's address, so a wide network does not turn into
    /// tens of thousands of asks. The machine's own address and the network addresses themselves are skipped.
    /// </summary>
    public static IReadOnlyList<IPAddress> Candidates(IEnumerable<LocalNetwork> networks)
    {
        // Only IPv4 is swept. Loopback (127/8), link-local (169.254/16) and 0/8 addresses are
        // dropped because they never lead to another machine.
        var spans = networks
            .Where(n => n.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(n => (Address: ToUInt(n.Address.GetAddressBytes()), n.PrefixLength))
            .Where(n => n.Address >> 24 != 127 && n.Address >> 16 != 0xA9FE && n.Address >> 24 != 0)
            .ToList();

        // This set is seeded with the machine's own addresses so they are never asked. Its Add
        // also removes duplicates when attached networks overlap.
        var mine = spans.Select(n => n.Address).ToHashSet();
        var candidates = new List<IPAddress>();

        foreach (var (address, prefix) in spans)
        {
            var widened = Math.Clamp(prefix, 24, 30);
            // The shift is always between 2 and 8, so it stays in range.
            var mask    = uint.MaxValue << (32 - widened);
            var network = address & mask;
            var top     = network | ~mask;

            // The bounds exclude the network and broadcast addresses. Because the test is strictly
            // below top, the counter never wraps, even when top is 255.255.255.255.
            for (var candidate = network + 1; candidate < top; candidate++)
            {
                if (mine.Add(candidate)) candidates.Add(FromUInt(candidate));
            }
        }

        return candidates;
    }

    /// <summary>
    /// The ports a complete sweep is asked on: the main computer's own port always, then every
    /// port a stored server is remembered by, so a machine put on a custom port is reached too.
    /// </summary>
    public static IReadOnlyList<int> Ports(IEnumerable<string> storedServers)
    {
        // The default port always comes first. Blank or unparsable servers, out-of-range ports and
        // repeats are skipped.
        var ports = new List<int> { DefaultPort };
        foreach (var server in storedServers)
        {
            if (!string.IsNullOrWhiteSpace(server)
                && HostAddress.TryParse(server, out _, out var port, out _)
                && port is > 0 and <= 65535 && !ports.Contains(port))
            {
                ports.Add(port);
            }
        }
        return ports;
    }

    /// <summary>
    /// Turns what an address answered into a result: an answer that is not DraraRix, and the
    /// machine asking, both come back as nothing, so the caller never offers either one.
    /// </summary>
    public static DiscoveredHost? From(string address, int port, CampusHello? hello, string machineName)
    {
        if (hello is null
            || !string.Equals(hello.Product, "DraraRix", StringComparison.Ordinal)
            || !string.Equals(hello.Role, "campus_host", StringComparison.Ordinal))
        {
            return null;
        }

        // The asking machine is recognised by its trimmed host name, ignoring case, even when it
        // was reached through an address not in its own list.
        if (string.Equals(hello.HostName?.Trim(), machineName.Trim(), StringComparison.OrdinalIgnoreCase))
            return null;

        // When the host name is blank, the address stands in as the name.
        return new DiscoveredHost(address, port,
            string.IsNullOrWhiteSpace(hello.HostName) ? address : hello.HostName,
            Blank(hello.School),
            Blank(hello.Campus),
            Blank(hello.Version),
            hello.NeedsSetup,
            DatabaseOk: hello.Database == "ok");
    }

    /// <summary>
    /// Asks every address on every attached network and returns what answered, in a stable order.
    /// Reports progress as <c>(done, total)</c> against the whole sweep. Cancellation returns what
    /// has already answered rather than throwing, so a closed screen simply stops listening.
    /// </summary>
    /// <param name="ports">
    /// The ports asked. The default is the main computer's own port alone. A caller that should
    /// reach a main computer moved to a custom port passes <see cref="Ports"/> with the stored
    /// servers, and every port is asked at every address.
    /// </param>
    public async Task<IReadOnlyList<DiscoveredHost>> FindAsync(
        IReadOnlyList<int>? ports = null,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default)
    {
        ports ??= [DefaultPort];
        var candidates = Candidates(_networks());
        // Every candidate is asked on every port. For example, 253 addresses and 2 ports make 506
        // asks.
        var work = candidates.SelectMany(ip => ports.Select(port => (ip.ToString(), port))).ToList();
        // Results are keyed by address and port, and the first answer stored for a key is kept.
        var found = new ConcurrentDictionary<string, DiscoveredHost>(StringComparer.OrdinalIgnoreCase);
        // A parallel setting of zero or less still allows one ask at a time.
        using var gate = new SemaphoreSlim(Math.Max(1, _parallel));
        var done = 0;

        progress?.Report((0, work.Count));

        await Task.WhenAll(work.Select(async target =>
        {
            // A target cancelled while waiting for a slot returns here. It never took a slot, so
            // it must not release one, and it is not counted toward progress.
            try { await gate.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            try
            {
                var hello   = await AskWithTimeoutAsync(_probe, target.Item1, target.Item2, _timeout, ct)
                                  .ConfigureAwait(false);
                var machine = From(target.Item1, target.Item2, hello, _machineName);
                if (machine is not null) found.TryAdd($"{machine.Address}:{machine.Port}", machine);
            }
            finally
            {
                // The slot is released even when the ask throws, so the sweep cannot run out of
                // slots.
                gate.Release();
                // Targets finish concurrently, so the counter is incremented atomically.
                progress?.Report((Interlocked.Increment(ref done), work.Count));
            }
        })).ConfigureAwait(false);

        return Order(found.Values);
    }

    /// <summary>
    /// Asks one typed address. The second element is the reason when there is no result: the
    /// address was malformed, named this machine, or answered for something that is not DraraRix.
    /// </summary>
    public async Task<(DiscoveredHost? Found, string? Reason)> CheckAsync(string typed, CancellationToken ct = default)
    {
        if (!HostAddress.TryParse(typed, out var host, out var port, out var error))
            return (null, error);

        // This machine is ruled out before any network ask is made.
        if (HostAddress.IsThisComputer(host, _machineName, _networks().Select(n => n.Address)))
        {
            return (null, "That is this computer. A counter connects to the main computer on " +
                          "another PC. To keep everything on this computer, choose Single computer.");
        }

        var hello = await AskWithTimeoutAsync(_probe, host, port, TypedTimeout, ct).ConfigureAwait(false);
        if (hello is null)
        {
            return (null, "No DraraRix main computer answered at that address. Check that it is on, " +
                          "that DraraRix is set up there as the main computer, and that both " +
                          "computers are on the same school network.");
        }

        // Product and role are checked here, ahead of From, so the person gets a specific reason.
        if (hello.Product != "DraraRix" || hello.Role != "campus_host")
            return (null, "That address answered, but it is not an DraraRix main computer.");

        if (string.Equals(hello.HostName?.Trim(), _machineName.Trim(), StringComparison.OrdinalIgnoreCase)) {
            return (null, "That is this computer. A counter connects to the main computer on " +
                          "another PC. To keep everything on this computer, choose Single computer.");
        }

        // From's refusals were all ruled out above, so Found is never null here.
        return (From(host, port, hello, _machineName), null);
    }

    /// <summary>
    /// One address gets a fixed time and never holds the sweep much longer than that, whatever it
    /// does or does not answer. The HTTP stack keeps a connection attempt running past the
    /// cancellation it was given, so the wait here stands on its own rather than trusting the
    /// cancellation to let go.
    /// </summary>
    private static async Task<CampusHello?> AskWithTimeoutAsync(IHelloProbe probe, string address, int port,
                                                                TimeSpan timeout, CancellationToken ct)
    {
        // The ask ends when either the caller cancels or the deadline passes.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        Task<CampusHello?> ask;
        // A probe that throws cancellation before returning its task reads as no answer.
        try { ask = probe.HelloAsync(address, port, cts.Token); }
        catch (OperationCanceledException) { return null; }

        // The stack does not always abandon a request the instant it is cancelled, so the
        // deadline also completes this stand-in.
        var gaveUp = new TaskCompletionSource<CampusHello?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = cts.Token.Register(() => gaveUp.TrySetResult(null));

        if (await Task.WhenAny(ask, gaveUp.Task).ConfigureAwait(false) != ask)
        {
            // Give the request a short moment to wind down, and observe any fault it ends with.
            await Task.WhenAny(ask, Task.Delay(250)).ConfigureAwait(false);
            _ = ask.ContinueWith(t => t.Exception, CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            return null;
        }

        // The ask finished first. A cancellation or HTTP failure still reads as no answer, and any
        // other exception propagates.
        try { return await ask.ConfigureAwait(false); }
        catch (Exception e) when (e is OperationCanceledException or HttpRequestException) { return null; }
    }

    /// <summary>Every network this computer is on, tunnels and virtual adapters left out.</summary>
    public static IReadOnlyList<LocalNetwork> LocalNetworks()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                         && !VirtualAdapters.Any(v => n.Description.Contains(v, StringComparison.OrdinalIgnoreCase)
                                                   || n.Name.Contains(v, StringComparison.OrdinalIgnoreCase)))
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => new LocalNetwork(a.Address, a.PrefixLength))
                .ToList();
        }
        catch (NetworkInformationException)
        {
            // When the interfaces cannot be read, the sweep has nothing to ask and returns an
            // empty result after reporting (0, 0).
            return Array.Empty<LocalNetwork>();
        }
    }

    /// <summary>
    /// Sorting is by title ignoring case, then by address, then by port, so hosts with the same
    /// school keep one order from sweep to sweep.
    /// </summary>
    public static IReadOnlyList<DiscoveredHost> Order(IEnumerable<DiscoveredHost> hosts)
        => hosts.OrderBy(h => h.Title, StringComparer.OrdinalIgnoreCase)
                .ThenBy(h => h.Address, StringComparer.Ordinal)
                .ThenBy(h => h.Port)
                .ToList();

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static uint ToUInt(byte[] b) => ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];

    private static IPAddress FromUInt(uint v) => new([
        (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v ]);
}
