using System.Data;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using DraraRix.Core;
using DraraRix.Core.Access;
using static DraraRix.Core.Access.SignIn;
using DraraRix.Core.Data;
using DraraRix.Core.Licensing;
using DraraRix.Core.Onboarding;
using DraraRix.Core.Sync;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace DraraRix.Server.Api;

// The "no school on this computer yet" screen. A computer-specific path binds storage once and for
// all: one database, one licence, one install. So on a campus host that is decided by this tool, not
// the first person to reach the address. Both actions are host-computer-only; a remote connection
// signs in, it never creates a school.
//   - School: a new school is created here and every free licence is pre-loaded.
//   - Join: the host is cloned from a cloud's branch and licensed from the cloud.
public static partial class SetupEndpoints
{
    // One setup at a time on a campus. Two simultaneous submissions must not both create a school or
    // both clone a cloud's database: this database owns one school, so the second is refused, not
    // queued behind the first. 64 bits, and distinct from the update, billing, and replica locks.
    private const long SetupLock = 0x45_4253_4554_5550;

    public static void Map(RouteGroupBuilder api, ServerOptions options)
    {
        api.MapPost("setup/school", async (SchoolRequest req, HttpContext http, RequestContext rc) =>
        {
            Guard(http, options);
            var input = Validate(req);
            var device = string.IsNullOrWhiteSpace(req.DeviceName) ? "This computer" : req.DeviceName.Trim();

            var db = await rc.DbAsync();
            var (school, issued) = await db.InTransactionAsync(async () =>
            {
                // The lock is a transaction-scoped try-lock. It is released when this transaction
                // commits or rolls back, and a second setup fails straight away with setup_busy
                // instead of waiting. After the lock, both the tenants table and eb_tenant_count()
                // must show no school, or the request is refused.
                await LockAsync(db.ScalarAsync<bool>("SELECT pg_try_advisory_xact_lock(@k)",
                    new { k = SetupLock }));

                // Re-checked under the lock: a setup that finished a moment ago is final.
                if (await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM tenants)") ||
                    await db.ScalarAsync<int>("SELECT eb_tenant_count()") != 0)
                    throw AlreadyHasSchool();

                // Provisioning, the licence grants and the owner's first sign-in share one
                // transaction. If any step throws, no school is left behind without its owner or
                // licences.
                var school = await new SchoolProvisioner(db).ProvisionAsync(new SchoolProvisioner.Input(
                    input.SchoolName, input.CampusName, "MAIN", Prefix(input.SchoolName), input.Preset,
                    input.OwnerName, Trimmed(req.Username), input.Password)
                {
                    City           = input.City,
                    MonthlyTuition = input.MonthlyTuition,
                    OwnerEmail     = input.Email,
                    OwnerPhone     = input.Phone,
                });

                // Sales stock requires its licence: the vendor pre-loads the freebies on every new
                // branch, so it does not have to link a licence every now and then.
                await db.ExecuteAsync("""
                    SELECT eb_admin_grant_license('standard', 3, 365)
                    UNION ALL SELECT eb_admin_grant_license('campus', 12, 365)
                    """);

                // Same rule as every sign-in: an attempt at our own wall, then a token for this
                // computer.
                var signIn = new SignIn(db);
                // The token is tied to the school just created, so the owner is signed in without
                // choosing a tenant.
                var signedIn = await signIn.AttemptAsync(input.Email ?? input.Phone!, input.Password, school.TenantId);
                var issued = await signIn.IssueAsync("staff_device", device, signedIn.UserId, signedIn.CampusId);
                return (school, issued);
            }, IsolationLevel.ReadCommitted);

            // Runs after the transaction has committed, so the context only ever names a school
            // that exists.
            await db.SetContextAsync(null, null);
            return ApiResults.Data(new
            {
                token = issued.Token,
                token_id = issued.TokenId,
                expires_at = issued.ExpiresAt?.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                token_kind = issued.Kind,
                tenants = new object[]
                {
                    new { tenant_id = school.TenantId, name = input.SchoolName, role = "staff" },
                },
            }, 201);
        });

        api.MapPost("setup/join", async (JoinRequest req, HttpContext http, PlatformDb platform, IOutboundHttp net,
            LicenceRuntime licence) =>
        {
            Guard(http, options);

            var cloudUrl = (req.CloudUrl ?? "").Trim().TrimEnd('/');
            var key = (req.Key ?? "").Trim();
            if (!cloudUrl.StartsWith("https://", StringComparison.Ordinal) &&
                !LocalCloud().IsMatch(cloudUrl))
                throw new DomainError("invalid",
                    "The cloud address must start with https:// (for example https://cloud.example).", 422);
            // Key example: "eb_" followed by at least 17 more characters passes; a 19-character
            // key is rejected.
            if (!key.StartsWith("eb_", StringComparison.Ordinal) || key.Length < 20)
                throw new DomainError("invalid",
                    "Paste the whole sync key Fenrelia gave you (it starts with eb_).", 422);

            await using var pdb = await platform.OpenAsync();
            // One device identity for every path in this computer: signed requests and every
            // licence write leave one signature, whatever the pairing flow.
            pdb.Licence = licence;
            // Set by the hello round trip inside the clone; read again once the transaction has
            // committed.
            DraraRix.Core.Sync.HostLinks.Who? hello = null;
            var cloned = await pdb.InTransactionAsync(async () =>
            {
                // This is the same lock key as the school path. A join and a school creation on
                // this database exclude each other.
                await LockAsync(pdb.ScalarAsync<bool>("SELECT pg_try_advisory_xact_lock(@k)",
                    new { k = SetupLock }));

                // Only the tenants table is checked here. A join is refused when any school
                // exists, including one that was cloned earlier.
                if (await pdb.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM tenants)"))
                    throw new DomainError("not_empty",
                        "This campus host already has a school. Joining from the cloud is only for a " +
                        "new, empty installation.", 409);

                // The hello callback runs inside the clone and stores its result in hello. The
                // licence token and error are read from it only after commit.
                var cloned = await new HostJoin(net).CloneFromCloudAsync(pdb, cloudUrl, key,
                    async () => hello = await DraraRix.Core.Sync.HostLinks.HelloAsync(
                        net, cloudUrl, key, http.RequestAborted, Device(licence, options.Version)),
                    null, http.RequestAborted);

                // The host link the clone claimed.
                var (tenant, campus) = await pdb.FirstOrDefaultAsync<(Guid, Guid)>(
                    "SELECT tenant_id, campus_id FROM host_links LIMIT 1");

                // Owner mode runs this host as a replica; set before clearing the gate.
                if (req.Mode == "owner")
                    await pdb.ExecuteAsync("UPDATE host_links SET mode = 'replica', replica_state = '{}'::jsonb");
                // The mode must already be set to replica (owner mode) before the gate is reset,
                // so that whatever reads the gate next sees the final mode.
                ReplicaGate.Reset();
                // The tenant and campus come from the single host_links row the clone wrote. The
                // audit entry below is filed under that campus.
                await pdb.SetContextAsync(tenant, campus);
                await new Audit(pdb).RecordAsync("sync.joined", "campus", campus, null,
                    new { from = cloudUrl, tables = cloned.Tables.Values.Sum() });
                return cloned;
            }, IsolationLevel.ReadCommitted);

            // The licence that arrived with the hello installs itself now, before the staff reach
            // the sign-in screen. A refusal does not undo the join: it is recorded and shown as a
            // warning.
            bool activated;
            // Licence activation runs outside the join transaction, so a failure here cannot roll
            // back the cloned data.
            try
            {
                activated = await new LicenceService(licence, net, pdb, cloudUrl, options.Version)
                    .TakeFromJoinAsync(hello?.LicenceToken, hello?.LicenceError);
            }
            catch (DomainError refused)
            {
                activated = false;
                // A refusal thrown as DomainError is recorded by a second call with no token and
                // the refusal message. The join still reports success.
                await new LicenceService(licence, net, pdb, cloudUrl, options.Version)
                    .TakeFromJoinAsync(null, refused.Message);
            }

            // The :school and :campus placeholders are filled from the args, so the app can render
            // the template or use the ready-made message.
            var msg = DomainError.Of("joined",
                "This computer now runs :school · :campus. Sign in with your DraraRix online " +
                "email or mobile number and password.",
                200, new (string, object)[] { ("school", cloned.School), ("campus", cloned.Campus) });
            return ApiResults.Data(new
            {
                school = cloned.School,
                campus = cloned.Campus,
                rows = cloned.Tables.Values.Sum(),
                message = msg.Message,
                template = msg.Template,
                args = msg.Args,
                licence_activated = activated,
                licence_warning = activated ? null : hello?.LicenceError,
            });
        });
    }

    // What this computer identifies itself as, at the cloud and in the licence approval queue.
    public static System.Text.Json.Nodes.JsonObject Device(LicenceRuntime licence, string version) => new()
    {
        ["device_fingerprint"] = licence.Device.Fingerprint,
        ["device_hardware"] = licence.Device.Hardware,
        ["device_name"] = Environment.MachineName,
        ["app_version"] = version,
    };

    // Whether this computer is still "waiting for setup". Cloud: always false.
    // Campus: true only until a school exists on this computer.
    public static async Task<bool> NeedsSetupAsync(CampusSession db, ServerOptions options)
    {
        // The edition check comes first. On the cloud edition the database is never queried.
        return options.Edition == "campus" && await db.ScalarAsync<int>("SELECT eb_tenant_count()") == 0;
    }

    private static void Guard(HttpContext http, ServerOptions options)
    {
        // Off the campus edition the routes answer 404, as if they did not exist.
        if (options.Edition != "campus")
            throw new DomainError("not_found", "Not found.", 404);
        if (!FromThisComputer(http.Connection))
            throw new DomainError("not_on_host", "Set up the school on the campus host computer.", 403);
    }

    // Decided only from the transport of the request: a loopback address, or this server's own
    // address, with IPv4-mapped IPv6 addresses unwrapped first.
    internal static bool FromThisComputer(ConnectionInfo c)
    {
        // A connection with no known remote address, such as an in-process test transport, is
        // never treated as local.
        var remote = c.RemoteIpAddress;
        if (remote is null) return false;
        if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
        if (IPAddress.IsLoopback(remote)) return true;
        var local = c.LocalIpAddress;
        if (local is not null && local.IsIPv4MappedToIPv6) local = local.MapToIPv4();
        return local is not null && remote.Equals(local);
    }

    private static async Task LockAsync(Task<bool> taken)
    {
        if (!await taken)
            throw new DomainError("setup_busy",
                "This computer is being set up already. Wait for it to finish, then sign in.", 409);
    }

    private static DomainError AlreadyHasSchool() => new("not_available",
        "This computer already runs a school. Sign in instead.", 409);

    // Field rules, mirrored to the app's form, with its messages.
    private static Valid Validate(SchoolRequest r)
    {
        // The school name must be 3 to 120 characters after trimming. Surrounding spaces do not
        // count toward either limit.
        var schoolName = RequiredText(r.SchoolName, "school name", min: 3, max: 120);
        var campusName = RequiredText(r.CampusName, "campus name", max: 80);
        var city = Trimmed(r.City);
        if (city is not null && city.Length > 60)
            throw Invalid("The city field must not be greater than 60 characters.");

        // The preset is trimmed before the lookup, so " basic " matches a preset named "basic".
        var preset = Trimmed(r.Preset) ?? throw Invalid("The preset field is required.");
        if (!SchoolProvisioner.Presets.ContainsKey(preset))
            throw Invalid("The selected preset is invalid.");

        var monthlyTuition = Trimmed(r.MonthlyTuition) ?? throw Invalid("The monthly tuition field is required.");
        // One to seven digits, with no sign, decimals or separators. The largest accepted value is
        // 9999999.
        if (!Tuition().IsMatch(monthlyTuition))
            throw Invalid("The monthly tuition field format is invalid.");

        var ownerName = RequiredText(r.OwnerName, "owner name", max: 120);
        var email = Trimmed(r.Email);
        if (email is not null && !Email().IsMatch(email))
            throw Invalid("Enter a valid email address.");
        if (email is not null && email.Length > 120)
            throw Invalid("The email field must not be greater than 120 characters.");

        var phone = Trimmed(r.Phone);
        if (phone is not null && phone.Length > 20)
            throw Invalid("Enter a valid mobile number (for example 0300-1234567).");
        // Email and phone are trimmed and length-checked before this call. The owner's contact
        // details come from its result, not from the raw fields.
        var contact = LoginIdentifier.Clean(email, phone, r.Username);

        // The password is never trimmed. Leading and trailing spaces are kept and counted in the 8
        // to 200 length range.
        var password = r.Password is { Length: > 0 } p ? p
            : throw Invalid("The password field is required.");
        if (password.Length < 8) throw Invalid("The password field must be at least 8 characters.");
        if (password.Length > 200)
            throw Invalid("The password field must not be greater than 200 characters.");
        if (password != r.PasswordConfirmation)
            throw Invalid("The password field confirmation does not match.");

        // The Tuition pattern already guarantees digits only, so this parse cannot fail.
        // InvariantCulture keeps it independent of the server locale.
        return new Valid(schoolName, campusName, city, preset, decimal.Parse(monthlyTuition,
            CultureInfo.InvariantCulture), ownerName, contact.Email, contact.Phone, password);
    }

    // ID prefix: the initials of the first three words, uppercased; "SCH" when there are none.
    internal static string Prefix(string schoolName)
    {
        // A null separator array splits on any whitespace, and empty entries are dropped. "green
        // valley high school" gives the initials "gvhs".
        var initials = string.Concat(
            schoolName.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(w => w[0]));
        // Only the first three initials are kept: "gvhs" becomes "gvh" and then "GVH". A name of
        // only spaces gives "SCH".
        var prefix = initials.Length > 3 ? initials[..3] : initials;
        return prefix.Length == 0 ? "SCH" : prefix.ToUpperInvariant();
    }

    [GeneratedRegex("^[0-9]{1,7}$")]
    private static partial Regex Tuition();

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex Email();

    [GeneratedRegex(@"^http://(localhost|127\.0\.0\.1)(:\d+)?$")]
    private static partial Regex LocalCloud();

    /// <summary>
    /// Whitespace-only input counts as absent, the same as null.
    /// </summary>
    internal static string? Trimmed(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    internal static DomainError Invalid(string message) => new("validation_failed", message, 422);

    internal static string RequiredText(string? v, string field, int? min = null, int max = int.MaxValue)
    {
        var text = Trimmed(v) ?? throw Invalid("The " + field + " field is required.");
        // With min left null, any non-empty trimmed text meets the lower bound.
        if (min is int least && text.Length < least)
            throw Invalid($"The {field} field must be at least {least} characters.");
        if (text.Length > max)
            throw Invalid($"The {field} field must not be greater than {max} characters.");
        return text;
    }

    public sealed record SchoolRequest(
        string? SchoolName, string? CampusName, string? City, string? Preset, string? MonthlyTuition,
        string? OwnerName, string? Username, string? Email, string? Password, string? PasswordConfirmation,
        string? DeviceName, string? Phone = null);

    private sealed record Valid(string SchoolName, string CampusName, string? City, string Preset,
        decimal MonthlyTuition, string OwnerName, string? Email, string? Phone, string Password);

    public sealed record JoinRequest(string? CloudUrl, string? Key, string? Mode = null);
}
