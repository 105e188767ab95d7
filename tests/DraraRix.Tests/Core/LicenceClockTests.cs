using DraraRix.Core.Licensing;
using Xunit;

namespace DraraRix.Tests.Core;

public class LicenceClockTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("drararix-clock-").FullName;
    private static readonly DateTimeOffset T = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);

    public void Dispose() => Directory.Delete(_dir, true);

    private static LicencePayload Trial(DateTimeOffset iat, DateTimeOffset trialEnds) => new(
        Lic: "L-1", Account: null, School: "s", Campus: "c", Status: "trialing", Edition: "campus", Plan: "trial",
        Features: [], LimitStudents: null, LimitCampuses: null, LimitDevices: null,
        DeviceFp: "ab", Hw: null, ActivationId: "a", Counters: [],
        PeriodEnd: null, GraceEnd: null, TrialEndsAt: trialEnds, Notice: null, Iat: iat, RefreshAfter: null,
        OfflineValidUntil: iat.AddDays(30), Jti: "j");

    [Fact]
    public void With_no_key_in_the_build_an_install_is_not_activated_and_cannot_write()
    {
        var state = new LicenceRuntime(_dir, LicenceKeys.Trusted(), writeFiles: false, parts: ("m", "d", "u"))
            .Evaluate(StoredLicence.None with { Token = "a.b.c" }, null);

        Assert.Equal("not_activated", state.State);
        Assert.False(state.CanWrite);
        Assert.Equal("licence.restricted", state.Refusal().Code);
    }

    [Fact]
    public void A_clock_set_back_is_judged_by_the_watermark_and_the_trial_is_over()
    {
        var guard = new ClockGuard(_dir);
        var (_, record) = guard.Touch(T, null, null);
        var payload = Trial(T.AddDays(-10), T.AddDays(-1));

        // The wall clock goes back three days, to before the trial's end.
        var reading = guard.Read(T.AddDays(-3), record, payload.Iat);
        Assert.True(reading.Behind);
        Assert.Equal(T, reading.Judged);

        var state = LicenceEvaluator.Evaluate(payload, "ab", null, reading);
        Assert.Equal("restricted", state.State);
        Assert.Equal("licence.trial_over", state.Reason);
        Assert.False(state.CanWrite);

        // Ahead of the watermark, a trial still running writes.
        var live = LicenceEvaluator.Evaluate(Trial(T.AddDays(-1), T.AddDays(5)), "ab", null, guard.Read(T.AddHours(1), record, null));
        Assert.True(live.CanWrite);
        Assert.Equal("trialing", live.State);
    }

    [Fact]
    public void The_watermark_survives_a_restart_but_not_an_edit()
    {
        var (_, record) = new ClockGuard(_dir).Touch(T, null, null);
        var again = new ClockGuard(_dir);   // a new process, same data directory

        Assert.Equal(T, again.Read(T.AddDays(-2), record, null).Judged);
        var edited = record with { MaxSeen = T.AddDays(-5).ToUnixTimeSeconds() };
        var reading = again.Read(T.AddDays(-2), edited, null);
        Assert.Equal("unverified", reading.Status);
        Assert.Equal(T.AddDays(-2), reading.Judged);

        // A check-in's token time pulls a watermark pushed far ahead back; a near one stays.
        var (_, ahead) = again.Touch(T.AddDays(30), null, null);
        Assert.Equal(T.ToUnixTimeSeconds(), again.Correct(T, T, ahead)!.MaxSeen);
        Assert.Null(again.Correct(T, T, record));
    }
}
