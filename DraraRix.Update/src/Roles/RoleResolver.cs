using System.Linq;

namespace DraraRix.Update.Roles;

/// <summary>The accepted persisted and parameter spellings of <see cref="ComputerRole"/>.</summary>
public static class ComputerRoles
{
    /// <summary>Reads a role spelling, trimmed and case-insensitive, the older setup spellings included; anything else is <see cref="ComputerRole.None"/>.</summary>
    public static ComputerRole Parse(string? mode) => mode?.Trim().ToLowerInvariant() switch
    {
        "host" or "campushost" or "standalone" or "admin" => ComputerRole.Host,
        "single" or "singlepc" => ComputerRole.Single,
        "counter" or "workstation" => ComputerRole.Counter,
        "client" => ComputerRole.Client,
        "tablet" => ComputerRole.Tablet,
        "phone" => ComputerRole.Phone,
        _ => ComputerRole.None
    };

    /// <summary>The canonical spelling for a role (setup's /MODE for the three it installs); <c>null</c> for <see cref="ComputerRole.None"/>.</summary>
    public static string? ToMode(ComputerRole role) => role switch
    {
        ComputerRole.Host => "CampusHost",
        ComputerRole.Single => "SinglePc",
        ComputerRole.Counter => "Workstation",
        ComputerRole.None => null,
        _ => role.ToString()
    };

    /// <summary>Whether the role runs the server on this computer.</summary>
    public static bool RunsServer(ComputerRole role) =>
        role is ComputerRole.Host or ComputerRole.Single;
}

/// <summary>
/// What was found on the machine, independent of what the settings file says. Presence alone is enough; the
/// reader never reads the database password or any other secret.
/// </summary>
public sealed record HostTraces(
    bool HostSettings,
    bool DatabaseCluster,
    bool ServerService,
    bool DatabaseService,
    bool LegacyHostService,
    string? ServerUrls = null)
{
    /// <summary>True when anything campus-related is installed or stored.</summary>
    public bool Any => HostSettings || DatabaseCluster || ServerService || DatabaseService || LegacyHostService;

    /// <summary>
    /// What this computer looks like from the outside: a host when any campus trace exists, a single PC when that
    /// host is bound to localhost only. The caller still prefers a stored answer over this inference.
    /// </summary>
    public ComputerRole Role => !Any ? ComputerRole.None : LocalOnly(ServerUrls) ? ComputerRole.Single : ComputerRole.Host;

    /// <summary>True when a semicolon-separated URL list names only local-machine addresses.</summary>
    public static bool LocalOnly(string? urls) => !string.IsNullOrWhiteSpace(urls) &&
        urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .All(u => u.Contains("://localhost", StringComparison.OrdinalIgnoreCase) || u.Contains("://127.", StringComparison.Ordinal) || u.Contains("://[::1]", StringComparison.Ordinal));

    /// <summary>
    /// All flags false and no URLs, so Any is false and Role is None.
    /// </summary>
    public static HostTraces None { get; } = new(false, false, false, false, false);
}

/// <summary>
/// Reads the existing host traces from disk and the service manager through injectable access, without changing
/// anything.
/// </summary>
public sealed class HostTraceReader(string dataDir, string? installDir, Func<string, bool> serviceExists)
{
    /// <summary>The fixed machine-wide data directory.</summary>
    public static string DefaultDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraraRix");

    /// <summary>Presence-only traces: files and service queries, never a secret value.</summary>
    public HostTraces Read() => new(
        Exists(Path.Combine(dataDir, "host.json")),
        Exists(Path.Combine(dataDir, "pgdata", "PG_VERSION")) || Directory.Exists(Path.Combine(dataDir, "pgdata", "base")),
        Safe(() => serviceExists("DraraRixServer")),
        Safe(() => serviceExists("DraraRixDB")),
        Safe(() => serviceExists("DraraRixHost")),
        installDir is null ? null : Urls(Path.Combine(installDir, "server", "appsettings.Production.json")));

    /// <summary>
    /// An unreadable path counts as absent rather than failing the read.
    /// </summary>
    private static bool Exists(string file) { try { return File.Exists(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; } }
    /// <summary>
    /// A failing service query counts as no service, so Read never throws for these causes.
    /// </summary>
    private static bool Safe(Func<bool> ask) { try { return ask(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException) { return false; } }
    /// <summary>
    /// A missing file, bad JSON or a non-string Urls value gives null, which LocalOnly treats as
    /// not local-only, so the role becomes Host.
    /// </summary>
    private static string? Urls(string file) { try { return File.Exists(file) ? System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file))?["Urls"]?.GetValue<string>() : null; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException) { return null; } }
}

/// <summary>
/// The single answer to "what is this computer". <see cref="Role"/> is <see cref="ComputerRole.None"/> only
/// when nothing has been chosen and nothing is installed.
/// </summary>
public sealed record ResolvedRole(ComputerRole Role, RoleSource Source, string? HostAddress, ComputerRole Suggested, string Note);

public static class RoleResolver
{
    /// <summary>
    /// Precedence, highest first: <b>stored</b> role; an already present host (so a server updates as a
    /// classroom host even when <c>/MODE=Workstation</c> is passed for a machine on which a server is already
    /// installed, which never downgrades); then the <c>/MODE</c> (<paramref name="configured"/>) and <c>/HOST</c>
    /// (<paramref name="local"/>) suggestion.
    /// </summary>
    public static ResolvedRole Resolve(string? storedMode, string? storedHostAddress, HostTraces traces, string? configured = null, string? local = null)
    {
        // Unknown or blank spellings parse to None, so a bad stored value behaves like no
        // stored value.
        var stored = ComputerRoles.Parse(storedMode);
        var suggested = ComputerRoles.Parse(configured);

        if (stored != ComputerRole.None)
        {
            // A differing /MODE only changes the note; the stored role is always returned.
            var note = suggested != ComputerRole.None && suggested != stored
                ? $"This computer is {ComputerRoles.ToMode(stored)}; /MODE={ComputerRoles.ToMode(suggested)} is ignored (change the role in the app: Settings → This computer)."
                : "This computer is " + ComputerRoles.ToMode(stored) + " (stored).";
            // A host address is kept only for a stored Counter, blank becoming null; the
            // server roles never carry one.
            return new ResolvedRole(stored, RoleSource.Manual, stored == ComputerRole.Counter ? Blank(storedHostAddress) : null, stored, note);
        }

        // Any installed trace wins over /MODE and /HOST, so passing /MODE=Workstation on a machine
        // with a server never turns it into a counter computer.
        if (traces.Any) return new ResolvedRole(traces.Role, RoleSource.Detected, null, traces.Role, $"This computer already is a campus host ({Describe(traces)}): it stays {ComputerRoles.ToMode(traces.Role)}.");

        // /MODE=Workstation sets a role only with a non-blank /HOST; without it the result falls
        // through to None.
        if (suggested == ComputerRole.Counter)
        {
            var host = Blank(local);
            if (host != null) return new ResolvedRole(ComputerRole.Counter, RoleSource.Setup, host, suggested, "Counter computer of " + host + " (/MODE=Workstation /HOST).");
        }

        // Suggested is passed on even when none, so the role window can preselect it.
        return new ResolvedRole(ComputerRole.None, RoleSource.None, null, suggested,
            suggested == ComputerRole.None ? "No role yet: DraraRix asks how this computer is used when it first opens." : "No role yet: /MODE=" + ComputerRoles.ToMode(suggested) + " is suggested to the role window; nothing is set up at install time.");
    }

    /// <summary>
    /// Lists only the traces found, e.g. host.json and DraraRixDB give "host.json, DraraRixDB".
    /// </summary>
    private static string Describe(HostTraces t) => string.Join(", ", new[] { t.HostSettings ? "host.json" : null, t.DatabaseCluster ? "database cluster" : null, t.ServerService ? "DraraRixServer" : null, t.DatabaseService ? "DraraRixDB" : null, t.LegacyHostService ? "1.x DraraRixHost" : null }.Where(s => s != null));
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
