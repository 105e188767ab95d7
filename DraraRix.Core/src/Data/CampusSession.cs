using System.Data;
using System.Data.Common;
using Dapper;
using static DraraRix.Core.Access.SignIn;
using Npgsql;

namespace DraraRix.Core.Data;

/// <summary>
/// A connection with its campus context stamped. The context lives exactly as long as this
/// object, and RLS reads it back through set_config → current_setting's missing_ok form.
/// Data calls are thin Dapper wrappers that reuse the transaction when one is open.
/// </summary>
public sealed class CampusSession : IAsyncDisposable
{
    /// <summary>
    /// Every session owns its connection; disposing the session returns the connection to the pool,
    /// along with any open transaction.
    /// </summary>
    private readonly NpgsqlConnection _conn;
    private NpgsqlTransaction? _tx;
    private int _depth;

    internal Dictionary<string, IReadOnlySet<string>> Permissions { get; } = new();

    private CampusSession(NpgsqlConnection conn) => _conn = conn;

    public Guid? TenantId { get; private set; }
    public Guid? CampusId { get; private set; }
    public Guid? UserId { get; private set; }
    public NpgsqlConnection Connection => _conn;
    public DraraRix.Core.Licensing.LicenceRuntime? Licence { get; set; }
    public NpgsqlTransaction? Transaction => _tx;

    public static async Task<CampusSession> OpenAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        // A failure past this point would leave the connection open, since no try/catch guards it
        // here.
        var conn = await source.OpenConnectionAsync(ct);
        var s = new CampusSession(conn);
        // Pin the context GUCs with empty values first, so a pooled connection can never carry
        // the previous user's context into a new request. The later SetContextAsync overwrites.
        await s.SetContextAsync(null, null, null);
        // Both GUCs now hold empty strings, so Tenant and Campus throw until a later
        // SetContextAsync supplies real values.
        return s;
    }

    private sealed class TokenRow
    {
        public Guid? token_id { get; set; }
        public Guid? tenant_id { get; set; }
        public Guid? campus_id { get; set; }
        public Guid? user_id { get; set; }
        public string? kind { get; set; }
        public string? host_id { get; set; }
    }

    // The token is the credential — resolve it and adopt its context in one call, so a
    // token from tenant A can never present a forged campus/user.
    public static async Task<(CampusSession Session, ResolvedToken? Token)> OpenWithTokenAsync(
        NpgsqlDataSource source, string tokenHash, CancellationToken ct = default)
    {
        var conn = await source.OpenConnectionAsync(ct);
        var s = new CampusSession(conn);
        try
        {
            // One round trip: the two GUC writes ride along with the resolver, so AdoptContext
            // below costs nothing extra. A LEFT LATERAL keeps an unknown token its empty row
            // instead of dropping it — kind NULL reads as the same "no caller".
            var r = await conn.QuerySingleAsync<TokenRow>(
                """
                SELECT r.token_id, r.tenant_id, r.campus_id, r.user_id, r.kind, r.host_id,
                       set_config('app.tenant_id', coalesce(r.tenant_id::text, ''), false) AS ctx_tenant,
                       set_config('app.user_id', coalesce(r.user_id::text, ''), false) AS ctx_user
                FROM (SELECT 1) AS one LEFT JOIN LATERAL public.eb_resolve_token(@h) AS r ON true
                LIMIT 1
                """, new { h = tokenHash });
            // An unresolved token still gives back a live session with no token, and the caller
            // must dispose it. Only a row with an id, a tenant and a kind counts as a caller.
            if (r.token_id is not { } tokenId || r.tenant_id is not { } tenantId || r.kind is null)
                return (s, null);
            // AdoptContext, not SetContextAsync: the query has already written both GUCs. The
            // campus has no GUC and lives only in this object.
            s.AdoptContext(tenantId, r.campus_id, r.user_id);
            return (s, new ResolvedToken(tokenId, tenantId, r.campus_id, r.user_id, r.kind, r.host_id));
        }
        catch
        {
            // The caller never receives the session on failure, so it is disposed here to give the
            // connection back.
            await s.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// True for non-GET traffic, which a read-only campus refuses.
    /// </summary>
    public bool ReadOnlyRequest { get; set; }

    /// <summary>
    /// A typed 401 whenever no tenant has been set, for example right after OpenAsync.
    /// </summary>
    public Guid Tenant => TenantId ?? throw new DomainError("no_tenant", "No school selected.", 401);

    /// <summary>
    /// The campus the caller's token resolved to; 400, typed, like the missing-tenant 401.
    /// </summary>
    public Guid Campus => CampusId ?? throw new DomainError("no_campus", "No campus selected.", 400);

    /// <summary>The signed-in user; 401, typed, when there is none.</summary>
    public Guid CurrentUserId => UserId ?? throw new DomainError("no_user", "Sign in first.", 401);

    /// <summary>The current campus's name, as documents and reports head it.</summary>
    public async Task<string> GetCampusNameAsync() =>
        await ScalarAsync<string>("SELECT name FROM campuses WHERE id = @c", new { c = Campus }) ?? "";

    /// <summary>
    /// Only the tenant and the user reach the database; the campus stays in memory.
    /// </summary>
    public async Task SetContextAsync(Guid? tenantId = null, Guid? campusId = null, Guid? userId = null)
    {
        // Empty string, not NULL: the policies use current_setting(name, true).
        await _conn.ExecuteAsync(
            "SELECT set_config('app.tenant_id', @t, false), set_config('app.user_id', @u, false)",
            new { t = tenantId?.ToString() ?? "", u = userId?.ToString() ?? "" }, transaction: _tx);
        // The properties change only after the database write succeeds, so a failed write leaves
        // them matching the GUCs.
        AdoptContext(tenantId, campusId, userId);
    }

    /// <summary>
    /// Records a context the GUCs already hold, without setting it again.
    /// </summary>
    public void AdoptContext(Guid? tenantId, Guid? campusId, Guid? userId)
    {
        TenantId = tenantId;
        CampusId = campusId;
        UserId = userId;
    }

    /// <summary>host:port/database.</summary>
    public string DatabaseKey => $"{_conn.Host}:{_conn.Port}/{_conn.Database}";

    // ── Data methods ───────────────────────────

    public Task<IEnumerable<T>> QueryAsync<T>(string sql, object? args = null) =>
        _conn.QueryAsync<T>(sql, args, transaction: _tx);

    public Task<T?> FirstOrDefaultAsync<T>(string sql, object? args = null) =>
        _conn.QueryFirstOrDefaultAsync<T>(sql, args, transaction: _tx);

    /// <summary>
    /// Gives default(T) when the query returns no row.
    /// </summary>
    public Task<T?> ScalarAsync<T>(string sql, object? args = null) =>
        _conn.ExecuteScalarAsync<T?>(sql, args, transaction: _tx);

    /// <summary>Plain work on the campus connection. A write invalidates the permission memo,
    /// enforced here instead of remembered at each call site.</summary>
    public Task<int> ExecuteAsync(string sql, object? args = null)
    {
        // The memo is cleared before the command runs, so a write that fails still drops it.
        Permissions.Clear();
        return _conn.ExecuteAsync(sql, args, transaction: _tx);
    }

    /// <summary>
    /// Nested calls reuse the outer transaction. Only the outermost call commits, rolls back
    /// on throw, and disposes the transaction.
    /// </summary>
    public async Task<T> InTransactionAsync<T>(
        Func<Task<T>> work, IsolationLevel level = IsolationLevel.ReadCommitted)
    {
        // Nesting is detected by an existing transaction, not by _depth. A transaction opened
        // elsewhere would make every call here inner.
        bool outer = _tx is null;
        // Only the outermost call's isolation level takes effect; nested calls ignore theirs.
        if (outer) _tx = await _conn.BeginTransactionAsync(level);
        _depth++;
        try
        {
            var result = await work();
            // Inner calls neither commit nor roll back. An inner throw reaches the outer call,
            // which rolls back everything.
            if (outer) await _tx!.CommitAsync();
            return result;
        }
        catch
        {
            if (outer) await _tx!.RollbackAsync();
            throw;
        }
        finally
        {
            _depth--;
            // Clearing _tx lets the next outermost call open a fresh transaction.
            if (outer && _tx is not null)
            {
                await _tx.DisposeAsync();
                _tx = null;
            }
        }
    }

    /// <summary>
    /// Always runs at ReadCommitted.
    /// </summary>
    public Task InTransactionAsync(Func<Task> work) =>
        InTransactionAsync(async () => { await work(); return true; });

    public bool InTransaction => _tx is not null;

    public async ValueTask DisposeAsync()
    {
        // An uncommitted transaction is disposed here without a commit, so its work is not kept.
        if (_tx is not null) await _tx.DisposeAsync();
        await _conn.DisposeAsync();
    }
}
