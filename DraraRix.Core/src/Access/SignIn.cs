using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using DraraRix.Core.Data;

namespace DraraRix.Core.Access;

/// <summary>
/// The sign-in seam: email or mobile -> user -> memberships -> session contexts.
///
/// the lookup crosses tenants, and <c>eb_auth_lookup()</c> (SECURITY DEFINER) is what lets it.
/// </summary>
public sealed class SignIn(CampusSession db)
{
    /// <summary>
    /// Verifying against this when no account matched keeps a failed sign-in and a wrong-password
    /// sign-in the same speed, so the response cannot be used to enumerate who has an account.
    /// </summary>
    private static readonly string DummyHash = HashPassword(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));

    /// <summary>
    /// The lowercase names mirror the SQL column names, so rows map by name.
    /// </summary>
    public sealed record Membership(Guid tenant_id, string tenant_name, string kind);

    public sealed record Result(
        Guid UserId, Guid TenantId, string Kind, Guid? CampusId,
        IReadOnlyList<Membership> Memberships);

    public async Task<Result> AttemptAsync(string login, string password, Guid? tenantId = null)
    {
        // Surrounding whitespace is trimmed from the login before lookup.
        var row = await db.FirstOrDefaultAsync<LookupRow>(
            "SELECT * FROM eb_auth_lookup(@l)", new { l = login.Trim() });

        // Always verify, whether or not the account exists.
        var passes = VerifyPassword(password, row?.password ?? DummyHash);
        // Unknown login and wrong password give the same error, so the two cannot be told apart.
        if (row is null || !passes)
        {
            throw new DomainError("invalid_credentials", "Email/mobile or password is wrong.", 422);
        }
        // This is checked only after the password passes, so only someone with the right password
        // learns that the account is disabled.
        if (!row.is_active)
        {
            throw new DomainError("account_disabled", "This account has been disabled. Ask the school office.", 403);
        }

        var memberships = (await db.QueryAsync<Membership>(
            "SELECT tenant_id, tenant_name, kind FROM eb_user_memberships(@u)", new { u = row.id })).ToList();
        if (memberships.Count == 0)
        {
            throw new DomainError("no_school", "This account is not linked to any school yet.", 403);
        }

        // Without a requested tenant, the first membership in the function's order is used.
        var chosen = tenantId is { } t
            ? memberships.FirstOrDefault(m => m.tenant_id == t)
            : memberships[0];
        if (chosen is null)
        {
            throw new DomainError("no_school", "This account is not linked to that school.", 403);
        }

        // Enter the tenant and user before any campus is chosen, so the campus lookups below run under them.
        await db.SetContextAsync(chosen.tenant_id, null, row.id);
        // The campus comes from the first assigned campus, or else the oldest active campus, with
        // code breaking ties. It stays null if neither exists.
        var campus = await db.ScalarAsync<Guid?>(
                         "SELECT campus_id FROM role_assignments WHERE user_id = @u AND campus_id IS NOT NULL LIMIT 1",
                         new { u = row.id })
                     ?? await db.ScalarAsync<Guid?>(
                         "SELECT id FROM campuses WHERE is_active ORDER BY created_at, code LIMIT 1", null);
        await db.SetContextAsync(chosen.tenant_id, campus, row.id);

        return new Result(row.id, chosen.tenant_id, chosen.kind, campus, memberships);
    }

    private sealed record LookupRow(Guid id, string password, bool is_active);

    public static bool VerifyPassword(string password, string hash)
    {
        // A null or empty stored hash never verifies.
        if (string.IsNullOrEmpty(hash))
        {
            return false;
        }
        try
        {
            return BCrypt.Net.BCrypt.Verify(password, hash);
        }
        catch (BCrypt.Net.SaltParseException)
        {
            // Fail closed on a stored hash this library cannot parse.
            return false;
        }
    }

    /// <summary>Stored with the $2y$ prefix that PHP's bcrypt produces instead of $2a$.</summary>
    public static string HashPassword(string password) =>
        BCrypt.Net.BCrypt.HashPassword(password, 12).Replace("$2a$", "$2y$");

    // ---------------------------------------------------------------------------------- device tokens

    public sealed record IssuedToken(string Token, Guid TokenId, DateTimeOffset? ExpiresAt, string Kind);

    /// <summary>
    /// Opaque bearer token. Plain text is returned exactly once; only the sha256 is stored —
    /// a leaked database must not leak live sessions.
    /// </summary>
    public async Task<IssuedToken> IssueAsync(string kind, string deviceName, Guid userId, Guid? campusId, TimeSpan? lifetime = null)
    {
        // The prefix plus 48 characters from a 62-character alphabet gives a 51-character token.
        var plain = "eb_" + RandomString(48);
        // A null lifetime stores a null expires_at, so the token has no expiry.
        var expires = lifetime is { } l ? DateTimeOffset.UtcNow.Add(l) : (DateTimeOffset?)null;
        var id = await db.ScalarAsync<Guid>(
            """
            INSERT INTO device_tokens (tenant_id, campus_id, user_id, kind, name, token_hash, expires_at, created_at, updated_at)
            VALUES (@t, @c, @u, @k, @n, @h, @e, now(), now()) RETURNING id
            """,
            new
            {
                t = db.Tenant,
                c = campusId,
                u = userId,
                k = kind,
                n = deviceName.Length > 120 ? deviceName[..120] : deviceName,
                h = Sha256(plain),
                e = expires,
            });
        // This is the only place the plain token is returned, and it cannot be recovered
        // afterwards.
        return new IssuedToken(plain, id, expires, kind);
    }

    public sealed record ResolvedToken(Guid token_id, Guid tenant_id, Guid? campus_id, Guid? user_id, string kind, string? host_id);

    /// <summary>
    /// Resolve a bearer to its owner via eb_resolve_token (SECURITY DEFINER), NOT by reading
    /// device_tokens directly.
    /// </summary>
    public Task<ResolvedToken?> ResolveAsync(string plain) =>
        db.FirstOrDefaultAsync<ResolvedToken>("SELECT token_id, tenant_id, campus_id, user_id, kind, host_id FROM eb_resolve_token(@h)", new { h = Sha256(plain) });

    /// <summary>
    /// Resolve a bearer AND adopt the request context it carries in the same statement: the
    /// set_config calls run in the query that resolves the token. AdoptContext then mirrors it in
    /// memory for the rest of this request.
    /// </summary>
    public async Task<ResolvedToken?> ResolveAndEnterAsync(string plain)
    {
        var hash = Sha256(plain);
        // The WHERE clause evaluates set_config once for each row the function returns, so the
        // context is set only when the token resolves. The IS NOT NULL tests are always true and
        // are there only to make the calls run. Coalescing to '' keeps a null tenant or user from
        // being passed to set_config. Passing false keeps the settings for the session instead of
        // only the current transaction.
        var resolved = await db.FirstOrDefaultAsync<ResolvedToken>(
            """
            SELECT r.token_id, r.tenant_id, r.campus_id, r.user_id, r.kind, r.host_id FROM eb_resolve_token(@h) r
            WHERE set_config('app.tenant_id', coalesce(r.tenant_id::text, ''), false) IS NOT NULL
              AND set_config('app.user_id', coalesce(r.user_id::text, ''), false) IS NOT NULL
            """,
            new { h = hash });
        if (resolved is not null)
        {
            // This must match the values just set in the database, so the in-memory context and
            // the database session agree.
            db.AdoptContext(resolved.tenant_id, resolved.campus_id, resolved.user_id);
        }
        return resolved;
    }

    private static readonly ConcurrentDictionary<Guid, DateTime> Touched = new();

    /// <summary>last_used_at at most every 5 minutes, and each token at most once a minute from this instance.</summary>
    public async Task TouchAsync(Guid tokenId)
    {
        var now = DateTime.UtcNow;
        if (Touched.TryGetValue(tokenId, out var last) && now - last < TimeSpan.FromMinutes(1))
        {
            return;
        }
        // The five-minute test in the database caps writes across all instances, while the
        // in-memory minute check only saves the round trip from this instance.
        await db.ExecuteAsync(
            "UPDATE device_tokens SET last_used_at = now() WHERE id = @id AND (last_used_at IS NULL OR last_used_at < now() - interval '5 minutes')",
            new { id = tokenId });
        // Clearing is how this map stays bounded. The only cost is extra UPDATEs, which the
        // five-minute filter still absorbs.
        if (Touched.Count > 10_000)
        {
            Touched.Clear();
        }
        Touched[tokenId] = now;
    }

    /// <summary>
    /// Revoking sets a timestamp and leaves the row in place.
    /// </summary>
    public Task RevokeAsync(Guid tokenId) =>
        db.ExecuteAsync("UPDATE device_tokens SET revoked_at = now(), updated_at = now() WHERE id = @id", new { id = tokenId });

    /// <summary>
    /// This yields 64 lowercase hex characters, and it must stay identical here and at issue time
    /// or stored hashes will not match.
    /// </summary>
    public static string Sha256(string s) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    private static string RandomString(int n)
    {
        // Alnum only — safe in a URL without further escaping.
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        var bytes = RandomNumberGenerator.GetBytes(n);
        var sb = new StringBuilder(n);
        foreach (var b in bytes)
        {
            sb.Append(alphabet[b % alphabet.Length]);
        }
        return sb.ToString();
    }
}
