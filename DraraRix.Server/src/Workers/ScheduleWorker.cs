using System.Globalization;
using DraraRix.Core;
using DraraRix.Core.Backups;
using DraraRix.Core.Data;
using DraraRix.Core.Sync;
using DraraRix.Server.Api;

namespace DraraRix.Server.Workers;

/// <summary>
/// The in-process schedule: the jobs that must run at a fixed time of day on
/// the campus server. With a platform connection these are the diary-deadline
/// digest and the pruning of the platform mirror's deletions. The nightly
/// backup runs at the configured BackupAt.
/// </summary>
public sealed class ScheduleWorker(IServiceProvider sp, PlatformDb platform, CampusOpsOptions o, ILogger<ScheduleWorker> log)
    : BackgroundService
{
    /// <summary>The local date on which each job was last done.</summary>
    private readonly Dictionary<string, DateOnly> _done = [];

    /// <summary>
    /// Jobs are checked every 30 seconds, so a job starts within about half a minute of its time.
    /// The first pass runs at once, before the first tick.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(30));

        // On start, if today's moment has already passed, treat the job as
        // done. Running a deadline digest or a backup at 2 pm because the
        // office's computer was re-imaged at midday would be worse than
        // missing them.
        DateTimeOffset started = Clock.KarachiNow();
        // The day and time come from Karachi local time, not the server's zone, so the start-up
        // marks and the loop compare like with like.
        DateOnly startDay = DateOnly.FromDateTime(started.DateTime);
        TimeOnly startTime = TimeOnly.FromDateTime(started.DateTime);
        if (startTime >= new TimeOnly(16, 0)) _done["diary"] = startDay;
        if (startTime >= new TimeOnly(3, 40)) _done["mirror-prune"] = startDay;
        // If BackupAt does not parse, nothing is marked here, and the loop below never schedules a
        // backup either.
        if (TimeOnly.TryParse(o.BackupAt, CultureInfo.InvariantCulture, out TimeOnly earlyBackup) && startTime >= earlyBackup) _done["backup"] = startDay;

        do
        {
            DateTimeOffset local = Clock.KarachiNow();
            DateOnly today = DateOnly.FromDateTime(local.DateTime);
            TimeOnly now = TimeOnly.FromDateTime(local.DateTime);

            if (platform.Source is not null)
            {
                // The diary digest: 16:00 local.
                TimeOnly digest = new(16, 0);

                // Once marks the job done before it runs it. If the digest fails, it is not
                // retried that day.
                await Once("diary", today, now, digest, async () =>
                {
                    foreach ((Guid campusId, int queued) in await CampusOps.Sync(sp).DiaryDigestAsync(today, ct))
                        log.LogInformation("Diary digest for campus {Campus}: {Queued} queued", campusId, queued);
                }, until: new TimeOnly(17, 0));   // after 5 pm a late restart doesn't backdate a notice to a stale deadline

                // The mirror's retained deletions are pruned once a day. A
                // deletion that was never pruned would keep coming back as a
                // delta forever.
                await Once("mirror-prune", today, now, new TimeOnly(3, 40), async () =>
                {
                    // A fresh session is opened for each prune and disposed when the prune ends.
                    // Nothing is held across ticks.
                    await using CampusSession pdb = await CampusSession.OpenAsync(platform.Source!, ct);
                    await new Mirror(pdb).PruneDeletionsAsync();
                });
            }

            // BackupAt is parsed again on every tick with the invariant culture. An unparsable
            // value silently disables the nightly backup.
            if (TimeOnly.TryParse(o.BackupAt, CultureInfo.InvariantCulture, out TimeOnly backupAt))
                await Once("backup", today, now, backupAt, async () =>
                {
                    // Skipped if a nightly backup already exists for this
                    // Karachi calendar day.
                    BackupService svc = CampusOps.Backups(sp);
                    IReadOnlyList<BackupService.Backup> recent = svc.List();
                    // A backup whose Created does not parse is ignored here. Its UTC instant is
                    // moved to Karachi before the day is compared, so a backup made at 21:00 UTC
                    // counts for the next local day.
                    if (recent.Any(b => b.Reason == "nightly"
                        && DateTimeOffset.TryParse(b.Created, CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTimeOffset t)
                        && DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(t, Clock.Karachi).DateTime) == today)) return;

                    BackupService.Backup b = await svc.RunAsync("nightly", ct);
                    log.LogInformation("Nightly backup {File} ({Size} bytes)", b.Name, b.SizeBytes);
                });
        }
        while (await timer.WaitForNextTickAsync(ct));
    }

    /// <summary>Runs <paramref name="work"/> once each local day, at or after
    /// its time of day. A late start therefore still does today's job, once.
    /// It is never run at or after <paramref name="until"/>.</summary>
    private async Task Once(string job, DateOnly today, TimeOnly now, TimeOnly at, Func<Task> work, TimeOnly? until = null)
    {
        // The job is skipped before its time, at or after the cutoff, or when it has already been
        // marked for today. A job never marked gets default(DateOnly), which never equals a real
        // today.
        if (now < at || (until is { } u && now >= u) || _done.GetValueOrDefault(job) == today) return;
        // The job is marked before the await, so a slow or failing run is not started again on the
        // next tick.
        _done[job] = today;
        // A failure is logged and swallowed, so one broken job never stops the loop. Cancellation
        // still propagates and ends the worker.
        try { await work(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogError(ex, "Scheduled job {Job} failed", job);
        }
    }
}
