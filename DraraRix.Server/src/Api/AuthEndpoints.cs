using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Licensing;
using DraraRix.Core.Settings;
using DraraRix.Core.Sync;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;

namespace DraraRix.Server.Api;

public static class AuthEndpoints
{
    /// One campus, one counted school: a staff sign-in on a machine not added yet claims a
    /// device counter — fingerprint, plus the machine's name and model — when the school has a licence
    /// and the person may manage settings. With no fingerprint, no licence or no such right, the
    /// refusal stands.
    private static async Task LetCounterInAsync(HttpContext http, CampusSession db)
    {
        try
        {
            await Counters.RequireAsync(http, db);
        }
        catch (DomainError d) when (d.Code == "device.not_added")
        {
            // Only reached when RequireAsync refused with "device.not_added"; any other
            // DomainError propagates untouched from the try above.
            var rt = http.RequestServices.GetRequiredService<LicenceRuntime>();
            var fp = Counters.Fingerprint(http);
            var state = await rt.EvaluateAsync(db);
            // All three must hold before a counter is claimed: a fingerprint from the request, a
            // licence in the evaluated state, and the "settings.manage" right. The right is
            // checked last, so it is only queried when the first two pass.
            var spare = fp is not null && state.Licence is not null
                && await new Authorizer(db).CanAsync("settings.manage");
            if (!spare)
            {
                // Rethrows the original "device.not_added" error so the caller sees the same
                // refusal as without this path.
                throw;
            }
            var platform = http.RequestServices.GetRequiredService<PlatformDb>();
            var campusOpts = http.RequestServices.GetRequiredService<CampusOpsOptions>();
            var server = http.RequestServices.GetRequiredService<ServerOptions>();
            var pdb = await LicenceEndpoints.OpenPlatformAsync(platform, rt, db.UserId);
            try
            {
                var lic = new LicenceService(rt, http.RequestServices.GetRequiredService<IOutboundHttp>(), pdb,
                    await LicenceEndpoints.CloudUrlAsync(platform, campusOpts), server.Version);
                // fp is non-null here because spare was true. The app version header may be
                // absent, in which case null is passed.
                await lic.AddCounterAsync(fp!, Counters.Hardware(http), Counters.Name(http),
                    http.Request.Headers["X-DraraRix-App-Version"].FirstOrDefault(), http.RequestAborted);
                // Checks again after the counter is added, so the sign-in goes on only if the new
                // device now passes; a second refusal propagates.
                await Counters.RequireAsync(http, db);
            }
            finally
            {
                // pdb may come back null from OpenPlatformAsync, so it is only disposed when one
                // was opened.
                if (pdb is not null)
                {
                    await pdb.DisposeAsync();
                }
            }
        }
    }

    public static void Map(RouteGroupBuilder api, ServerOptions options)
    {
        // Public — no auth. Hello also says where this server stands, so the app can tell a missing
        // server apart from a server that is there but whose setup is not done.
        api.MapGet("campus/hello", async (RequestContext rc, HelloNames names, PlatformDb platform) =>
        {
            // The database may not be reachable yet — setup creates/connects it. Hello must still answer
            // then, so the app knows to send the person to setup rather than show them a broken login.
            var dbOk = true;
            // Stays false when the database probe throws, so an unreachable database is reported
            // as "unavailable" rather than as needing setup.
            var needsSetup = false;
            try
            {
                var probe = await rc.DbAsync();
                needsSetup = await SetupEndpoints.NeedsSetupAsync(probe, options);
            }
            catch
            {
                // Any failure, including one inside NeedsSetupAsync, counts as the database being
                // unavailable; hello still answers.
                dbOk = false;
            }
            string? school = null;
            string? campus = null;
            (school, campus) = dbOk && !needsSetup && options.Edition == "campus" ? await names.ReadAsync() : (null, null);
            return ApiResults.Data(new
            {
                app = "DraraRix",
                kind = options.Edition == "campus" ? "campus_host" : "cloud",
                apiVersion = options.ApiVersion,
                minClient = options.MinClient,
                host = Environment.MachineName,
                database = dbOk ? "ok" : "unavailable",
                time = DraraRix.Core.Clock.KarachiNow().ToString("yyyy-MM-ddTHH:mm:sszzz"),
                serverKind = "dotnet",
                serverVersion = options.Version,
                needsSetup,
                schoolName = school,
                campus,
                // True only on a cloud copy of the school.
                cloudMirror = dbOk && !needsSetup && options.Edition == "campus"
                    && await ReplicaGate.IsReplicaAsync(platform),
            });
        });

        // Login. One entry point for everyone: `login` is whichever of login, identifier or
        // username was filled in. The kind of token minted follows from who signed in, and the sign-in
        // rate limit applies to both kinds.
        api.MapPost("auth/token", async (TokenRequest req, RequestContext rc, HttpContext http) =>
        {
            // Who may be null when all three fields are blank; the whitespace check next catches
            // that before any length is read.
            var login = req.Who;
            // Length caps: login 120, password 200, device name 120 characters. The password is
            // only checked for emptiness, so one made of spaces passes.
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(req.Password) || string.IsNullOrWhiteSpace(req.DeviceName)
                || login.Length > 120 || req.Password.Length > 200 || req.DeviceName.Length > 120)
            {
                throw new DomainError("validation_failed", "Enter your email or mobile number, the password and this computer's name.", 422);
            }
            var db = await rc.DbAsync();
            var signIn = new SignIn(db);
            var who = await signIn.AttemptAsync(login, req.Password, req.TenantId);

            // The kind of token a device mints is what tells who it is: `staff_device` for
            // staff, `family_device` for a parent or student.
            var kind = who.Kind == "staff" ? "staff_device" : "family_device";

            // A staff sign-in on a machine not added yet claims a device counter first.
            if (kind == "staff_device")
            {
                // Runs before the token is issued, so a staff machine that cannot claim a counter
                // gets no token.
                await LetCounterInAsync(http, db);
            }

            // Tokens last 30 days from issue.
            var issued = await db.InTransactionAsync(() => signIn.IssueAsync(kind, req.DeviceName, who.UserId, who.CampusId,
                TimeSpan.FromDays(30)), IsolationLevel.ReadCommitted);
            // Issuing sets a session context for the new user; this clears it so later work in the
            // request does not run as that user.
            await db.SetContextAsync(null, null); // back to context-free for the rest of this request

            return ApiResults.Data(new
            {
                token = issued.Token,
                tokenId = issued.TokenId,
                expiresAt = issued.ExpiresAt?.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                kind,
                memberships = who.Memberships.Select(m => new { tenantId = m.tenant_id, tenantName = m.tenant_name, kind = m.kind }),
            }, 201);
        }).RequireRateLimiting("signin");

        // Every endpoint mapped on this group requires a staff or family device token.
        var authed = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device", "family_device"));

        // Logout — revokes this device's token.
        authed.MapDelete("auth/token", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Only the token used for this request is revoked; the person's other devices stay
            // signed in.
            await db.InTransactionAsync(() => new SignIn(db).RevokeAsync(rc.Token!.token_id));
            return Results.NoContent();
        });

        // The per-person language: 'ur', anything else is 'en'.
        authed.MapPost("me/locale", async (LocaleRequest req, RequestContext rc) =>
        {
            // Any value other than exactly "ur", including null or "UR", is stored as "en".
            var locale = req.Locale == "ur" ? "ur" : "en";
            var db = await rc.DbAsync();
            await db.InTransactionAsync(() => db.ExecuteAsync(
                "UPDATE users SET locale = @l, updated_at = now() WHERE id = @id",
                new { l = locale, id = db.UserId }), IsolationLevel.ReadCommitted);
            return ApiResults.Data(new { locale }, 200);
        });

        // The per-person Menu layout.
        authed.MapGet("me/menu", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var layout = await new MenuPreferences(db).GetAsync();
            return ApiResults.Data(new { layout }, 200);
        });
        authed.MapPut("me/menu", async (MenuRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var layout = await new MenuPreferences(db).SaveAsync(req.Layout);
            return ApiResults.Data(new { layout }, 200);
        });
        authed.MapDelete("me/menu", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new MenuPreferences(db).ResetAsync();
            // After a reset the reply carries an explicit null layout.
            return ApiResults.Data(new { layout = (object?)null }, 200);
        });

        // Who am I — the signed-in person, their school and campus, and what they may do.
        authed.MapGet("me", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Casting me, tenant or campus fields below throws if a row is missing or a column is
            // null, since the casts are to non-nullable Guid.
            var me = await db.FirstOrDefaultAsync<dynamic>(
                "SELECT id, name, username, email, phone, locale FROM users WHERE id = @id", new { id = db.UserId });
            // With no campus in the session, campus is null and no campus query runs.
            var campus = db.CampusId is null ? null : await db.FirstOrDefaultAsync<dynamic>(
                "SELECT id, code, name, timezone FROM campuses WHERE id = @id", new { id = db.CampusId });
            var tenant = await db.FirstOrDefaultAsync<dynamic>("SELECT id, name FROM tenants WHERE id = @id", new { id = db.TenantId });
            var perms = await new Authorizer(db).PermissionsForAsync(db.UserId!.Value, db.CampusId);
            var user = new
            {
                id = (Guid)me.id,
                name = (string)me.name,
                email = (string)me.email,
                phone = (string)me.phone,
                identifier = DraraRix.Core.Access.LoginIdentifier.Shown((string)me.email, (string)me.phone, (string)me.username),
                username = (string)me.username,
                locale = (string)me.locale,
            };
            var tenantInfo = new { id = (Guid)tenant.id, name = (string)tenant.name };
            var campusInfo = campus == null ? null : new
            {
                id = (Guid)campus.id,
                code = (string)campus.code,
                name = (string)campus.name,
                timezone = (string)campus.timezone,
            };
            // Permissions are sorted so the list comes out in a stable order.
            return ApiResults.Data(new
            {
                user,
                tenant = tenantInfo,
                campus = campusInfo,
                permissions = perms.OrderBy(p => p),
                hiddenScreens = await new SchoolModules(db).HiddenScreensAsync(),
                editionMode = options.Edition,
                serverTime = DraraRix.Core.Clock.KarachiNow().ToString("yyyy-MM-ddTHH:mm:sszzz"),
            });
        });
    }

    public sealed record TokenRequest(string Login, string Password, string DeviceName, Guid? TenantId,
        string? Identifier = null, string? Username = null)
    {
        /// The first of Login/Identifier/Username that is filled in.
        public string Who => new[] { Login, Identifier, Username }.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))!;
    }
    public sealed record LocaleRequest(string Locale);
    public sealed record MenuRequest(System.Text.Json.JsonElement? Layout);
}
