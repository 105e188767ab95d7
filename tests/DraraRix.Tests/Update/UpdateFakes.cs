/*
 * FakeHost implements every interface the update engine takes, and Environment puts itself into
 * each of those slots, using the real cloud release channel and update paths under its own folder.
 * State changes here are what the tests observe: RunAsync records each command in Ran and changes
 * Installed, StatusAsync reports Installed back, and Info appends to Lines. Delay moves the clock
 * forward without waiting. Dispose deletes the temporary folder.
 */
using DraraRix.Update;
using DraraRix.Update.Signing;

namespace DraraRix.Tests.Update;

/// <summary>
/// A host computer in a temporary folder: in-test implementations of the engine's interfaces, the
/// real release channel, and release keys made by the test.
/// </summary>
public sealed class FakeHost : IUpdateClock, IHostSource, ICampusAgent, IProcessRunner, IInstallation,
    IUpdateLog, IServiceControl, IAppPresence, IRollbackStore, IDiskSpace, IUpdateLock, IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("drararix-update-").FullName;
    public readonly byte[] Seed = ReleaseSigner.NewSeed();
    /// <summary>
    /// This is a fixed starting time, and only Delay moves it forward.
    /// </summary>
    public DateTimeOffset Now { get; set; } = new(2026, 12, 1, 14, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// This starts equal to ServiceVersion in Environment; RunAsync replaces it.
    /// </summary>
    public string Installed = "1.3.0";
    public readonly List<string> Ran = [];
    public readonly List<string> Lines = [];

    /// <summary>
    /// Keys come from this host's Seed, so releases signed with Seed verify. Paths depend only on
    /// Dir, so Environment("") gives the same SharedSetup path as the environment the engine used.
    /// </summary>
    public UpdateEnvironment Environment(string cloudUrl) => new()
    {
        Clock = this, Channel = new DraraRix.Update.Http.CloudReleaseChannel(new HttpClient()), Host = this, Agent = this,
        Processes = this, Service = this, Presence = this, Installation = this, Disk = this, Lock = this,
        Rollback = this, Log = this, Paths = new UpdatePaths(Path.Combine(Dir, "updates")), ServiceVersion = "1.3.0",
        Keys = ReleaseKeys.From(Convert.ToBase64String(ReleaseSigner.PublicKeyOf(Seed))),
        Options = UpdateOptions.Default with { CloudUrl = cloudUrl },
    };

    /// <summary>
    /// The clock advances by the requested delay at once, so no test actually waits.
    /// </summary>
    public Task Delay(TimeSpan delay, CancellationToken ct) { Now += delay; return Task.CompletedTask; }

    /// <summary>
    /// These three members throw NotSupportedException if they are ever called.
    /// </summary>
    public Task<SharedRelease?> ReleaseAsync(string server, string fingerprint, CancellationToken ct) => throw new NotSupportedException();
    public Task<DownloadResponse> OpenDownloadAsync(string server, string fingerprint, string version, long offset, CancellationToken ct) => throw new NotSupportedException();
    public Task ReportAsync(string server, string fingerprint, UpdateReport report, CancellationToken ct) => throw new NotSupportedException();

    /// <summary>
    /// ServerVersion follows Installed, so after RunAsync this reports the version the setup
    /// installed.
    /// </summary>
    public Task<AgentStatus?> StatusAsync(CancellationToken ct) => Task.FromResult<AgentStatus?>(new AgentStatus
    {
        ServerVersion = Installed, DatabaseOk = true, LicenceToken = "token", DeviceFingerprint = new string('a', 64),
    });
    public Task<BackupResult> BackupAsync(string forVersion, CancellationToken ct) => Task.FromResult(new BackupResult { File = "before-" + forVersion });
    public Task<IReadOnlyList<UpdateReport>> CounterReportsAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<UpdateReport>>([]);

    /// <summary>The setup "installs" the version it is named after.</summary>
    public Task<int?> RunAsync(string fileName, string arguments, TimeSpan timeout, CancellationToken ct)
    {
        Ran.Add(fileName + " " + arguments);
        // The version is the last dash-separated part of the name without its extension: for a
        // name like x-1.4.0.exe, this gives 1.4.0.
        Installed = Path.GetFileNameWithoutExtension(fileName).Split('-')[^1];
        return Task.FromResult<int?>(0);
    }

    public string InstallDirectory => Path.Combine(Dir, "install");
    public string Mode => "CampusHost";
    public string? InstalledVersion() => Installed;
    public string? HostServer() => null;
    /// <summary>
    /// Lines is locked so that concurrent calls do not corrupt the list.
    /// </summary>
    public void Info(string message) { lock (Lines) Lines.Add(message); }
    public bool PrepareSelfReplace() => true;
    public void UndoSelfReplace() { }
    public void RestartService() => Info("restart");
    public bool IsAppRunning() => false;
    public Task SnapshotAsync(string version, bool includeServer, CancellationToken ct) => Task.CompletedTask;
    public bool Has(string version) => false;
    public Task RestoreAsync(string version, bool includeServer, CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// This always reports a very large amount of free space, whatever path is given.
    /// </summary>
    public long FreeBytes(string path) => long.MaxValue / 2;
    /// <summary>
    /// A new disposable is returned on each call, never null.
    /// </summary>
    public IDisposable? Acquire() => new MemoryStream();

    public void Dispose() => Directory.Delete(Dir, recursive: true);
}
