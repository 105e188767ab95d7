using System.Text.RegularExpressions;
using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Licensing;
using DraraRix.Core.Sync;
using Microsoft.AspNetCore.RateLimiting;

namespace DraraRix.Server.Api;

/// <summary>
/// The licence API - what the screens read and the buttons do.
///
/// Anything that MOVES the licence (activate, import, issue a pairing code) demands a caller
/// admitted from this computer (<see cref="SetupEndpoints.FromThisComputer"/>). What stays
/// open to a counter is only what cannot change anything on the host: reading the licence
/// status, reading the renewal request, and a check-in.
/// </summary>
public static class LicenceEndpoints {
    public static void Map(RouteGroupBuilder api) {
        // Every route in this group needs a staff device token; licence/pair is mapped on the
        // outer group because a pairing counter has no token yet.
        var g = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        g.MapGet("licence", async (HttpContext http, RequestContext rc, LicenceRuntime rt,
                CampusOpsOptions o, PlatformDb platform) => {
            await using var db = await rc.DbAsync();
            // CanAsync does not throw, so any staff device can read status; manage only decides
            // whether the renewal request is included.
            var caps = await new Authorizer(db).CanAsync("settings.manage");
            return ApiResults.Data(await StatusAsync(db, rt, o, platform,
                SetupEndpoints.FromThisComputer(http.Connection), manage: caps));
        });

        // The request code + link + QR. The tablet calls it from the renew screen so the
        // shopkeeper photographs one code instead of reading 32 characters.
        g.MapGet("licence/request", async (RequestContext rc, LicenceRuntime rt,
                CampusOpsOptions o, PlatformDb platform) => {
            await using var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("settings.manage");
            // NoNet and an empty version string: building the request code must not touch the
            // network, and any attempt to send throws OutboundUnreachable.
            var info = new LicenceService(rt, NoNet.Instance, db, await CloudUrlAsync(platform, o), "").Request();
            return ApiResults.Data(new {
                request_code = info.RequestCode,
                link = info.Link,
                qr_rows = QrRows(info.Link),
            });
        });

        // ACTIVATE — "type the code in and we're done". Host only.
        g.MapPost("licence/activate", async (CodeRequest req, HttpContext http, RequestContext rc,
                LicenceRuntime rt, CampusOpsOptions o, PlatformDb platform, IOutboundHttp net,
                ServerOptions so) => {
            await using var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("settings.manage");
            // Checked after the permission check, so a manager on a counter gets not_on_host while
            // a non-manager gets the permission error.
            HostOnly(http);
            // The platform session is disposed in the finally below; it is opened before the try,
            // so a failed open has nothing to dispose.
            var pdb = await OpenPlatformAsync(platform, rt, db.UserId);
            try {
                var r = await new LicenceService(rt, net, pdb, await CloudUrlAsync(platform, o),
                    so.Version).ActivateWithCodeAsync(req.Code, Environment.MachineName, http.RequestAborted);
                return ApiResults.Data(new {
                    school = r.School,
                    notice = r.Notice,
                    licence = await StatusAsync(db, rt, o, platform, isHost: true, manage: true),
                });
            } finally { if (pdb is not null) await pdb.DisposeAsync(); }
        });

        // Import the licence FILE — the no-internet lane. Host only.
        g.MapPost("licence/offline", async (CodeRequest req, HttpContext http, RequestContext rc,
                LicenceRuntime rt, CampusOpsOptions o, PlatformDb platform, ServerOptions so) => {
            await using var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("settings.manage");
            HostOnly(http);
            var pdb = await OpenPlatformAsync(platform, rt, db.UserId);
            try {
                await new LicenceService(rt, NoNet.Instance, pdb, await CloudUrlAsync(platform, o),
                    so.Version).ImportOfflineAsync(req.Code);
                return ApiResults.Data(new {
                    licence = await StatusAsync(db, rt, o, platform, isHost: true, manage: true),
                });
            } finally { if (pdb is not null) await pdb.DisposeAsync(); }
        });

        // A check-in NOW.
        g.MapPost("licence/check", async (HttpContext http, RequestContext rc, LicenceRuntime rt,
                CampusOpsOptions o, PlatformDb platform, IOutboundHttp net, ServerOptions so) => {
            await using var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("settings.manage");
            var pdb = await OpenPlatformAsync(platform, rt, db.UserId);
            try {
                var r = await new LicenceService(rt, net, pdb, await CloudUrlAsync(platform, o),
                    so.Version).CheckInAsync(http.RequestAborted);
                return ApiResults.Data(new {
                    outcome = r.Outcome, message = r.Message,
                    licence = await StatusAsync(db, rt, o, platform,
                        isHost: SetupEndpoints.FromThisComputer(http.Connection), manage: true),
                });
            } finally { if (pdb is not null) await pdb.DisposeAsync(); }
        });

        // The campus host issues a pairing code for its own counters. HOST ONLY.
        g.MapPost("licence/pairing", async (HttpContext http, RequestContext rc,
                PairingCodes codes) => {
            await using var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("settings.manage");
            HostOnly(http);
            // The expiry is formatted with its offset, e.g. 2:30 pm at UTC+5 gives
            // "...T14:30:00+05:00".
            var m = codes.Make();
            return ApiResults.Data(new {
                code = m.Code,
                expires_at = m.ExpiresAt.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                lifetime_minutes = (int)PairingCodes.Lifetime.TotalMinutes,
            });
        });

        // ANONYMOUS ON PURPOSE: a counter pairs with a code, not a session - there is no
        // token yet. THE CODE is the authorisation, so it is rate-limited, and single use
        // lands only AFTER the counter has been added.
        api.MapPost("licence/pair", async (PairRequest req, HttpContext http,
                LicenceRuntime rt, CampusOpsOptions o, PlatformDb platform, IOutboundHttp net,
                ServerOptions so, PairingCodes codes) => {
            // A machine that will not say WHO IT IS is not registered at all. Validated
            // FIRST, before the code is checked.
            var fp = (req.DeviceFingerprint ?? "").Trim().ToLowerInvariant();
            // The fingerprint is trimmed and lower-cased first, so an upper-case or padded 64-hex
            // value still passes; anything else is refused with 422 before the pairing code is
            // looked at.
            if (!Regex.IsMatch(fp, "^[0-9a-f]{64}$"))
                throw new DomainError("validation_failed",
                    "This computer did not say who it is. Update DraraRix on it and try again.", 422);
            // The host itself needs no pairing.
            if (SetupEndpoints.FromThisComputer(http.Connection))
                throw new DomainError("device.is_main_pc",
                    "This is the campus host itself; it needs no pairing code.", 409);
            // Check only tests the code; nothing is consumed yet, so a failed AddCounterAsync
            // below leaves the code usable for another try within its lifetime.
            codes.Check(req.Code);
            // No user id: this caller has no session, so the platform session carries only the
            // licence runtime.
            var pdb = await OpenPlatformAsync(platform, rt, null);
            try {
                // A blank or missing name becomes "Counter"; any other name is trimmed before it
                // is stored.
                var name = string.IsNullOrWhiteSpace(req.DeviceName) ? "Counter" : req.DeviceName.Trim();
                await new LicenceService(rt, net, pdb, await CloudUrlAsync(platform, o),
                    so.Version).AddCounterAsync(fp, req.DeviceHardware, name, req.AppVersion,
                    http.RequestAborted);
                // Reached only when AddCounterAsync returned without throwing; any exception skips
                // this line and the code stays live.
                codes.UsedUp();                    // single use begins HERE, after success
                var ok = DomainError.Of("paired",
                    "This computer is now a counter of the campus host. Sign in.");
                return ApiResults.Data(new { paired = true, ok.Message, template = ok.Template });
            } finally { if (pdb is not null) await pdb.DisposeAsync(); }
        }).RequireRateLimiting("signin");
    }

    /// <summary>
    /// What the screens draw: state, the whole story as a template, the notice, the clock
    /// evidence, and the counter count. The plan code is RETURNED faithfully, never decided on.
    /// </summary>
    public static async Task<object> StatusAsync(CampusSession db, LicenceRuntime rt,
        CampusOpsOptions o, PlatformDb platform, bool isHost, bool manage) {
        var stored = await StoredLicence.ReadAsync(db);
        // Evaluate decides state and can_write from the stored row; this method only passes its
        // verdict on.
        var s = rt.Evaluate(stored, db.TenantId);
        var p = s.Licence;

        // The renewal request is offered only to a manager on the host.
        LicenceService.RequestInfo? last = null;
        // Assumed evaluations get no request code, and neither do counters or non-managers, so
        // request_code and link come back null for them.
        if (manage && isHost && !s.Assumed) {
            try {
                last = new LicenceService(rt, NoNet.Instance, db,
                    await CloudUrlAsync(platform, o), "").Request();
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                // Cosmetic: hand over what we have and say nothing.
            }
        }

        return new {
            state = s.State, can_write = s.CanWrite, reason = s.Reason,
            message = s.Message, template = s.Template, args = s.Args,
            activated = s.Activated, is_host = isHost,
            school = p?.School, campus = p?.Campus,
            plan = p?.Plan, edition = p?.Edition, status = p?.Status,
            features = p?.Features ?? Array.Empty<string>(),
            days_left = s.DaysLeft,
            trial_ends_at = Iso(p?.TrialEndsAt), period_end = Iso(p?.PeriodEnd),
            grace_end = Iso(p?.GraceEnd), offline_valid_until = Iso(p?.OfflineValidUntil),
            iat = Iso(p?.Iat),
            // "7 days left to reconnect" - a different number from the contract's grace.
            offline_days = s.OfflineDays, offline_days_left = s.OfflineDaysLeft,
            bound_to_prefix = p?.BoundToPrefix ?? false,
            last_check_in_at = Iso(stored.LastCheckInAt), last_check_in_ok = stored.LastCheckInOk,
            last_error = stored.LastError, last_error_code = stored.LastErrorCode,
            seats = p is null ? null : new {
                allowed = 1 + p.Counters.Count, limit = p.LimitDevices,
                counters = p.Counters.Count,
            },
            notice = p?.Notice,
            clock = s.Clock is null ? null : new {
                status = s.Clock.Status, behind = s.Clock.Behind, MaxSeen = Iso(s.Clock.MaxSeen),
            },
            banner = s.Banner is null ? null : new {
                level = s.Banner.Level, code = s.Banner.Code, message = s.Banner.Message,
                template = s.Banner.Template, args = s.Banner.Args,
            },
            // The request code, with the LINK for the QR alongside it.
            request_code = last?.RequestCode,
            link = last?.Link,
            machine = Environment.MachineName,
        };
    }

    /// <summary>One stretched row per line: no image dependency, printable on any thermal roll.</summary>
    public static IReadOnlyList<string> QrRows(string text) {
        using var gen = new QRCoder.QRCodeGenerator();
        // Error correction level M lets the code still scan with part of a printed roll smudged.
        using var data = gen.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
        // Each matrix row becomes a string of '1' for a dark module and '0' for a light one, one
        // string per row, top to bottom.
        return data.ModuleMatrix.Select(row =>
            new string(Enumerable.Range(0, row.Length).Select(i => row[i] ? '1' : '0').ToArray()))
            .ToList();
    }

    // The learned cloud address before the configured fallback.
    public static async Task<string> CloudUrlAsync(PlatformDb platform, CampusOpsOptions o) {
        // With no platform source configured, the database is never opened and the configured
        // address is used.
        if (platform.Source is not null) {
            var pdb = await platform.OpenAsync();
            try {
                // The most recently connected host link wins; an empty or null cloud_url there
                // falls back to the configured address.
                var learned = await pdb.ScalarAsync<string>(
                    "SELECT cloud_url FROM host_links ORDER BY connected_at DESC LIMIT 1");
                if (!string.IsNullOrEmpty(learned)) return learned!;
            } finally { if (pdb is not null) await pdb.DisposeAsync(); }
        }
        return o.CloudUrl;
    }

    // One funnel for every platform-db open in this file: the session carries the licence
    // runtime and, when known, the calling user.
    public static async Task<CampusSession> OpenPlatformAsync(
        PlatformDb platform, LicenceRuntime rt, Guid? userId) {
        var pdb = await platform.OpenAsync();
        // The runtime is attached before any work so that licence checks inside the session see
        // the same state as this request.
        pdb.Licence = rt;
        if (userId.HasValue)
            await pdb.SetContextAsync(null, null, userId);
        return pdb;
    }

    private static void HostOnly(HttpContext http) {
        if (!SetupEndpoints.FromThisComputer(http.Connection))
            throw new DomainError("not_on_host",
                "Do this on the campus host computer (the licence belongs to it).", 403);
    }

    // ISO timestamp in the campus time zone, or null when there is no time.
    internal static string Iso(DateTimeOffset? t)
        => t is { } v ? TimeZoneInfo.ConvertTime(v, Clock.Karachi).ToString("yyyy-MM-ddTHH:mm:sszzz")
                      : null;

    public sealed record CodeRequest(string Code);
    public sealed record PairRequest(string Code, string DeviceFingerprint, string DeviceHardware,
        string DeviceName, string AppVersion);

    // A sender that sends NOTHING - these calls must never reach the cloud.
    private sealed class NoNet : IOutboundHttp {
        public static readonly NoNet Instance = new();
        public Task<OutboundResponse> SendAsync(HttpRequestMessage request, TimeSpan timeout,
                CancellationToken ct = default)
            => throw new OutboundUnreachable("Not used.");
    }
}
