using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraraRix.Core.Data;
using DraraRix.Core.Sync;
using Npgsql;

namespace DraraRix.Core.Licensing;

/// <summary>
/// The app's side of the licence: activation, offline codes, check-ins with DraraRix online and adding counter computers.
/// </summary>
public sealed class LicenceService
{
    public static readonly TimeSpan CloudTimeout    = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan CheckInEvery    = TimeSpan.FromHours(6);

    private readonly LicenceRuntime   rt;
    private readonly IOutboundHttp    http;
    private readonly CampusSession    pdb;
    private readonly string           appVersion;

    public LicenceService(LicenceRuntime rt, IOutboundHttp http, CampusSession pdb, string cloudUrl, string appVersion)
    {
        this.rt         = rt;
        this.http       = http;
        this.pdb        = pdb;
        this.appVersion = appVersion;
        CloudUrl        = cloudUrl.TrimEnd('/');
    }

    /// <summary>Which drararix.pk to talk to.</summary>
    public string CloudUrl { get; }

    /// <summary>The school this campus is — there is exactly one `tenants` row on a campus install; otherwise there is no answer.</summary>
    public async Task<Guid?> SchoolAsync()
    {
        // Up to two rows are fetched, so "more than one school" can be told apart from "exactly
        // one". Zero or two gives null, and then no school context is set for auditing.
        var ids = (await pdb.QueryAsync<Guid>("SELECT id FROM tenants ORDER BY created_at LIMIT 2")).ToList();
        return ids.Count == 1 ? ids[0] : null;
    }

    /// <summary>The current state, plain words included.</summary>
    public async Task<LicenceState> StateAsync()
    {
        var stored = await StoredLicence.ReadAsync(pdb);
        return rt.Evaluate(stored, await SchoolAsync());
    }

    /// <summary>Turns an activation code into a licence.</summary>
    public async Task<Activated> ActivateWithCodeAsync(string code, string deviceName, CancellationToken ct = default)
    {
        var clean = ActivationCode.Normalise(code)
            ?? throw new DomainError("licence.code_invalid",
                "That activation code is not right. Copy it again from the approval email, or from Subscription on drararix.pk (owner sign-in).", 422);

        var body = new JsonObject
        {
            ["activation_code"]     = clean,
            ["device_fingerprint"]  = rt.Device.Fingerprint,
            ["device_hardware"]     = rt.Device.Hardware,
            ["device_name"]         = Clip(deviceName, 80),
            ["app_version"]         = appVersion,
        };
        var reply = await PostAsync("/api/v1/licence/activate-code", body, ct);
        var data  = Ok(reply);
        var token = PhpJson.Str(data, "token") ?? throw new DomainError("licence.cloud_error", "DraraRix online did not send a licence. Try again in a minute.", 502);

        await TakeAsync(token, via: "code", requireNewer: false);
        await AuditAsync("licence.activated", new { via = "code", notice = PhpJson.Str(data, "notice") });
        return new Activated(await StateAsync(), PhpJson.Str(data, "school"), PhpJson.Str(data, "notice"));
    }

    /// <summary>The licence this computer came with when it joined the school.</summary>
    public async Task<bool> TakeFromJoinAsync(string? token, string? error)
    {
        // A join with no token records the cloud's reason, or a default one, and leaves any
        // existing licence in place.
        if (string.IsNullOrWhiteSpace(token))
        {
            await PutStateAsync(s => s with
            {
                LastError     = error ?? "DraraRix online gave this computer no licence when it joined.",
                LastErrorCode = "licence.join_no_token",
            });
            return false;
        }
        await TakeAsync(token!, via: "join", requireNewer: false);
        return true;
    }

    /// <summary>What the school enters on drararix.pk so an offline activation code can be made.</summary>
    public RequestInfo Request()
    {
        var code = RequestCode.Encode(rt.Device.Fingerprint);
        return new RequestInfo(code, CloudUrl + "/app/subscription?request_code=" + Uri.EscapeDataString(code));
    }

    /// <summary>
    /// A code entered without the internet. It must be issued for this computer and be no older than the licence already held.
    /// </summary>
    public async Task<LicenceState> ImportOfflineAsync(string text)
    {
        var token = Extract(text);
        var p = LicenceToken.Verify(token, rt.Keys)
            ?? throw new DomainError("licence.offline_code_invalid",
                "That is not an offline activation code DraraRix issued (or it was changed). Copy it again whole from Subscription → Activate a computer without internet.", 422);

        // The signature is checked before the device. A foreign code is rejected before anything
        // is stored, and the message names this computer's own request code.
        if (!p.Binds(rt.Device.Fingerprint))
            throw DomainError.Of("licence.offline_code_other_pc",
                "That offline activation code was made for another computer (request code :code). Enter this computer’s request code on drararix.pk to get its own.",
                ("code", RequestCode.Encode(rt.Device.Fingerprint)));

        await TakeAsync(token, via: "offline", requireNewer: true);
        await AuditAsync("licence.activated", new { via = "offline", validUntil = p.OfflineValidUntil.ToUnixTimeSeconds() });
        return await StateAsync();
    }

    /// <summary>Text may arrive as the bare code, or inside a JSON object that carries it as `token`. Whitespace is dropped; nothing left means no code.</summary>
    public static string? Extract(string? text)
    {
        var t = (text ?? "").Trim();

        if (t.StartsWith('{'))
        {
            try
            {
                // A JSON object without a string "token" gives an empty result, the same as
                // malformed JSON. A non-string token throws InvalidOperationException, which is
                // caught here.
                t = JsonNode.Parse(t)?["token"]?.GetValue<string>() ?? "";
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException)
            {
                t = "";
            }
        }

        // Strip whatever the mail client wrapped the code with.
        t = new string(t.Where(c => !char.IsWhiteSpace(c)).ToArray());
        return t.Length > 0 ? t : null;
    }

    /// <summary>
    /// The check-in with DraraRix online: reports this computer, the counters it has seen and its clock, and acts on the answer.
    /// </summary>
    public async Task<CheckedIn> CheckInAsync(CancellationToken ct = default)
    {
        var stored = await StoredLicence.ReadAsync(pdb);
        if (stored.Token is null)
        {
            var msg = Reasons.Text["licence.not_activated"];
            return new CheckedIn("not_activated", msg, await StateAsync());
        }

        // Take the clock's reading now, and the counters this machine has seen, to go in the report.
        var reading = rt.Clock.Read(Clock.UtcNow, stored.Clock, LicenceToken.Verify(stored.Token, rt.Keys)?.Iat);
        var counters = new JsonArray(rt.CountersSeen.Values.Select(c => (JsonNode)new JsonObject
        {
            ["fingerprint"] = c.Fingerprint,
            ["name"]        = c.Name,
            ["app_version"] = c.AppVersion,
            ["seen_at"]     = c.SeenAt.ToUnixTimeSeconds(),
        }).ToArray());

        var body = new JsonObject
        {
            ["token"]               = stored.Token,
            ["device_fingerprint"]  = rt.Device.Fingerprint,
            ["device_hardware"]     = rt.Device.Hardware,
            ["app_version"]         = appVersion,
            ["counters"]            = counters,
            ["integrity"]           = rt.Integrity(),
            ["clock"]               = reading.Report(),
        };

        OutboundResponse reply;
        try
        {
            reply = await http.SendAsync(Json(HttpMethod.Post, "/api/v1/licence/check-in", body), CloudTimeout, ct);
        }
        catch (OutboundUnreachable)
        {
            // The host keeps working on its licence.
            await PutStateAsync(s => s with { LastError = "DraraRix online could not be reached.", LastErrorCode = "unreachable" });
            return new CheckedIn("unreachable", "DraraRix online could not be reached. This computer keeps working on its licence until it can check in.", await StateAsync());
        }

        var now = Clock.UtcNow;
        // A non-success answer still stamps LastCheckInAt, so Due waits a full interval instead of
        // retrying straight away. An unreachable cloud does not stamp it.
        if (!reply.Successful)
        {
            var (code, message) = ErrorOf(reply);
            await PutStateAsync(s => s with { LastCheckInAt = now, LastCheckInOk = false, LastError = message, LastErrorCode = code });
            return new CheckedIn("error", message, await StateAsync());
        }

        var data    = reply.Data!;
        var outcome = PhpJson.Str(data, "state") ?? "error";
        var said    = PhpJson.Str(data, "message");

        switch (outcome)
        {
            // "ok" counts only when a refreshed token came with it. An "ok" without a token falls
            // to the default branch and is reported as an error.
            case "ok" when PhpJson.Str(data, "token") is { } refreshed:
            {
                // Taking the token runs first, because it throws on an unverifiable, foreign or
                // stale token. In that case nothing below runs: the check-in is not marked ok and
                // the counters seen are kept.
                var p = await TakeAsync(refreshed, via: "check_in", requireNewer: true);
                await PutStateAsync(s => s with { LastCheckInAt = now, LastCheckInOk = true, LastError = null, LastErrorCode = null, Tampered = false });
                // Having checked in properly, the clock record is corrected against the new licence.
                if (rt.WriteFiles)
                {
                    var fix = rt.Clock.Correct(p.Iat, now, stored.Clock);
                    if (fix is not null) await StoredLicence.PutAsync(pdb, "licence.clock", fix.ToJson());
                }
                // The counters are cleared only after a successful refresh, so ones seen before a
                // failed check-in are reported again next time.
                rt.CountersSeen.Clear();
                break;
            }
            case "revoked":
                // The token is kept here and only the removal time is recorded. TakeAsync later
                // refuses any licence issued at or before that time.
                await PutStateAsync(s => s with { LastCheckInAt = now, LastCheckInOk = false, RevokedAt = now, LastError = said, LastErrorCode = "licence.revoked" });
                await AuditAsync("licence.revoked", new { reason = said });
                break;
            case "wrong_device":
                // The stored token is removed, so the next check-in returns "not_activated" until
                // the computer is activated again.
                await StoredLicence.PutAsync(pdb, "licence.token", null);
                await PutStateAsync(s => s with { LastCheckInAt = now, LastCheckInOk = false, LastError = said, LastErrorCode = "licence.wrong_device" });
                await AuditAsync("licence.wrong_device", new { reason = said });
                break;
            case "tampered":
                await PutStateAsync(s => s with { LastCheckInAt = now, LastCheckInOk = false, Tampered = true, LastError = said, LastErrorCode = "licence.tampered" });
                break;
            default:
                await PutStateAsync(s => s with { LastCheckInAt = now, LastCheckInOk = false, LastError = said ?? "DraraRix online sent an answer this computer does not understand.", LastErrorCode = "error" });
                // Unknown state strings become "error", so callers only ever see the outcomes
                // listed on CheckedIn.
                outcome = "error";
                break;
        }

        return new CheckedIn(outcome, said, await StateAsync());
    }

    /// <summary>Is a check-in due right now? Every six hours, or sooner once the licence's refresh time has passed (but not within half an hour of the last one).</summary>
    public static bool Due(StoredLicence stored, LicencePayload? p, DateTimeOffset now) =>
        stored.Token is not null && (
            stored.LastCheckInAt is not { } last
            || now - last >= CheckInEvery
            || (p?.RefreshAfter is { } soon && now >= soon && now - last >= TimeSpan.FromMinutes(30)));

    /// <summary>Makes an activation code for another computer on this campus — the master host does it when a counter computer asks.</summary>
    public async Task<LicenceState> AddCounterAsync(string counterFingerprint, string? counterHardware, string? counterName, string? counterVersion, CancellationToken ct = default)
    {
        var stored = await StoredLicence.ReadAsync(pdb);
        var state  = rt.Evaluate(stored, await SchoolAsync());
        // A revoked or wrong-device host cannot add counters, even though it may still hold a
        // licence.
        if (state.Licence is null || state.State is "wrong_device" or "revoked")
            throw new DomainError("device.host_not_activated", "This campus host is not activated yet, so it cannot add counter computers. Activate it first (Settings → Licence on the host).", 409);

        OutboundResponse reply;
        try
        {
            reply = await http.SendAsync(Json(HttpMethod.Post, "/api/v1/licence/counters", new JsonObject
            {
                ["token"]               = stored.Token,
                ["device_fingerprint"]  = rt.Device.Fingerprint,
                ["counter_fingerprint"] = counterFingerprint.ToLowerInvariant(),
                ["counter_hardware"]    = counterHardware?.ToLowerInvariant(),
                ["counter_name"]        = Clip(counterName, 80),
                ["app_version"]         = counterVersion ?? appVersion,
            }), CloudTimeout, ct);
        }
        catch (OutboundUnreachable)
        {
            throw new DomainError("device.needs_internet", "Adding a counter computer needs the internet on the campus host for a moment. Connect it and try again.", 503);
        }

        var token = PhpJson.Str(Ok(reply), "token") ?? throw new DomainError("licence.cloud_error", "DraraRix online did not send a licence. Try again in a minute.", 502);
        await TakeAsync(token, via: "counter", requireNewer: true);
        // Only the first 20 characters of the fingerprint are audited. Math.Min keeps shorter ones
        // from throwing.
        await AuditAsync("licence.counter_added", new { counter = counterFingerprint[..Math.Min(20, counterFingerprint.Length)], name = counterName });
        return await StateAsync();
    }

    /// <summary>
    /// Verifies, runs the device gate, remembers the newest licence and its revocation, and keeps the licence. When a newer one is required, it must be no older than the one already held and not from before a removal.
    /// </summary>
    private async Task<LicencePayload> TakeAsync(string token, string via, bool requireNewer)
    {
        var p = LicenceToken.Verify(token, rt.Keys)
            ?? throw new DomainError("licence.token_invalid", "DraraRix online sent a licence this computer cannot verify. Check that DraraRix is up to date.", 502);

        if (!p.Binds(rt.Device.Fingerprint))
            throw new DomainError("licence.wrong_device", Reasons.Text["licence.wrong_device"], 409);

        var stored = await StoredLicence.ReadAsync(pdb);
        // Besides refusing anything older than the newest licence ever taken, this also refuses
        // one issued at or before a recorded removal. Re-entering an old code therefore cannot
        // undo a revocation. Code and join activations pass requireNewer false and skip this rule.
        if (requireNewer && (p.Iat.ToUnixTimeSeconds() < stored.NewestIat || (stored.RevokedAt is { } r && p.Iat <= r)))
            throw new DomainError("licence.offline_code_old", "That activation code is older than this computer’s current licence (or its removal from the licence). Make a new one on drararix.pk.", 409);

        // The token and the state are written in one transaction, so a failure cannot leave a new
        // token alongside the old NewestIat and removal record.
        await pdb.InTransactionAsync(async () =>
        {
            await StoredLicence.PutAsync(pdb, "licence.token", (JsonNode)new JsonObject
            {
                ["token"]    = token,
                ["via"]      = via,
                ["saved_at"] = Clock.UtcNow.ToUnixTimeSeconds(),
            });
            // NewestIat only ever grows, so taking an older licence with requireNewer false never
            // lowers the floor later imports are checked against.
            var newestIat = Math.Max(stored.NewestIat, p.Iat.ToUnixTimeSeconds());
            // A licence issued after the removal carries no removal, so a reinstated computer recovers.
            DateTimeOffset? revokedAt = stored.RevokedAt is { } rr && p.Iat <= rr ? rr : null;
            await PutStateAsync(s => s with
            {
                NewestIat     = newestIat,
                RevokedAt     = revokedAt,
                LastCheckInAt = via is "code" or "join" or "counter" ? Clock.UtcNow : s.LastCheckInAt,
                LastCheckInOk = via is "code" or "join" or "counter" || s.LastCheckInOk,
                LastError     = via == "check_in" ? s.LastError : null,
                LastErrorCode = via == "check_in" ? s.LastErrorCode : null,
            });
            return 0;
        }, System.Data.IsolationLevel.ReadCommitted);
        return p;
    }

    /// <summary>Read-merge-write of the whole state object, so a change touches only the fields it names.</summary>
    private async Task PutStateAsync(Func<StoredLicence, StoredLicence> change)
    {
        // The state is read fresh on each call, so changes from an earlier write in the same flow
        // are kept.
        var stored = await StoredLicence.ReadAsync(pdb);
        await StoredLicence.PutAsync(pdb, "licence.state", change(stored).StateJson());
    }

    /// <summary>Reads this computer's own clock against the clock it has recorded before, stores the new record, and gives back the reading.</summary>
    public async Task<ClockGuard.Reading> TouchClockAsync()
    {
        var stored = await StoredLicence.ReadAsync(pdb);
        var (reading, rec) = rt.Clock.Touch(Clock.UtcNow, stored.Clock, LicenceToken.Verify(stored.Token, rt.Keys)?.Iat);
        // Every touch overwrites the clock record, including when the stored token fails to verify
        // and no issue time is given.
        await StoredLicence.PutAsync(pdb, "licence.clock", rec.ToJson());
        return reading;
    }

    /// <summary>Records the licence activity in the audit log, with `licence` as the entity type.</summary>
    private async Task AuditAsync(string action, object? details)
    {
        // The school's id becomes the connection's context before the audit insert.
        if (await SchoolAsync() is { } schoolId)
            await pdb.SetContextAsync(schoolId, null, pdb.UserId);
        await new Audit(pdb).RecordAsync(action, entityType: "licence", details: details);
    }

    // ── HTTP to drararix.pk ─────────────────────────────────────────────

    private HttpRequestMessage Json(HttpMethod method, string path, JsonObject body) =>
        new(method, CloudUrl + path)
        {
            Headers = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
            Content = new StringContent(body.ToJsonString(PhpJson.Options), Encoding.UTF8, "application/json"),
        };

    /// <summary>One hop — no retries.</summary>
    private async Task<OutboundResponse> PostAsync(string path, JsonObject body, CancellationToken ct)
    {
        try
        {
            return await http.SendAsync(Json(HttpMethod.Post, path, body), CloudTimeout, ct);
        }
        catch (OutboundUnreachable)
        {
            throw new DomainError("licence.no_internet", "DraraRix online could not be reached. Check this computer’s internet, or activate without internet (request code below).", 503);
        }
    }

    /// <summary>4xx answers from these endpoints are the cloud saying something specific (an unknown code, an inactive plan, counter limit): they carry the message to show. Anything else is reported as 502.</summary>
    private static JsonNode Ok(OutboundResponse r)
    {
        if (r.Successful) return r.Data!;
        var (code, message) = ErrorOf(r);
        // Cloud 4xx statuses pass through unchanged. Any other failure, including a 5xx or status
        // 0, becomes 502.
        throw new DomainError(code, message, r.Status is >= 400 and < 500 ? r.Status : 502);
    }

    private static (string Code, string Message) ErrorOf(OutboundResponse r)
    {
        var error = r.Json?["error"];
        return (
            PhpJson.Str(error, "code")    ?? "licence.cloud_error",
            PhpJson.Str(error, "message") ?? $"DraraRix online answered {r.Status}. Try again in a minute.");
    }

    /// <summary>
    /// Null becomes an empty string. A 100-character name is cut to its first 80 characters.
    /// </summary>
    private static string Clip(string? s, int max) => s is null || s.Length <= max ? s ?? "" : s[..max];

    // ── Results ──────────────────────────────────────────────────────────

    /// <param name="School">The name the cloud gave, for the campus to show.</param>
    public sealed record Activated(LicenceState State, string? School, string? Notice);

    /// <param name="RequestCode">What the school enters on drararix.pk to get an offline activation code for this computer.</param>
    /// <param name="Link">The same thing with the computer named in the address, for schools that find typing slow.</param>
    public sealed record RequestInfo(string RequestCode, string Link);

    /// <param name="Outcome">ok | revoked | wrong_device | tampered | not_activated | unreachable | error.</param>
    public sealed record CheckedIn(string Outcome, string? Message, LicenceState State);
}
