using System.Diagnostics;

namespace DraraRix.Update.Agent;

/// <summary>The machine's own clock, in local time (the night window is local).</summary>
public sealed class SystemClock : IUpdateClock
{
    public DateTimeOffset Now => DateTimeOffset.Now;
    public Task Delay(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);
}

/// <summary>Free space on the drive (on Linux, the deepest mount point) that holds a path.</summary>
public sealed class DriveSpace : IDiskSpace
{
    public long FreeBytes(string path)
    {
        string full = Path.GetFullPath(path);
        DriveInfo? drive = DriveInfo.GetDrives()
            .Where(d => full.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
            .MaxBy(d => d.RootDirectory.FullName.Length);
        // A drive that cannot be asked does not stop a download; the write fails by itself if full.
        try { return drive?.AvailableFreeSpace ?? long.MaxValue; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return long.MaxValue; }
    }
}

/// <summary>A lock file held open without sharing; a second holder gets null at once.</summary>
public sealed class FileUpdateLock(string file) : IUpdateLock
{
    public IDisposable? Acquire()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            return new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException) { return null; }
    }
}

/// <summary>Starts a program and waits for its exit code, null when it outlives the timeout.</summary>
public sealed class ProcessRunner : IProcessRunner
{
    public async Task<int?> RunAsync(string fileName, string arguments, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false })
            ?? throw new InvalidOperationException("Could not start " + fileName + ".");
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            return process.ExitCode;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return null; }
    }
}

/// <summary>The update log: the console (or the service's event log) and logs/update.log.</summary>
public sealed class AgentLog(ILogger logger, string file) : IUpdateLog
{
    private readonly object _gate = new();

    public void Info(string message)
    {
        logger.LogInformation("{Message}", message);
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.AppendAllText(file, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {message}{Environment.NewLine}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>Whether the desktop program (DraraRix.exe) runs on this computer.</summary>
public sealed class DesktopPresence : IAppPresence
{
    public bool IsAppRunning()
    {
        Process[] found = Process.GetProcessesByName("DraraRix");
        foreach (Process p in found) p.Dispose();
        return found.Length > 0;
    }
}

/// <summary>
/// Copies of an installed version under the rollback folder: the desktop, and with the server its
/// campus server and database programs. A copy counts only once it is complete.
/// </summary>
public sealed class FolderRollbackStore(string installDirectory, string rollbackDirectory) : IRollbackStore
{
    private const string Complete = "complete";

    private static string[] Trees(bool includeServer) => includeServer ? ["desktop", "server", "pgsql/bin"] : ["desktop"];

    public Task SnapshotAsync(string version, bool includeServer, CancellationToken cancellationToken) => Task.Run(() =>
    {
        string copy = Path.Combine(rollbackDirectory, version);
        if (Directory.Exists(copy)) Directory.Delete(copy, recursive: true);
        foreach (string tree in Trees(includeServer))
            CopyTree(Path.Combine(installDirectory, tree), Path.Combine(copy, tree), cancellationToken);
        File.WriteAllText(Path.Combine(copy, Complete), includeServer ? "server" : "desktop");
        // Only the newest copy is kept: a rollback goes back one version.
        foreach (string other in Directory.EnumerateDirectories(rollbackDirectory).Where(d => Path.GetFileName(d) != version))
            Directory.Delete(other, recursive: true);
    }, cancellationToken);

    public bool Has(string version) => File.Exists(Path.Combine(rollbackDirectory, version, Complete));

    public Task RestoreAsync(string version, bool includeServer, CancellationToken cancellationToken) => Task.Run(() =>
    {
        string copy = Path.Combine(rollbackDirectory, version);
        foreach (string tree in Trees(includeServer))
        {
            string target = Path.Combine(installDirectory, tree);
            // Files the newer version added go too.
            if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
            CopyTree(Path.Combine(copy, tree), target, cancellationToken);
        }
    }, cancellationToken);

    private static void CopyTree(string from, string to, CancellationToken ct)
    {
        if (!Directory.Exists(from)) return;
        foreach (string file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }
}
