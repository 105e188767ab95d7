/*
 * Manages a school's staff sign-ins, the roles each person holds per campus, and custom roles with
 * their permission sets. Every public method first requires "roles.manage" through an Authorizer
 * bound to the same session. Lists load users and their role assignments in separate queries and
 * join them in memory by user id. Writes run inside one transaction and end with an audit record.
 * Grants are first reduced to known role and campus ids, then checked so callers can only give
 * permissions they hold themselves, and edits that could drop an owner recount owners after
 * writing.
 */
using DraraRix.Core.Access;
using DraraRix.Core.Data;

namespace DraraRix.Core.Settings;

/// <summary>Staff sign-ins, the people and roles they hold, and who may grant what</summary>
public sealed class UsersAndRoles
{
    /// <summary>
    /// The one session used for all queries here; it is also handed to the Authorizer below.
    /// </summary>
    private readonly CampusSession db;

    public UsersAndRoles(CampusSession db)
    {
        this.db = db;
        // Built once per instance, so every permission check in this class goes through the same
        // Authorizer on the same session.
        Auth = new Authorizer(db);
    }

    private Authorizer Auth { get; }

    /// <summary>Staff of this school, with the roles they hold</summary>
    public async Task<IReadOnlyList<UserRow>> UsersAsync()
    {
        // The permission check runs before any query, so an unauthorised caller reads nothing.
        await Auth.RequireAsync("roles.manage");
        // All assignments are loaded in one query and grouped by user_id. ToLookup keeps source
        // order within each group, so each person's roles stay sorted by role name, with
        // school-wide (NULL campus) rows first.
        var assign = (await db.QueryAsync<UserRole>("""
            SELECT ra.user_id, ra.role_id, ra.campus_id, r.name AS role, r.key, c.name AS campus
            FROM role_assignments ra JOIN roles r ON r.id = ra.role_id LEFT JOIN campuses c ON c.id = ra.campus_id
            ORDER BY r.name, c.name NULLS FIRST
            """)).ToLookup(a => a.user_id);
        // Only staff memberships are listed: active people first, then by name, with id as a
        // tiebreak. last_device is the latest last_used_at over the user's device tokens, and null
        // when they have none.
        var users = (await db.QueryAsync<UserRow>("""
            SELECT u.id, u.name, u.username, u.phone, u.email, u.login_email, u.login_mobile, m.is_active, m.created_at,
                   (SELECT max(d.last_used_at) FROM device_tokens d WHERE d.user_id = u.id) AS last_device
            FROM memberships m JOIN users u ON u.id = m.user_id WHERE m.kind = 'staff'
            ORDER BY m.is_active DESC, u.name, u.id
            """)).ToList();
        // A user with no assignments gets an empty list, because a lookup yields an empty sequence
        // for a missing key.
        foreach (var u in users) u.roles = [.. assign[u.id]];
        return users;
    }

    /// <summary>A page of staff with their roles, searched on name, username, e-mail and phone</summary>
    public async Task<Paged<UserRow>> UsersPageAsync(string? q, PageRequest request)
    {
        await Auth.RequireAsync("roles.manage");
        var args = new Dapper.DynamicParameters();
        // The search condition is appended after AND in the FROM clause below, and its parameters
        // travel in args.
        var search = ListSearch.Parse(q).Sql(args, ["u.name", "u.username", "u.email"], null, ["u.phone"]);
        // The select list, the FROM/WHERE part and the ordering are passed separately. The
        // ordering is the same as in UsersAsync.
        var page = await Paging.OffsetAsync<UserRow>(db, """
            u.id, u.name, u.username, u.phone, u.email, u.login_email, u.login_mobile, m.is_active, m.created_at,
            (SELECT max(d.last_used_at) FROM device_tokens d WHERE d.user_id = u.id) AS last_device
            """, "FROM memberships m JOIN users u ON u.id = m.user_id WHERE m.kind = 'staff' AND " + search,
            "m.is_active DESC, u.name, u.id", args, request);
        var ids = page.Items.Select(u => u.id).ToArray();
        // Assignments are fetched only for the users on this page, passing their ids as an array
        // to ANY(@ids).
        var assign = (await db.QueryAsync<UserRole>("""
            SELECT ra.user_id, ra.role_id, ra.campus_id, r.name AS role, r.key, c.name AS campus
            FROM role_assignments ra JOIN roles r ON r.id = ra.role_id LEFT JOIN campuses c ON c.id = ra.campus_id
            WHERE ra.user_id = ANY(@ids) ORDER BY r.name, c.name NULLS FIRST
            """, new { ids })).ToLookup(a => a.user_id);
        foreach (var u in page.Items) u.roles = [.. assign[u.id]];
        return page;
    }

    public async Task<IReadOnlyList<RoleChoice>> RoleChoicesAsync()
    {
        await Auth.RequireAsync("roles.manage");
        return [.. await db.QueryAsync<RoleChoice>("SELECT id, name, key FROM roles ORDER BY name, id")];
    }

    public async Task<IReadOnlyList<CampusChoice>> CampusChoicesAsync()
    {
        await Auth.RequireAsync("roles.manage");
        // Only active campuses are offered as choices, in creation order.
        return [.. await db.QueryAsync<CampusChoice>("SELECT id, name FROM campuses WHERE is_active ORDER BY created_at, id")];
    }

    /// <summary>Creates a staff sign-in with one or more roles</summary>
    public async Task<Guid> CreateAsync(string name, string? email, string? phone, string? password,
        IEnumerable<RoleGrant> roles, string? legacyUsername = null)
    {
        await Auth.RequireAsync("roles.manage");
        // A null name becomes empty and is rejected. All validation and permission checks run
        // before the transaction opens.
        var n = (name ?? "").Trim();
        if (n.Length == 0) throw new DomainError("name_required", "Give the person's name.", 422);
        AssertPhone(phone);
        var contact = LoginIdentifier.Clean(email, phone, legacyUsername);
        AssertPassword(password);
        var clean = await CleanRolesAsync(roles);
        await AssertCanGrantAsync(clean);
        await LoginIdentifier.AssertFreeAsync(db, contact);

        return await db.InTransactionAsync(async () =>
        {
            var user = Guid.CreateVersion7();
            // password! is non-null here because AssertPassword counts null as zero characters and
            // rejects it. The name is cut to 255 characters.
            await db.ExecuteAsync("INSERT INTO users (id, name, email, password, phone, created_at, updated_at) VALUES (@id, @n, @e, @p, @phone, now(), now())",
                new { id = user, n = Cut(n, 255), e = contact.Email, p = SignIn.HashPassword(password!), phone = contact.Phone });
            await db.ExecuteAsync("INSERT INTO memberships (tenant_id, user_id, kind, created_at, updated_at) VALUES (@t, @u, 'staff', now(), now())",
                new { t = db.Tenant, u = user });
            // This runs after the users row exists, receiving the new id and the cleaned contact.
            await LoginIdentifier.AssertKeyedAsync(db, user, contact);
            await InsertRolesAsync(user, clean);
            // The audit keeps only the granted role ids, not the campuses.
            await new Audit(db).RecordAsync("user.created", "user", user, null, new { roles = clean.Select(r => r.role_id).ToArray() });
            return user;
        }, System.Data.IsolationLevel.ReadCommitted);
    }

    /// <summary>Edits the person and replaces all their role assignments in one move</summary>
    public async Task UpdateAsync(Guid userId, string? name, string? email, string? phone, IEnumerable<RoleGrant> roles)
    {
        await Auth.RequireAsync("roles.manage");
        AssertPhone(phone);
        var clean = await CleanRolesAsync(roles);
        // The checks run inside the transaction, so they see the same rows that the writes below
        // change.
        await db.InTransactionAsync(async () =>
        {
            await StaffMemberAsync(userId);
            // The caller must hold every permission the person holds now, as well as everything
            // being granted.
            await AssertMayChangeAsync(userId);
            await AssertCanGrantAsync(clean);
            var before = await db.FirstOrDefaultAsync<LoginIdentifier.Contact>("SELECT email AS \"Email\", phone AS \"Phone\" FROM users WHERE id = @id", new { id = userId });
            // An omitted email falls back to the stored one, while phone is passed on exactly as
            // given.
            var contact = LoginIdentifier.Clean(email ?? before?.Email, phone, null);
            await LoginIdentifier.AssertFreeAsync(db, contact, userId, before);
            // Deleting and then inserting replaces the whole assignment set; any grant not
            // resubmitted is removed.
            await db.ExecuteAsync("DELETE FROM role_assignments WHERE user_id = @u", new { u = userId });
            await InsertRolesAsync(userId, clean);
            // This counts owners after the new assignments are written. Removing the last
            // school-wide owner role, including from oneself, therefore throws inside the
            // transaction.
            await AssertOwnerRemainsAsync();
            await db.ExecuteAsync("UPDATE users SET name = @n, email = @e, phone = @p, updated_at = now() WHERE id = @id",
                new { id = userId, n = Cut((name ?? "").Trim(), 255), e = contact.Email, p = contact.Phone });
            // Only the identifiers that changed are passed on. Example: same email with a new
            // phone gives Contact(null, newPhone).
            if (LoginIdentifier.Email(before?.Email) != contact.Email || LoginIdentifier.Mobile(before?.Phone) != LoginIdentifier.Mobile(contact.Phone))
            {
                await LoginIdentifier.AssertKeyedAsync(db, userId, new LoginIdentifier.Contact(
                    LoginIdentifier.Email(before?.Email) != contact.Email ? contact.Email : null,
                    LoginIdentifier.Mobile(before?.Phone) != LoginIdentifier.Mobile(contact.Phone) ? contact.Phone : null));
            }
            await new Audit(db).RecordAsync("user.roles_changed", "user", userId, null, new { roles = clean.Select(r => r.role_id).ToArray() });
        });
        // Runs only after the transaction has returned, so it follows the written assignment
        // change.
        Auth.Flush();
    }

    /// <summary>Also ends their device sessions — a person who must not sign in stays signed out</summary>
    public async Task SetActiveAsync(Guid userId, bool active)
    {
        await Auth.RequireAsync("roles.manage");
        // Refused before any database work; a caller may still reactivate their own sign-in.
        if (!active && userId == db.UserId)
            throw new DomainError("self", "You cannot deactivate your own sign-in.", 422);
        await db.InTransactionAsync(async () =>
        {
            var member = await StaffMemberAsync(userId);
            await AssertMayChangeAsync(userId);
            await db.ExecuteAsync("UPDATE memberships SET is_active = @a, updated_at = now() WHERE id = @id", new { a = active, id = member });
            if (!active)
            {
                // Deactivation updates first and then counts, so deactivating the last active
                // school-wide owner fails.
                await AssertOwnerRemainsAsync();
                // Only tokens not yet revoked are stamped; earlier revocations keep their times.
                await db.ExecuteAsync("UPDATE device_tokens SET revoked_at = now() WHERE user_id = @u AND revoked_at IS NULL", new { u = userId });
            }
            await new Audit(db).RecordAsync(active ? "user.reactivated" : "user.deactivated", "user", userId);
        });
    }

    public async Task ResetPasswordAsync(Guid userId, string password)
    {
        await Auth.RequireAsync("roles.manage");
        AssertPassword(password);
        await db.InTransactionAsync(async () =>
        {
            var member = await StaffMemberAsync(userId);
            await AssertMayChangeAsync(userId);
            await db.ExecuteAsync("UPDATE users SET password = @p, updated_at = now() WHERE id = @id",
                new { p = SignIn.HashPassword(password), id = userId });
            // The membership's updated_at is touched as well as the user's.
            await db.ExecuteAsync("UPDATE memberships SET updated_at = now() WHERE id = @id", new { id = member });
            // everyone signs in again — a forgotten password must stop whoever had it
            await db.ExecuteAsync("UPDATE device_tokens SET revoked_at = now() WHERE user_id = @u AND revoked_at IS NULL", new { u = userId });
            await new Audit(db).RecordAsync("user.password_reset", "user", userId);
        });
    }

    // ---- custom roles ------------------------------------------------

    /// <summary>Roles with their permissions and how many people hold them, the owner role first</summary>
    public async Task<IReadOnlyList<RoleRow>> RolesAsync()
    {
        await Auth.RequireAsync("roles.manage");
        var perms = (await db.QueryAsync<(Guid role_id, string permission)>("SELECT role_id, permission FROM role_permissions")).ToLookup(p => p.role_id, p => p.permission);
        // Counts distinct users, so a person holding one role at three campuses counts once.
        var counts = (await db.QueryAsync<(Guid role_id, int n)>("SELECT role_id, count(DISTINCT user_id)::int AS n FROM role_assignments GROUP BY role_id")).ToDictionary(c => c.role_id, c => c.n);
        // Maps each known permission to its position in Permission.All() for display order.
        var order = Permission.All().Select((p, i) => (p, i)).ToDictionary(x => x.p, x => x.i);
        // key = 'owner' is true only for the owner role, and DESC puts true first.
        var rows = (await db.QueryAsync<RoleRow>("SELECT id, key, name, is_system FROM roles ORDER BY key = 'owner' DESC, name, id")).ToList();
        foreach (var r in rows)
        {
            // Permissions missing from Permission.All() sort last via int.MaxValue. OrderBy is
            // stable, so they keep query order among themselves.
            r.permissions = perms[r.id].OrderBy(p => order.GetValueOrDefault(p, int.MaxValue)).ToList();
            r.people = counts.GetValueOrDefault(r.id);
        }
        return rows;
    }

    /// <summary>Creates a custom role (roleId absent) or renames one and replaces its permissions.
    /// The Owner role always has every permission; you cannot hand out what you do not have</summary>
    public async Task<Guid> SaveRoleAsync(Guid? roleId, string name, IEnumerable<string> permissions)
    {
        await Auth.RequireAsync("roles.manage");
        // Duplicates in the request are removed before checking and inserting. A null name is
        // stored as empty.
        var wanted = permissions.Distinct().ToList();
        var n = (name ?? "").Trim();
        return await db.InTransactionAsync(async () =>
        {
            if (roleId is { } id)
            {
                // the role's permission set is read under a row lock, and AssertHolds sees exactly
                // that set. Two admins granting each other's permissions at the same time cannot
                // both succeed: the second waits for the first, whose escalation check then runs
                // against a set that already contains its changes.
                var key = await db.ScalarAsync<string>("SELECT key FROM roles WHERE id = @id FOR UPDATE", new { id })
                    ?? throw new DomainError("not_found", "Role not found.", 404);
                // The owner role's permissions cannot be edited at all.
                if (key == "owner") throw new DomainError("owner_fixed", "The owner role always has every permission.", 422);
                var current = (await db.QueryAsync<string>("SELECT permission FROM role_permissions WHERE role_id = @id", new { id })).ToList();
                // Only permissions being added are checked, against the caller's holding with a
                // null campus. Example: current {a,b}, wanted {b,c} → only c is checked; removing
                // a needs no check.
                await AssertHoldsAsync(wanted.Except(current), null);
                await db.ExecuteAsync("UPDATE roles SET name = @n, updated_at = now() WHERE id = @id", new { n = Cut(n, 255), id });
            }
            else
            {
                // A new role's whole set is checked, because none of it exists yet.
                await AssertHoldsAsync(wanted, null);
                id = Guid.CreateVersion7();
                // The key is "custom_" followed by six random characters from RandomKey.
                await db.ExecuteAsync("INSERT INTO roles (id, tenant_id, key, name, is_system, created_at, updated_at) VALUES (@id, @t, @k, @n, false, now(), now())",
                    new { id, t = db.Tenant, k = $"custom_{RandomKey()}", n = Cut(n, 255) });
            }
            // The old set is deleted and the wanted set inserted, so the stored set ends up
            // exactly equal to wanted.
            await db.ExecuteAsync("DELETE FROM role_permissions WHERE role_id = @id", new { id });
            foreach (var p in wanted)
                await db.ExecuteAsync("INSERT INTO role_permissions (id, tenant_id, role_id, permission) VALUES (@id, @t, @r, @p)",
                    new { id = Guid.CreateVersion7(), t = db.Tenant, r = id, p });
            await new Audit(db).RecordAsync("role.saved", "role", id, null, new { permissions = wanted });
            return id;
        });
    }

    // ---- helpers ------------------------------------------------------

    public sealed class UserRole
    {
        public Guid user_id { get; set; }
        public Guid role_id { get; set; }
        public string role { get; set; } = "";
        public string key { get; set; } = "";
        public Guid? campus_id { get; set; }
        public string? campus { get; set; }
    }

    public sealed class UserRow
    {
        public Guid id { get; set; }
        public string name { get; set; } = "";
        public string? username { get; set; }
        public string? phone { get; set; }
        public string? email { get; set; }
        public string? login_email { get; set; }
        public string? login_mobile { get; set; }
        /// <summary>
        /// Shows the username only when neither a login email nor a login mobile is recorded.
        /// </summary>
        public string? legacy_username => login_email != null || login_mobile != null ? null : username;
        /// <summary>
        /// &amp;&amp; binds tighter than ||. True when a contact email or phone yields a login
        /// value but no login identifier of that kind is recorded.
        /// </summary>
        public bool shared_contact =>
            LoginIdentifier.Email(email) != null && login_email == null ||
            LoginIdentifier.Mobile(phone) != null && login_mobile == null;
        public bool is_active { get; set; }
        public DateTime? created_at { get; set; }
        public DateTime? last_device { get; set; }
        public IReadOnlyList<UserRole> roles { get; set; } = [];
    }

    public sealed class RoleRow
    {
        public Guid id { get; set; }
        public string key { get; set; } = "";
        public string name { get; set; } = "";
        public bool is_system { get; set; }
        public IReadOnlyList<string> permissions { get; set; } = [];
        public int people { get; set; }
    }

    /// <summary>
    /// Raw form values; either id may be missing or malformed.
    /// </summary>
    public sealed record RoleGrant(string? RoleId, string? CampusId = null);
    public sealed record RoleChoice(Guid id, string name, string key);
    public sealed record CampusChoice(Guid id, string name);
    /// <summary>
    /// A parsed grant whose campus_id is null when the grant applies school-wide.
    /// </summary>
    private sealed record CleanRole(Guid role_id, Guid? campus_id);

    /// <summary>Turns the form rows into valid, de-duplicated grants (unknown role ids and dead
    /// campus ids ignored — the form is not trusted)</summary>
    private async Task<IReadOnlyList<CleanRole>> CleanRolesAsync(IEnumerable<RoleGrant> roles)
    {
        // Both id sets are loaded once, so each grant is checked in memory.
        var valid = (await db.QueryAsync<Guid>("SELECT id FROM roles")).ToHashSet();
        var campuses = (await db.QueryAsync<Guid>("SELECT id FROM campuses")).ToHashSet();
        var seen = new Dictionary<string, CleanRole>();
        foreach (var g in roles ?? [])
        {
            Guid roleId;
            // Grants with a missing, malformed or unknown role id are skipped silently.
            if (!Guid.TryParse(g.RoleId, out roleId) || !valid.Contains(roleId)) continue;
            Guid? campus = null;
            if (!string.IsNullOrWhiteSpace(g.CampusId))
            {
                // An unparseable or unknown campus drops the whole grant rather than turning it
                // school-wide.
                if (!Guid.TryParse(g.CampusId, out var cid) || !campuses.Contains(cid)) continue;
                campus = cid;
            }
            // The role|campus key de-duplicates and TryAdd keeps the first. Two rows for the same
            // role with no campus give one grant.
            seen.TryAdd($"{roleId}|{campus}", new CleanRole(roleId, campus));
        }
        // Raised also when every submitted row was dropped above.
        if (seen.Count == 0) throw new DomainError("role_required", "Give the person at least one role.", 422);
        return [.. seen.Values];
    }

    private async Task InsertRolesAsync(Guid user, IEnumerable<CleanRole> roles)
    {
        foreach (var r in roles)
            await db.ExecuteAsync("INSERT INTO role_assignments (id, tenant_id, user_id, role_id, campus_id, created_at, updated_at) VALUES (@id, @t, @u, @r, @c, now(), now())",
                new { id = Guid.CreateVersion7(), t = db.Tenant, u = user, r = r.role_id, c = r.campus_id });
    }

    /// <summary>Permissions must be within the granter's own holding at the granted campus
    /// (admins cannot grant what they do not have)</summary>
    private async Task AssertHoldsAsync(IEnumerable<string> permissions, Guid? campus)
    {
        // Without a signed-in user this is reported as lacking "roles.manage".
        var me = db.UserId ?? throw DomainError.Forbidden("roles.manage");
        // The caller's permissions at the given campus; null is passed for school-wide grants and
        // for role edits.
        var mine = await Auth.PermissionsForAsync(me, campus);
        // Every missing permission is collected, so the error names them all at once.
        var missing = permissions.Where(p => !mine.Contains(p)).ToList();
        if (missing.Count > 0)
            throw DomainError.Of("escalation", "You can only give permissions you have yourself (:permissions).",
                403, ("permissions", string.Join(", ", missing)));
    }

    /// <summary>Checks every grant against what the granter can give at that scope</summary>
    private async Task AssertCanGrantAsync(IEnumerable<CleanRole> roles)
    {
        foreach (var r in roles)
        {
            // Loads the role's permission set once for each grant and checks it at that grant's
            // own campus.
            var permissions = await db.QueryAsync<string>("SELECT permission FROM role_permissions WHERE role_id = @r", new { r = r.role_id });
            await AssertHoldsAsync(permissions, r.campus_id);
        }
    }

    /// <summary>Changing or removing a person's sign-in needs every permission they hold</summary>
    private async Task AssertMayChangeAsync(Guid userId)
    {
        var roles = (await db.QueryAsync<CleanRole>("SELECT role_id, campus_id FROM role_assignments WHERE user_id = @u", new { u = userId })).ToList();
        // Reuses the grant check on the person's current assignments, replacing only the
        // escalation message. A person with no assignments passes.
        try { await AssertCanGrantAsync(roles); }
        catch (DomainError e) when (e.Code == "escalation")
        { throw new DomainError("escalation", "This person has permissions you do not have, so only someone who has them can change this sign-in.", 403); }
    }

    private static void AssertPassword(string? password)
    {
        // Counts Unicode scalar values, so a surrogate pair counts as one character.
        if ((password ?? "").EnumerateRunes().Count() < 8)
            throw new DomainError("weak_password", "Use at least 8 characters for the password.", 422);
    }

    private async Task<Guid> StaffMemberAsync(Guid userId)
    {
        // Read as Guid? so a missing staff membership comes back as null instead of an empty id.
        var member = await db.ScalarAsync<Guid?>("SELECT id FROM memberships WHERE user_id = @u AND kind = 'staff'", new { u = userId });
        if (member == null) throw new DomainError("not_found", "That person is not on this school’s staff.", 404);
        return member.Value;
    }

    /// <summary>The school must always have at least one active owner with school-wide access</summary>
    private async Task AssertOwnerRemainsAsync()
    {
        // Counts assignment rows, not people, and only school-wide owner assignments held by
        // active staff.
        var owners = await db.ScalarAsync<int>("""
            SELECT count(*)::int FROM role_assignments ra JOIN roles r ON r.id = ra.role_id
            JOIN memberships m ON m.user_id = ra.user_id AND m.kind = 'staff' AND m.is_active
            WHERE r.key = 'owner' AND ra.campus_id IS NULL
            """);
        if (owners == 0) throw new DomainError("last_owner", "The school must keep at least one active owner with school-wide access.", 422);
    }

    private static void AssertPhone(string? phone)
    {
        // Measured after trimming, so surrounding spaces do not count toward the 20.
        if ((phone ?? "").Trim().Length > 20)
            throw new DomainError("invalid", "A phone number has at most 20 characters.", 422);
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// Truncates by UTF-16 code units; "abcdef" with max 4 gives "abcd".
    /// </summary>
    private static string Cut(string s, int max) => s.Length <= max ? s : s[..max];
    /// <summary>
    /// Each of the six characters is drawn independently from the 36 with a cryptographic random
    /// generator.
    /// </summary>
    private static string RandomKey() => new(Enumerable.Range(0, 6)
        .Select(_ => "abcdefghijklmnopqrstuvwxyz0123456789"[System.Security.Cryptography.RandomNumberGenerator.GetInt32(36)]).ToArray());
}
