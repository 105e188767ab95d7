using DraraRix.Core.Data;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace DraraRix.Server.Workers;

// What the screens may ask the workers to do, and how they learn it is done. Kept tiny and
// in one place.
public sealed class WorkerSignals
{
    // Only one reconcile may run at a time: the button and the timer must
    // not modify the same synchronized projections concurrently.
    public SemaphoreSlim SyncGate { get; } = new(1, 1);

    // Same idea for sending: the worker and the Settings button must never dial the gateway with
    // the same queued rows and send a fee reminder twice.
    public SemaphoreSlim SendGate { get; } = new(1, 1);

    // Completed the moment someone presses "send now", and replaced with a fresh one after each
    // pass — which is what lets an idle worker wake up at once instead of after its delay.
    private TaskCompletionSource _send = NewSignal();
    /// <summary>
    /// TrySetResult is a no-op on a signal that is already completed, so several presses before the
    /// next wait count as one wake-up.
    /// </summary>
    public void NudgeSender() => _send.TrySetResult();

    // Returns after the next nudge, or max — whichever comes first.
    internal async Task WaitSendAsync(TimeSpan max, CancellationToken ct)
    {
        // The task is taken before waiting, so the check below looks at the same signal this wait
        // used, even if another one has been installed since.
        Task t = _send.Task;
        // WhenAny does not throw when the delay is cancelled. Cancellation ends the caller's loop
        // through its own token check.
        await Task.WhenAny(t, Task.Delay(max, ct));
        // A signal already seen is retired; one that arrives after this point wakes the next wait.
        if (t.IsCompleted) _send = NewSignal();
    }

    /// <summary>
    /// Continuations of the waiter do not run inline on the thread of the request that pressed the
    /// button.
    /// </summary>
    private static TaskCompletionSource NewSignal()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);
}

// The other side of a cloud campus: one campus up the cord, checked on an interval. In another
// edition, or with no connection string, it stops — so a standalone campus runs exactly as before.
public sealed class SyncWorker(IServiceProvider sp, DraraRix.Server.Api.CampusOpsOptions o,
    WorkerSignals signals, ILogger<SyncWorker> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The edition must be exactly "campus" (ordinal, case-sensitive). Returning here ends this
        // worker for the life of the process.
        if (o.Edition != "campus" || string.IsNullOrWhiteSpace(o.PlatformConnection))
        {
            log.LogInformation("Cloud sync is off (edition {Edition}, platform connection {Set}).",
                o.Edition, !string.IsNullOrWhiteSpace(o.PlatformConnection));
            return;
        }
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(Math.Max(10, o.SyncIntervalSeconds)));
        // do/while makes the first reconcile run at start-up rather than one interval later. The
        // interval is never below 10 seconds, so a setting of 3 means every 10.
        do
        {
            // No internet is the common case, so a failure is one short log
            // line and a wait — never a crash, and never a reason to give up until the next tick.
            // "Sync now" also holds this gate, so the two never reconcile a campus at the same time.
            if (!await signals.SyncGate.WaitAsync(0, ct)) continue;
            try
            {
                foreach (var r in await DraraRix.Server.Api.CampusOps.Sync(sp).RunAsync(null, false, ct))
                    if (r.Error != null)
                        log.LogWarning("Sync for campus {Campus}: {Error}", r.CampusId, r.Error);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { log.LogError(ex, "Sync run failed"); }
            finally { signals.SyncGate.Release(); }
        }
        while (await timer.WaitForNextTickAsync(ct));
    }
}

// Sends what the reminder worker has queued — to the cloud in cloud mode, straight out of this
// campus in self-connect mode.
public sealed class MessageWorker(DraraRix.Server.Api.PlatformDb platform,
    DraraRix.Core.Sync.IOutboundHttp http, DraraRix.Server.Api.CampusOpsOptions o,
    WorkerSignals signals, ILogger<MessageWorker> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        NpgsqlDataSource? source = platform.Source; // null when there's no database to send from
        // Without a database the worker exits once and never retries until the process restarts.
        if (source == null) return;
        while (!ct.IsCancellationRequested)
        {
            // One pass at a time: a second one would only send the same rows twice.
            if (await signals.SendGate.WaitAsync(0, ct))
            {
                try
                {
                    await using var pdb = await CampusSession.OpenAsync(source, ct);
                    var result = await new DraraRix.Core.Messaging.Sender(pdb,
                        new DraraRix.Core.Messaging.Gateways(http)).RunAsync(null, 200, ct);
                    // Empty passes write nothing, so an idle campus does not fill the log every
                    // interval.
                    if (result.Sent + result.Failed + result.Held + result.Retry > 0)
                        log.LogInformation("Messages: {Sent} sent, {Failed} failed, {Held} held, " +
                            "{Retry} to retry", result.Sent, result.Failed, result.Held, result.Retry);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { log.LogError(ex, "Message sender failed"); }
                finally { signals.SendGate.Release(); }
            }
            // Waiting for the signal rather than out the whole interval: a nudge wakes the
            // worker at once.
            await signals.WaitSendAsync(TimeSpan.FromSeconds(Math.Max(10, o.SyncIntervalSeconds)), ct);
        }
    }
}
