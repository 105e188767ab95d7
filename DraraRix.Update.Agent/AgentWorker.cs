using System.Reflection;
using System.Security.Cryptography;

using DraraRix.Update.Http;
using DraraRix.Update.Signing;
using DraraRix.Update.Stubs;

namespace DraraRix.Update.Agent;

/// <summary>
/// Builds the update engine from the real classes and runs it: recovery once, then a tick whenever
/// work is due or a minute has passed, while the pipe answers the desktop.
/// </summary>
public sealed class AgentWorker(IConfiguration settings, ILogger<AgentWorker> logger) : BackgroundService
{
    /// <summary>The longest wait between two ticks when nothing wakes the engine.</summary>
    public static readonly TimeSpan TickEvery = TimeSpan.FromMinutes(1);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var paths = settings["Agent:Root"] is { Length: > 0 } root ? new UpdatePaths(Path.GetFullPath(root)) : UpdatePaths.ForMachine();
        Directory.CreateDirectory(paths.Root);
        EnsureAgentKey(paths.AgentKeyFile);

        var log = new AgentLog(logger, Path.Combine(paths.Logs, "update.log"));
        var installation = new SettingsInstallation(settings.GetSection("Installation"));
        var http = new HttpClient();
        string server = settings["Agent:Server"] ?? "";
        var environment = new UpdateEnvironment
        {
            Clock = new SystemClock(),
            Channel = new CloudReleaseChannel(http),
            Host = new HostReleaseSource(http),
            Agent = new LocalCampusAgent(http, server, () => ReadKey(paths.AgentKeyFile)),
            Processes = new ProcessRunner(),
            Service = new RecordingServiceControl(log),
            Presence = new DesktopPresence(),
            Installation = installation,
            Disk = new DriveSpace(),
            Lock = new FileUpdateLock(Path.Combine(paths.Root, "update.lock")),
            Rollback = new FolderRollbackStore(installation.InstallDirectory, paths.Rollback),
            Log = log,
            Keys = ReleaseKeys.Compiled,
            Paths = paths,
            // update.json's values (config.json under the root) go over the agent's settings.
            Options = UpdateOptions.Default.With(settings.GetSection("Update").Get<UpdateConfig>()).With(UpdateConfig.Read(paths.ConfigFile)),
            ServiceVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0",
        };
        var engine = new UpdateEngine(environment);
        var pipe = new UpdatePipeServer(engine, installation.InstallDirectory, paths.SplashExe, UpdatePipeServer.ClientImage);
        log.Info($"DraraRix update agent {environment.ServiceVersion} started: state in {paths.Root}, role {engine.Role}, pipe {Pipe.UpdatePipeProtocol.PipeName}.");

        Task serving = pipe.RunAsync(ct);
        try
        {
            await engine.RecoverAsync(ct);
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await engine.TickAsync(ct);
                    var status = engine.Status();
                    logger.LogInformation("Tick: role {Role}, installed {Installed}, last check {LastCheck}, {Problem}",
                        status.Role, status.InstalledVersion ?? "unknown", status.LastCheck?.ToString("u") ?? "never", status.Problem ?? "no problem");
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // One failed pass must not stop the service; the next tick tries again.
                    log.Info("The update pass failed: " + error.Message);
                }
                await engine.WaitForWorkAsync(TickEvery, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        await serving;
    }

    /// <summary>
    /// The campus server's updates/agent routes answer only a caller holding this key, so it is
    /// made once, at random, when missing.
    /// </summary>
    public static void EnsureAgentKey(string file)
    {
        if (ReadKey(file) is { Length: >= 32 }) return;
        AtomicFile.WriteAllText(file, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
    }

    private static string? ReadKey(string file)
    {
        try { return File.Exists(file) ? File.ReadAllText(file).Trim() : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
