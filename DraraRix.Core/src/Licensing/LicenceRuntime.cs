using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraraRix.Core.Data;

namespace DraraRix.Core.Licensing;

/// <summary>Everything <see cref="LicenceGuard"/> needs to judge a database, in one
/// place. Holding this beside <see cref="CampusSession.Licence"/> rather than on every
/// <see cref="ModuleOps"/> means a tenant-thread session can judge the licence without
/// the request pipeline threading another parameter through 190 modules — the part the
/// arch review called the highest-leverage offender.</summary>
public sealed class LicenceRuntime
{
    public string DataDir { get; }
    public IReadOnlyList<byte[]> Keys { get; }
    public bool WriteFiles { get; }
    public ClockGuard Clock { get; }
    private readonly Lazy<DeviceIdentity> _device;

    public DeviceIdentity Device => _device.Value;

    /// <summary>What <c>system.locked</c> is made of, supplied by whoever knows the
    /// manifest (the server). Null outside a running server, so a unit test's Overview
    /// says "unknown" rather than throwing.</summary>
    public Func<JsonObject?>? IntegrityReport { get; set; }
    /// <summary>
    /// With no report supplied, callers still get an object whose status is "unknown", never null.
    /// </summary>
    public JsonObject Integrity() => IntegrityReport?.Invoke() ?? new JsonObject { ["status"] = "unknown" };

    /// <summary>Counters already credited in THIS process (R11), keyed by
    /// fingerprint. Server-wide, not per request: three browsers visiting Payroll in the
    /// same second send three Headers bundles, and this is where the third one finds the
    /// record — in the same millisecond as the second. The insert catches the rest
    /// (two servers); keeping both makes the common case free, because the alternative
    /// is a full transaction and a seq read per click on every counter.</summary>
    public ConcurrentDictionary<string, CounterSeen> CountersSeen { get; } = new();

    public LicenceRuntime(string dataDir, IReadOnlyList<byte[]> keys, bool writeFiles = true,
        (string Machine, string Disk, string User)? parts = null)
    {
        DataDir = dataDir;
        Keys = keys;
        WriteFiles = writeFiles;
        // The clock watermark lives under the same data directory as the device identity.
        Clock = new ClockGuard(dataDir);
        // Lazy because reading machine-id is a syscall most boots never need: the
        // overview, a module, and every other licence entry point ask plenty of
        // questions before someone asks what this device is called.
        _device = new Lazy<DeviceIdentity>(() => DeviceIdentity.Load(dataDir, writeFiles, parts));
    }

    /// <summary>The runtime for whatever evaluation is going on right now.
    /// CampusSession.Licence when a request went through LicenceMiddleware; the
    /// machine defaults otherwise, so a background worker that runs a module final
    /// judges the same licence <see cref="start.bat"/> bound when its session was
    /// built, which is what the pre-licence behaviour already was.</summary>
    public static LicenceRuntime For(CampusSession db) => db.Licence ?? DefaultRuntime.Value;

    /// <summary>
    /// The fallback runtime never writes files and trusts the built-in keys; it is built once per
    /// process on first use.
    /// </summary>
    private static readonly Lazy<LicenceRuntime> DefaultRuntime = new(() =>
        new LicenceRuntime(DeviceIdentity.DefaultDataDir, LicenceKeys.Trusted(), writeFiles: false, parts: null));

    public bool Assumed => false;

    // ── Evaluation ───────────────────────────────────────────────────────────

    private LicenceState AssumedState() => new("active", CanWrite: true, Reason: null, Message: null,
        Template: null, Args: new Dictionary<string, string>(), Licence: null, Judged: DraraRix.Core.Clock.UtcNow,
        DaysLeft: null, OfflineDays: null, OfflineDaysLeft: null, Clock: Clock.Read(DraraRix.Core.Clock.UtcNow, null, null),
        Banner: null, Assumed: true);

    /// <summary>Read the stored licence and evaluate.</summary>
    public async Task<LicenceState> EvaluateAsync(CampusSession db, Guid? tenant = null)
    {
        // Assumed is always false here, so this branch and AssumedState never run; evaluation
        // always reads the stored licence.
        if (Assumed) return AssumedState();

        var stored = await StoredLicence.ReadAsync(db);
        // An explicit tenant overrides the session's own tenant.
        return Evaluate(stored, tenant ?? db.TenantId);
    }

    /// <summary>The whole judgement on already-read bytes. Split out so two tests can
    /// use it without a database: the determinism test in §11 and the ordering check
    /// (does the tamper refusal beat "not activated"?).</summary>
    public LicenceState Evaluate(StoredLicence stored, Guid? tenant)
    {
        if (Assumed) return AssumedState();

        // Verify's result may be null; that null flows on to the evaluator, which decides the
        // resulting state.
        var payload = LicenceToken.Verify(stored.Token, Keys);
        var wall = DraraRix.Core.Clock.UtcNow;

        // The remembered token may be newer than the one on disk (revert). Never let
        // the older one silently win.
        DateTimeOffset? newestIat = payload?.Iat;
        // A stored NewestIat of 0 means none recorded. When it is later than the verified token's
        // iat, or no token verified, it replaces the iat handed to the clock check, so a restored
        // older token cannot pull the watermark back.
        if (stored.NewestIat > 0
            && (newestIat is null || stored.NewestIat > newestIat.Value.ToUnixTimeSeconds()))
            newestIat = DateTimeOffset.FromUnixTimeSeconds(stored.NewestIat);

        var reading = Clock.Read(wall, stored.Clock, newestIat);
        // The device fingerprint is read only when a token verified, so the lazy machine-id read
        // is skipped for an unactivated or invalid licence.
        var fingerprint = payload is null ? "" : Device.Fingerprint;
        return LicenceEvaluator.Evaluate(payload, fingerprint, tenant, reading, stored.RevokedAt, stored.Tampered);
    }

    /// <summary>Would Verify let this counters block move UP <paramref name="counter"/>?
    /// True only when a licence is current, not revoked, and lists this very counter.</summary>
    public static bool CounterAllowed(LicenceState state, string counterFingerprint)
    {
        if (state.Assumed) return true;
        // These three states refuse a counter even when a licence payload is present; other states
        // fall through to the per-counter match.
        if (state.Licence is null || state.State is "not_activated" or "wrong_device" or "revoked") return false;
        // An empty fingerprint never matches, so a block with no fingerprint is refused rather
        // than matching a blank entry.
        return !string.IsNullOrEmpty(counterFingerprint)
            && state.Licence.Counters.Any(c => LicenceBinding.Matches(c, counterFingerprint));
    }
}
