namespace DraraRix.Core.Sync;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraraRix.Core.Data;

/// <summary>
/// Joining the cloud. A campus hands out its REGISTRATION CODE, which names the school and the
/// campus; a campus host uploads its whole school to the cloud (seeding); and an EMPTY
/// installation builds the same school from the cloud, page by page, before it records its link.
/// </summary>
public sealed class HostJoin(IOutboundHttp http)
{
    /// <summary>EBR- followed by unpadded URL-safe base64 of a JSON object with the school and campus ids, names, code, series prefix and city.</summary>
    public static async Task<string> RegistrationCodeAsync(CampusSession db)
    {
        // A missing tenant or campus row yields default tuple fields, so the code would carry
        // empty ids that Decode then rejects.
        var tenant = await db.FirstOrDefaultAsync<(Guid id, string name)>(
            "SELECT id, name FROM tenants WHERE id = @t", new { t = db.Tenant });
        var campus = await db.FirstOrDefaultAsync<(Guid id, string code, string name, string city, string series_prefix)>(
            "SELECT id, code, name, city, series_prefix FROM campuses WHERE id = @c", new { c = db.Campus });

        // Single-letter keys keep the encoded code short. Decode reads exactly these keys, so
        // renaming one breaks codes already handed out.
        string json = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["t"] = tenant.id.ToString(), ["c"] = campus.id.ToString(),
            ["s"] = tenant.name, ["n"] = campus.name, ["k"] = campus.code,
            ["p"] = campus.series_prefix, ["y"] = campus.city,
        });
        // Swaps '+' and '/' for '-' and '_' and drops the '=' padding so the code can be pasted or
        // put in a URL unchanged. Decode reverses each of these steps.
        return "EBR-" + Convert.ToBase64String(Encoding.UTF8.GetBytes(json))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// <summary>A registration code, read back. Acceptance is the shape test only: both ids must be
    /// UUIDs and the school must have a name.</summary>
    public static Registration Decode(string? code)
    {
        code = (code ?? "").Trim();
        JsonNode? data = null;
        if (code.StartsWith("EBR-", StringComparison.Ordinal))
        {
            string b = code[4..].Replace('-', '+').Replace('_', '/');
            // Restores the padding that the encoder trimmed. For example, 22 characters get 2 '='
            // to reach 24, and a length already divisible by 4 gets none.
            b = b.PadRight(b.Length + ((4 - b.Length % 4) % 4), '=');
            // A damaged code leaves data null, so it falls through to the shape test below and is
            // rejected with the user message rather than a parse error.
            try { data = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b))); }
            catch (Exception e) when (e is FormatException or System.Text.Json.JsonException) { }
        }
        // Only t, c and s are checked; the name, code, prefix and city may come back as whatever
        // PhpJson.Str yields for a missing key.
        if (data is not JsonObject || !PhpJson.IsUuid(PhpJson.Str(data, "t"))
            || !PhpJson.IsUuid(PhpJson.Str(data, "c")) || string.IsNullOrWhiteSpace(PhpJson.Str(data, "s")))
            throw new DomainError("invalid",
                "That is not a campus registration code (it starts with EBR-; copy it whole from the campus host’s Sync page).", 422);
        return new Registration(Guid.Parse(PhpJson.Str(data, "t")), Guid.Parse(PhpJson.Str(data, "c")),
            PhpJson.Str(data, "s"), PhpJson.Str(data, "n"), PhpJson.Str(data, "k"),
            PhpJson.Str(data, "p"), PhpJson.Str(data, "y"));
    }

    /// <summary>
    /// Uploads the whole school to the cloud, table by table in planned order, page by page, and
    /// counts what the cloud added and skipped per table. Outbox rows of this campus that were still
    /// pending before the upload began are marked acknowledged afterwards, since the upload carried
    /// their data; rows queued during the upload stay pending. The link is stamped as seeded.
    /// </summary>
    public async Task<Dictionary<string, Counted>> SeedAsync(CampusSession pdb, HostLinkRow link,
        Func<string, JsonArray, Task<TenantCopy.Put>>? send = null, CancellationToken ct = default)
    {
        var copy = new TenantCopy(pdb);

        // Taken before the upload, so only changes the upload already covers are acknowledged.
        long[] included = (await pdb.QueryAsync<long>(
            "SELECT seq FROM sync_outbox WHERE tenant_id = @t AND campus_id = @c AND acked_at IS NULL AND batch_id IS NULL",
            new { t = link.tenant_id, c = link.campus_id })).ToArray();

        // The default sender posts one page per call. A test can pass its own sender to avoid the
        // network.
        send ??= new Func<string, JsonArray, Task<TenantCopy.Put>>(async (table, rows) =>
        {
            OutboundResponse r;
            try
            {
                r = await http.SendAsync(Cloud.Request(HttpMethod.Post, link.cloud_url, "/api/v1/sync/seed",
                    link.Key(), new JsonObject { ["table"] = table, ["rows"] = rows }),
                    TimeSpan.FromSeconds(120), ct);
            }
            catch (OutboundUnreachable) { throw new DomainError("unreachable", "The cloud could not be reached; the upload continues next time.", 422); }
            // Any refused page aborts the whole seed before the outbox is acknowledged and before
            // seeded_at is stamped, so a retry starts over from the first table.
            if (!r.Successful) throw DomainError.Of("upload_failed", "The cloud refused the :table upload (:status).",
                ("table", table), ("status", r.Status));
            return new TenantCopy.Put((int)(r.Data?["added"]?.GetValue<long>() ?? 0), (int)(r.Data?["skipped"]?.GetValue<long>() ?? 0));
        });

        var done = new Dictionary<string, Counted>();
        foreach (string table in await copy.PlanAsync())
        {
            string? cursor = null;
            do
            {
                var page = await copy.PageAsync(link.tenant_id, table, cursor);
                // An empty page is not sent, but its cursor is still followed.
                if (page.Rows.Count > 0)
                {
                    var put = await send(table, page.Rows);
                    // A table spread over several pages accumulates its counts. Tables that never
                    // had rows stay out of the result.
                    var prev = done.GetValueOrDefault(table) ?? new Counted(0, 0);
                    done[table] = new Counted(prev.Added + put.Added, prev.Skipped + put.Skipped);
                }
                cursor = page.Next;
            }
            while (cursor != null);
        }

        DateTime now = Clock.UtcNow.UtcDateTime;
        // The re-check of acked_at and batch_id in the update skips rows that a concurrent sync
        // batch claimed or acknowledged during the upload.
        if (included.Length > 0)
            await pdb.ExecuteAsync(
                "UPDATE sync_outbox SET acked_at = @now, last_error = NULL WHERE seq = ANY(@s) AND acked_at IS NULL AND batch_id IS NULL",
                new { s = included, now });
        await pdb.ExecuteAsync("UPDATE host_links SET seeded_at = @now, updated_at = @now WHERE id = @id",
            new { id = link.id, now });
        return done;
    }

    /// <summary>
    /// Fills this installation's EMPTY data tier with the school the cloud holds for the given key,
    /// table by table and page by page, then repairs the number series and records the link to the
    /// cloud as connected and seeded.
    /// </summary>
    public async Task<Cloned> CloneFromCloudAsync(CampusSession pdb, string cloudUrl, string key,
        Func<Task<HostLinks.Who>>? hello = null,
        Func<string, string?, Task<TenantCopy.PageOf>>? fetch = null, CancellationToken ct = default)
    {
        // Only into nothing. Overlaying a different school on existing data would confuse two
        // universes with the same natural keys, and nothing downstream would ever tell them apart.
        if (await pdb.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM tenants)"))
            throw new DomainError("not_empty",
                "This campus host already has a school. Joining from the cloud is only for a new, empty installation.", 422);

        // Required up front so a missing encryption setup fails before anything is downloaded. It
        // is needed only for the final insert.
        var crypt = LaravelCrypt.Require();
        cloudUrl = cloudUrl.Trim().TrimEnd('/');
        key = key.Trim();
        // An injected hello skips the network handshake. Either way, who supplies the tenant and
        // campus ids used below.
        var who = hello != null ? await hello() : await HostLinks.HelloAsync(http, cloudUrl, key, ct);

        fetch ??= new Func<string, string?, Task<TenantCopy.PageOf>>(async (table, after) =>
        {
            string path = "/api/v1/sync/copy?table=" + Uri.EscapeDataString(table)
                        + (after == null ? "" : "&after=" + Uri.EscapeDataString(after));
            OutboundResponse r;
            try { r = await http.SendAsync(Cloud.Request(HttpMethod.Get, cloudUrl, path, key), TimeSpan.FromSeconds(120), ct); }
            catch (OutboundUnreachable) { throw DomainError.Of("download_failed", "The cloud did not send :table (:status).", ("table", table), ("status", 0)); }
            // A table the cloud does not know is treated as empty rather than as a failure, so the
            // local plan may list tables the cloud lacks.
            if (r.UnknownTable) return new TenantCopy.PageOf(new JsonArray(), null);
            if (!r.Successful) throw DomainError.Of("download_failed", "The cloud did not send :table (:status).",
                ("table", table), ("status", r.Status));
            return new TenantCopy.PageOf((r.Data?["rows"] as JsonArray) ?? new JsonArray(), PhpJson.Str(r.Data, "next"));
        });

        var copy = new TenantCopy(pdb);
        var done = new Dictionary<string, int>();
        foreach (string table in await copy.PlanAsync())
        {
            string? cursor = null;
            do
            {
                var page = await fetch(table, cursor);
                // The rows are cloned before PutAsync, so the fetched page is not altered by the
                // write.
                var put = await copy.PutAsync(who.TenantId, table, (JsonArray)page.Rows.DeepClone());
                // Only the added counts are kept here. Skipped rows are not reported for a clone.
                done[table] = (done.GetValueOrDefault(table)) + put.Added;
                cursor = page.Next;
            }
            while (cursor != null);
        }

        // Checked after the download because the campus row arrives with the data. Failing here
        // leaves the copied tables in place but records no link.
        if (!await pdb.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM campuses WHERE id = @c)", new { c = who.CampusId }))
            throw new DomainError("download_failed", "The school arrived without this campus; nothing is linked.", 422);

        // Number series are moved past every number the download brought in.
        await SeriesRepair.RepairAsync(pdb, who.TenantId);

        DateTime now = Clock.UtcNow.UtcDateTime;
        // The key is stored only encrypted, and HostLinkRow.Key decrypts it.
        await pdb.ExecuteAsync(
            "INSERT INTO host_links (id, tenant_id, campus_id, cloud_url, token, host_id, connected_at, seeded_at, last_check_at, last_check_ok, created_at, updated_at)\n"
          + "VALUES (@id, @t, @c, @url, @tok, @host, @now, @now, @now, true, @now, @now)",
            new {
                id = Guid.CreateVersion7(), t = who.TenantId, c = who.CampusId, url = cloudUrl,
                tok = crypt.EncryptString(key), host = HostLinks.HostId(), now,
            });
        return new Cloned(who.School, who.Campus, done);
    }

    /// <summary>The registration code's contents. Carries nothing secret — names, ids, a code, a prefix and a city — and is safe to show as text.</summary>
    public sealed record Registration(Guid TenantId, Guid CampusId, string School, string Campus, string Code, string Prefix, string City);

    public sealed record Counted(int Added, int Skipped);

    public sealed record Cloned(string School, string Campus, IReadOnlyDictionary<string, int> Tables);
}

/// <summary>
/// Seats that went backwards: a number series whose next value is not past the highest number
/// already issued under its prefix would hand out a number twice. This moves every such seat
/// forward, past the highest issued number in the table its document type is issued into.
/// </summary>
public static class SeriesRepair
{
    /// <summary>the one column on each table a transaction number is issued into</summary>
    private static readonly Dictionary<string, (string table, string number)> IssuedIn = new()
    {
        ["receipt"] = ("payments", "receipt_no"),
        ["refund"] = ("payments", "receipt_no"),
        ["challan"] = ("challans", "challan_no"),
        ["voucher"] = ("vouchers", "voucher_no"),
        ["leaving"] = ("certificates", "serial_no"),
        ["character"] = ("certificates", "serial_no"),
        ["bonafide"] = ("certificates", "serial_no"),
    };

    /// <summary>Only numbers that start with the seat's prefix and a dash count. Returns how many seats moved.</summary>
    public static async Task<int> RepairAsync(CampusSession db, Guid tenant)
    {
        int moved = 0;
        var seats = await db.QueryAsync<(Guid campus_id, string doc_type, string prefix, long next_value)>(
            "SELECT campus_id, doc_type, prefix, next_value FROM number_series WHERE tenant_id = @t", new { t = tenant });
        foreach (var seat in seats)
        {
            // Doc types without an issuing table are left untouched.
            if (!IssuedIn.TryGetValue(seat.doc_type, out var source)) continue;
            // Takes the digits after "PREFIX-", for example PRE-00042 gives 42. Numbers with no
            // digits after the prefix are ignored.
            long? highest = await db.ScalarAsync<long?>(
                $"SELECT max(nullif(regexp_replace(substr({source.number}, @from), '\\D', '', 'g'), '')::bigint) FROM {source.table}\n"
              + $"WHERE tenant_id = @t AND {source.number} LIKE @like",
                new { from = seat.prefix.Length + 2, t = tenant, like = seat.prefix + "-%" });

            // With no numbers issued, next is 1, so a seat is only ever raised.
            long next = (highest ?? 0) + 1;
            // The update repeats the comparison so a concurrent bump past next is not lowered.
            // Moved counts only the rows that actually changed.
            if (next > seat.next_value)
                moved += await db.ExecuteAsync(
                    "UPDATE number_series SET next_value = @n WHERE tenant_id = @t AND campus_id = @c AND doc_type = @d AND next_value < @n",
                    new { n = next, t = tenant, c = seat.campus_id, d = seat.doc_type });
        }
        return moved;
    }
}
