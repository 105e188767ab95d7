/*
 * Works out this computer's DraraRix role from HKLM registry values and host traces, and changes
 * that role by starting an elevated PowerShell setup script whose progress is polled from a status
 * file. RegistryRoleStore picks the install directory and passes the registry values, together
 * with the traces found, to RoleResolver. ElevatedProvisioner builds the script's command line,
 * starts it through the runas verb, and treats a run as successful only when the exit code is 0
 * and the last status read for this run is not failed. RoleEnvironment holds the store, LAN
 * discovery and provisioner, and creates the provisioner lazily. DecodedImages keeps up to 32
 * decoded data-URI bitmaps, evicting the least recently used under a lock.
 */
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Security;
using DraraRix.Client;
using DraraRix.Client.Discovery;
using DraraRix.Update.Roles;
using Microsoft.Win32;

namespace DraraRix.Desktop.Services;

public sealed record ComputerRoleInfo(
    ComputerRole Role,
    RoleSource Source,
    string? HostAddress,
    ComputerRole Suggested,
    string InstallDir);

// The machine’s DraraRix role is stored in the HKLM key the installer
// seeds; traces of an installed host on this machine are weighed with it,
// and the suggested role only counts when no role resolves.
public sealed class RegistryRoleStore : IComputerRoleStore
{
    /// <summary>
    /// Read under HKLM through the 64-bit registry view.
    /// </summary>
    private const string Key = @"Software\Fenrelia\DraraRix";

    /// <summary>
    /// The suggested role equals the resolved role unless resolution yields None; only then is
    /// SuggestedMode parsed. No configured or local role is passed to the resolver.
    /// </summary>
    public ComputerRoleInfo Read()
    {
        var installDir = Read("InstallDir");
        // A registry directory is used only if it is non-empty and exists on disk. For example,
        // "C:\Apps\DraraRix\" becomes "C:\Apps\DraraRix"; an empty or missing folder falls back to
        // DefaultInstallDir.
        var dir = installDir is { Length: > 0 } d && Directory.Exists(d)
            ? d.TrimEnd('\\')
            : DefaultInstallDir();
        HostTraces? traces = new HostTraceReader(HostTraceReader.DefaultDataDir, dir, ServiceExists).Read();
        var resolved = RoleResolver.Resolve(
            Read("Mode"), Read("HostAddress"), traces, configured: null, local: null);
        var suggested = resolved.Role == ComputerRole.None
            ? ComputerRoles.Parse(Read("SuggestedMode"))
            : resolved.Role;
        return new ComputerRoleInfo(resolved.Role, resolved.Source, resolved.HostAddress, suggested, dir);
    }

    /// <summary>
    /// Returns the parent of the app's base folder: "C:\X\app\" is trimmed to "C:\X\app" and gives
    /// "C:\X". If there is no parent, as at a drive root, it returns the base folder itself.
    /// </summary>
    public static string DefaultInstallDir() =>
        Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)) ?? AppContext.BaseDirectory;

    /// <summary>
    /// Returns the trimmed string value, or null when the key or value is absent, the value is not
    /// a string, or access or IO fails.
    /// </summary>
    private static string? Read(string name)
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(Key);
            return (key?.GetValue(name) as string)?.Trim();
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Checks only that the service's registry key exists, not that the service runs; exceptions
    /// are not caught here.
    /// </summary>
    private static bool ServiceExists(string name)
    {
        // Services is not under the 32-bit WOW64 view.
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var service = hive.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
        return service is not null;
    }
}

public sealed record ProvisionRequest(
    ComputerRole Role,
    string? HostAddress = null,
    string? InstallId = null,
    bool RetireHost = false);

public sealed record ProvisionOutcome(
    bool Ok,
    bool Declined,
    string? Error,
    int? HttpPort,
    string? LogDir,
    string? LogFile);

// Runs setup-campus.ps1 elevated. Windows cannot attach a consent dialog to
// an already-running desktop process, so each change is its own process and
// every outcome lands next to the script’s own logs.
public sealed class ElevatedProvisioner(string installDir) : IRoleProvisioner
{
    /// <summary>
    /// Also the fallback log folder for every outcome whose status gives none.
    /// </summary>
    public string LogDir { get; } = Path.Combine(HostTraceReader.DefaultDataDir, "logs");

    public async Task<ProvisionOutcome> RunAsync(
        ProvisionRequest request,
        IProgress<ProvisionStatus> progress,
        CancellationToken ct = default)
    {
        var script = Path.Combine(installDir, "scripts", "setup-campus.ps1");
        if (!File.Exists(script))
            return new ProvisionOutcome(false, false,
                "DraraRix’s setup files are missing on this computer. Run the DraraRix installer again.",
                null, LogDir, null);

        var mode = ComputerRoles.ToMode(request.Role)
            ?? throw new ArgumentException("Choose a role.", nameof(request));
        // The run id goes both to the script and to ProvisionStatus.TryRead, because the same
        // status file path is shared by every run.
        var runId = Guid.NewGuid().ToString("N");
        var statusFile = Path.Combine(LogDir, "role-status.json");

        var args = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\" -Mode {mode} -InstallDir \"{installDir}\" -StatusFile \"{statusFile}\" -RunId {runId}";
        // The host address, install id and retire flag are passed only for the Client role. The
        // install id is appended unquoted, and only when it parses as a GUID.
        if (request.Role == ComputerRole.Client)
        {
            args += " -HostAddress \"" + Quote(request.HostAddress) + "\"";
            if (request.InstallId is { Length: > 0 } inst && Guid.TryParse(inst, out _))
                args += " -InstallId " + inst;
            if (request.RetireHost) args += " -RetireHost";
        }

        Process? process;
        try
        {
            // The runas verb needs UseShellExecute, so the script's output cannot be redirected;
            // the status file is the only channel back.
            process = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
                args)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 is the Win32 ERROR_CANCELLED code that appears when the consent prompt is
            // refused. This is the only path that sets Declined.
            return new ProvisionOutcome(false, true,
                "Windows did not get permission, so nothing was changed. Press Try again and choose Yes when Windows asks.",
                null, LogDir, null);
        }
        catch (Win32Exception ex)
        {
            return new ProvisionOutcome(false, false,
                "Windows could not start DraraRix’s setup (" + ex.Message + ").",
                null, LogDir, null);
        }

        // With shell execute, Process.Start can return null without throwing.
        if (process is null)
            return new ProvisionOutcome(false, false,
                "Windows could not start DraraRix’s setup. Restart the computer and try again.",
                null, LogDir, null);

        using (process)
        {
            ProvisionStatus? last = null;
            // Reports a status only when it differs, by ==, from the last one reported.
            void Drain()
            {
                var s = ProvisionStatus.TryRead(statusFile, runId);
                if (s is null || s == last) return;
                last = s;
                progress.Report(s);
            }

            // Polls every 400 ms. Cancelling only ends the polling, not the elevated process, and
            // the wait below ignores the token, so this method still returns only after the script
            // exits.
            while (!process.HasExited)
            {
                Drain();
                try { await Task.Delay(400, ct); }
                catch (OperationCanceledException) { break; }
            }

            await process.WaitForExitAsync(CancellationToken.None);
            Drain(); // the last status the script writes before exiting is the one to honor

            // Exit code 0 is never confirmation on its own: UAC closing, a
            // failure before the first attempt, or a script exiting without
            // the ok status it writes right before exiting 0 is failure.
            var code = process.ExitCode;
            // The HTTP port and log file come from the script's final status.
            if (code == 0 && last is { Failed: false })
                return new ProvisionOutcome(true, false, null,
                    last.HttpPort, last.LogDir ?? LogDir, last.LogFile);

            var declined = false;
            // Uses the script's failure message when it has a non-empty one. Otherwise exit code 1
            // produces "Setting up this computer did not finish (code 1)."
            return new ProvisionOutcome(false, declined,
                last is { Failed: true, Message: { Length: > 0 } m } ? m : $"Setting up this computer did not finish (code {code}).",
                last?.HttpPort, last?.LogDir ?? LogDir, last?.LogFile);
        }
    }

    /// <summary>
    /// Removes every double quote and backslash, so the value cannot end its quoted argument early.
    /// </summary>
    private static string Quote(string? s) =>
        (s ?? "").Replace("\"", "", StringComparison.Ordinal).Replace("\\", "", StringComparison.Ordinal);
}

// What Computer settings needs, injectable for tests: the machine’s
// resolved role, the LAN for choosing a host, and how a role change runs.
public sealed class RoleEnvironment
{
    /// <summary>
    /// Defaults use the real registry and LAN; the setters allow replacements.
    /// </summary>
    public IComputerRoleStore Store { get; set; } = new RegistryRoleStore();
    public LanDiscovery Discovery { get; set; } = LanDiscovery.ForThisComputer(new HttpHelloProbe());
    public IRoleProvisioner? Provisioner { get; set; }
    public bool Pretend { get; set; }

    /// <summary>
    /// The first call creates and caches the provisioner. Later calls return that same instance,
    /// even when info.InstallDir differs.
    /// </summary>
    public IRoleProvisioner ProvisionerFor(ComputerRoleInfo info) =>
        Provisioner ??= new ElevatedProvisioner(info.InstallDir);
}

public static class DecodedImages
{
    /// <summary>
    /// The 33rd distinct image evicts the least recently used one.
    /// </summary>
    private const int Capacity = 32;
    /// <summary>
    /// Map finds a node in Order, whose front is the most recently used entry.
    /// </summary>
    private static readonly Dictionary<string, LinkedListNode<(string Key, System.Windows.Media.Imaging.BitmapSource Value)>> Map = new(StringComparer.Ordinal);
    private static readonly LinkedList<(string Key, System.Windows.Media.Imaging.BitmapSource Value)> Order = new();
    private static readonly System.Threading.Lock Gate = new();

    public static System.Windows.Media.Imaging.BitmapSource? FromDataUri(string? uri)
    {
        if (string.IsNullOrEmpty(uri) || !uri.StartsWith("data:", StringComparison.Ordinal)) return null;
        lock (Gate)
        {
            // A hit moves its node to the front.
            if (Map.TryGetValue(uri, out var hit)) { Order.Remove(hit); Order.AddFirst(hit); return hit.Value.Value; }
        }

        // Decoding the same bytes on every refresh would burn the CPU for
        // frames that render the same. One image, at most one decode, with
        // the bytes loaded up front rather than held as a stream.
        System.Windows.Media.Imaging.BitmapSource source;
        try
        {
            // Everything after the first comma is decoded as base64; the header before it is not
            // inspected.
            var comma = uri.IndexOf(',');
            if (comma < 0) return null;
            var bytes = Convert.FromBase64String(uri[(comma + 1)..]);
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit. Freeze then lets the bitmap be used
            // from any thread.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(bytes);
            image.EndInit();
            image.Freeze();
            source = image;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or IOException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
        // Decoding happens outside the lock, so two callers can decode the same URI at once. The
        // first to insert is cached, and the other returns its own uncached bitmap.
        lock (Gate)
        {
            if (!Map.ContainsKey(uri))
            {
                Map[uri] = Order.AddFirst((uri, source));
                while (Order.Count > Capacity) { Map.Remove(Order.Last!.Value.Key); Order.RemoveLast(); }
            }
        }
        return source;
    }
}
