using DraraRix.Core;
using DraraRix.Core.Data;
using DraraRix.Core.Licensing;
using DraraRix.Core.Sync;
using DraraRix.Server.Api;

namespace DraraRix.Server.Workers;

/// <summary>
/// Keeps a campus install's licence current. It logs the computer's
/// fingerprint and request code, so an office can tell support which computer
/// is asking. It warns when the system clock has been set back, and it renews
/// the stored licence from the platform once the licence is due.
/// <see cref="RunOnceAsync"/> can also be called directly; the shared
/// <see cref="Gate"/> keeps runs from overlapping.
/// </summary>
public sealed class LicenceWorker(LicenceRuntime rt, PlatformDb platform, IOutboundHttp http, CampusOpsOptions o, ServerOptions so, ILogger<LicenceWorker> log) : BackgroundService
{
    /// <summary>A renewal is not tried more often than this, so an offline
    /// office doesn't hammer a dead link.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(15);

    /// <summary>One run at a time within this process: the background tick
    /// and a direct call never overlap.</summary>
    public static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// MinValue lets the first due renewal go ahead at once.
    /// </summary>
    private DateTimeOffset _lastTry = DateTimeOffset.MinValue;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Only a campus install against a real instance has a licence to keep.
        if (rt.Assumed || so.Edition != "campus") return;

        // Say once which computer this is, so an office ringing about a
        // request code needn't open the admin page first.
        try
        {
            // Fingerprint[..12] throws if the fingerprint is shorter than 12 characters. The catch
            // below only logs that and does not stop the worker.
            DeviceIdentity d = rt.Device;
            log.LogInformation("Licence: this computer is {Prefix}… (request code {Code}).",
                d.Fingerprint[..12], RequestCode.Encode(d.Fingerprint));
        }
        catch (Exception ex) { log.LogError(ex, "Licence: this computer's fingerprint could not be computed"); }

        if (platform.Source is null)
        {
            log.LogWarning("Licence: no platform connection; the licence cannot be stored or renewed (DraraRix:PlatformConnection).");
            return;   // without a store there's nothing to renew
        }

        using PeriodicTimer timer = new(TimeSpan.FromMinutes(1));
        // A pass runs right away and then once a minute. The RetryAfter limit, not the timer, sets
        // how often a renewal is tried.
        do await RunOnceAsync(ct); while (await timer.WaitForNextTickAsync(ct));
    }

    /// <summary>One pass. It checks the clock, then renews the stored licence
    /// if it is due. Failures leave the older licence in place and are logged.
    /// A call made while another pass is running returns at once.</summary>
    public async Task RunOnceAsync(CancellationToken ct)
    {
        // A zero timeout means a second caller returns at once instead of queueing. Release
        // happens only in the finally, which is reached only after the gate was taken.
        if (!await Gate.WaitAsync(0, ct)) return;
        try
        {
            await using CampusSession pdb = await LicenceEndpoints.OpenPlatformAsync(platform, rt, null);

            LicenceService service = new(rt, http, pdb, await LicenceEndpoints.CloudUrlAsync(platform, o), so.Version);

            // Detect a clock that has been set back.
            ClockGuard.Reading reading = await service.TouchClockAsync();
            // The warning only reports the rollback. It does not stop the renewal below.
            if (reading.Behind)
                log.LogWarning("Licence: the system clock is more than 24 h behind the latest time seen ({MaxSeen:u}).", reading.MaxSeen);

            // Renew when the stored licence is due, but not more often than
            // RetryAfter.
            StoredLicence current = await StoredLicence.ReadAsync(pdb);
            // Due is judged on the platform's clock, while the retry spacing uses the local UTC
            // time.
            if (LicenceService.Due(current, LicenceToken.Verify(current.Token, rt.Keys), Clock.UtcNow)
                && DateTimeOffset.UtcNow - _lastTry >= RetryAfter)
            {
                // The try time is stamped before the call, so a check-in that throws or hangs
                // still waits RetryAfter before the next attempt.
                _lastTry = DateTimeOffset.UtcNow;
                LicenceService.CheckedIn result = await service.CheckInAsync(ct);
                if (result.Outcome != "ok")
                    log.LogWarning("Licence check-in: {Outcome} {Message}", result.Outcome, result.Message);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogError(ex, "Licence job failed");
        }
        finally
        {
            Gate.Release();
        }
    }
}
