namespace DraraRix.Update;

/// <summary>Zegar procedury aktualizacji.</summary>
public interface IUpdateClock
{
    DateTimeOffset Now { get; }
    /// <summary>
    /// Waiting goes through the clock so schedules can be driven without real time passing.
    /// </summary>
    Task Delay(TimeSpan delay, CancellationToken cancellationToken);
}

/// <summary>Plik zamka: dwie procedury nie piszą naraz; bez czekania — bieżąca dokańcza.</summary>
public interface IUpdateLock
{
    /// <summary>Zwraca zamek albo null, gdy procedura już biegnie.</summary>
    IDisposable? Acquire();
}

/// <summary>Rozmowa z serwerem Chmury ({ data } / { error }).</summary>
public interface IReleaseChannel
{
    Task<CheckAnswer?> CheckAsync(string cloudUrl, CheckRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Completes without a value; a failed report surfaces only as an exception.
    /// </summary>
    Task ReportAsync(string cloudUrl, ReportRequest report, CancellationToken cancellationToken);
    /// <summary>Biegnie od <paramref name="offset"/> bajta, o ile serwer przyjmuje zakres.</summary>
    Task<DownloadResponse> OpenDownloadAsync(string url, long offset, CancellationToken cancellationToken);
}

/// <summary>Rozmowa z serwerem szkolnym, wystawiającym to samo Wydanie; komputer przedstawia się
/// nagłówkiem X-DraraRix-Device.</summary>
public interface IHostSource
{
    Task<SharedRelease?> ReleaseAsync(string server, string fingerprint, CancellationToken cancellationToken);
    /// <summary>Plik bierze się z tego samego hosta.</summary>
    Task<DownloadResponse> OpenDownloadAsync(string server, string fingerprint, string version, long offset, CancellationToken cancellationToken);
    Task ReportAsync(string server, string fingerprint, UpdateReport report, CancellationToken cancellationToken);
}

public interface IProcessRunner
{
    /// <returns>Kod wyjścia procesu albo null.</returns>
    Task<int?> RunAsync(string fileName, string arguments, TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>Dostęp na prawach systemu do rozpoznania trybu instalacji.</summary>
public interface IInstallation
{
    string InstallDirectory { get; }
    string Mode { get; }
    string? InstalledVersion();
    string? HostServer();
}

public interface IUpdateLog { void Info(string message); }

/// <summary>Zatrzymanie, dobijka, start, cofnięcie podmiany własnego pliku.</summary>
public interface IServiceControl
{
    /// <returns>Czy pliki usługi puściły swoją obsadę (dobijka zadziałała).</returns>
    bool PrepareSelfReplace();
    void UndoSelfReplace();
    void RestartService();
}

public interface ICampusAgent
{
    /// <summary>Null: brak łączności z serwerem szkolnym.</summary>
    Task<AgentStatus?> StatusAsync(CancellationToken cancellationToken);
    /// <summary>Serwer robi kopię katalogu na swojej maszynie.</summary>
    Task<BackupResult> BackupAsync(string forVersion, CancellationToken cancellationToken);
    Task<IReadOnlyList<UpdateReport>> CounterReportsAsync(CancellationToken cancellationToken);
}

/// <summary>Albo można podmienić pliki w tle, albo trzeba stać pod uwagą człowieka.</summary>
public interface IAppPresence { bool IsAppRunning(); }

/// <summary>Kopie wersji, do których można się wycofać.</summary>
public interface IRollbackStore
{
    /// <summary>
    /// includeServer must match on restore, otherwise a restore would leave server files from
    /// another version.
    /// </summary>
    Task SnapshotAsync(string version, bool includeServer, CancellationToken cancellationToken);
    bool Has(string version);
    Task RestoreAsync(string version, bool includeServer, CancellationToken cancellationToken);
}

/// <summary>Wolne miejsce na dysku.</summary>
public interface IDiskSpace { long FreeBytes(string path); }
