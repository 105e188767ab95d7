using DraraRix.Update.Integrity;

namespace DraraRix.Server.Workers;

/// <summary>
/// Re-verifies the server's own files through the <see cref="IntegrityMonitor"/>
/// every few hours and logs the outcome. A locked result is logged as an
/// error, so it shows up in the server's own log.
/// </summary>
public sealed class IntegrityWorker : BackgroundService
{
    private readonly IntegrityMonitor _monitor;
    private readonly ILogger<IntegrityWorker> _log;

    public IntegrityWorker(IntegrityMonitor monitor, ILogger<IntegrityWorker> log)
    {
        _monitor = monitor;
        _log = log;
    }

    /// <summary>
    /// Only the stored result is logged at start. The first real check here happens after one full
    /// interval, six hours.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Log whatever result is current at start, then check on a timer.
        Log(_monitor.Current);

        using PeriodicTimer timer = new(IntegrityMonitor.Every);
        // Cancellation on shutdown makes WaitForNextTickAsync throw, which ends the loop.
        while (await timer.WaitForNextTickAsync(ct))
        {
            // CheckNow hashes every installed file. That is real work, so it
            // runs on the thread pool.
            IntegrityResult result = await Task.Run(_monitor.CheckNow, ct);
            Log(result);
        }
    }

    private void Log(IntegrityResult r)
    {
        // Locked results list every changed file in one entry, joined with "; ".
        if (r.Locked)
            _log.LogError("Integrity: LOCKED ({Code}) {Reason} {Changed}",
                r.ReasonCode, r.Reason, string.Join("; ", r.Changed));
        else
            _log.LogInformation("Integrity: {Status}, {Files} files of DraraRix {Version}.",
                r.Status, r.Files, r.Version);
    }
}
