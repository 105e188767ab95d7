using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DraraRix.Core;
using DraraRix.Core.Sync;

namespace DraraRix.Cloud;

/// <summary>A campus the stand-in knows: its sync key and what its registration code names.</summary>
public sealed record Campus(string Key, Guid TenantId, Guid CampusId, string School, string Name, string? Code = null);

/// <summary>The campuses in the "Campuses" settings section, each { "key": "eb_…", "code": "EBR-…" },
/// the code read with the campus code's own HostJoin.Decode.</summary>
public static class Campuses
{
    /// <summary>The campus whose key is <paramref name="bearer"/> (the key, or an Authorization
    /// header's "Bearer …"), or null for an unknown key.</summary>
    public static Campus? Find(IConfiguration config, string? bearer)
    {
        var key = (bearer ?? "").Trim();
        if (key.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) key = key[7..].Trim();
        return All(config).FirstOrDefault(c => key.Length > 0 && c.Key == key);
    }

    /// <summary>Every listed campus whose code reads, in the order listed.</summary>
    public static IEnumerable<Campus> All(IConfiguration config)
    {
        foreach (var listed in config.GetSection("Campuses").GetChildren())
        {
            Campus? campus = null;
            try
            {
                var r = HostJoin.Decode(listed["code"]);
                campus = new Campus(listed["key"] ?? "", r.TenantId, r.CampusId, r.School, r.Campus, r.Code);
            }
            catch (DomainError) { }
            if (campus is not null) yield return campus;
        }
    }
}

/// <summary>
/// The sync routes: who a key belongs to, a host's seeding and its pushes, and the pages an
/// empty installation (copy), the student pull and the replica refresh read back. Each school's
/// rows are kept in its folder under the data folder, one JSON file per table keyed by id, each
/// row with the sequence number of its last change and the campus it came from.
/// </summary>
public static partial class Sync
{
    private const int Page = 500;
    /// <summary>How long a host that stops pushing keeps its campus from another host.</summary>
    internal static readonly TimeSpan Held = TimeSpan.FromMinutes(10);
    private static readonly SemaphoreSlim Files = new(1, 1);

    [GeneratedRegex("^[a-z][a-z0-9_]{0,62}$")]
    private static partial Regex TableName();

    public static void MapSync(this WebApplication app, string dataDir)
    {
        var g = app.MapGroup("/api/v1/sync");
        g.MapGet("hello", (HttpRequest h) => Keyed(h, (c, _) => Task.FromResult(Hello(c))));
        g.MapPost("hello", (HttpRequest h) => Keyed(h, (c, _) => Task.FromResult(Hello(c))));

        g.MapPost("seed", (HttpRequest h) => Keyed(h, async (c, body) =>
        {
            var table = PhpJson.Str(body, "table");
            if (!Known(table)) return UnknownTable();
            var school = new School(dataDir, c.TenantId);
            var rows = school.Read(table!);
            int added = 0, skipped = 0;
            foreach (var row in (body?["rows"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var id = Id(row);
                if (rows.ContainsKey(id)) { skipped++; continue; }
                rows[id] = school.Entry(row, c.CampusId);
                added++;
            }
            school.Write(table!, rows);
            school.Save();
            return Data(new JsonObject { ["added"] = added, ["skipped"] = skipped });
        }));

        g.MapGet("copy", (HttpRequest h, string? table, string? after) => Keyed(h, (c, _) =>
        {
            if (!Known(table)) return Task.FromResult(UnknownTable());
            var rows = new School(dataDir, c.TenantId).Read(table!)
                .Where(r => after is null || string.CompareOrdinal(r.Key, after) > 0)
                .OrderBy(r => r.Key, StringComparer.Ordinal).ToList();
            var page = rows.Take(Page).ToList();
            return Task.FromResult(Data(new JsonObject
            {
                ["rows"] = new JsonArray(page.Select(r => r.Value!["row"]!.DeepClone()).ToArray()),
                ["next"] = rows.Count > Page ? page[^1].Key : null,
            }));
        }));

        g.MapPost("push", (HttpRequest h) => Keyed(h, (c, batch) =>
        {
            var school = new School(dataDir, c.TenantId);
            var host = PhpJson.Str(batch, "host_id") ?? "";
            var holders = school.State["holders"] as JsonObject ?? [];
            school.State["holders"] = holders;
            var holder = holders[c.CampusId.ToString()];
            if (PhpJson.Str(holder, "host") is { } held && held != host
                && PhpJson.Time(PhpJson.Str(holder, "at")) > DateTimeOffset.UtcNow - Held)
            {
                var message = $"Another computer ({held}) is registered as {c.School} · {c.Name}.";
                return Task.FromResult(Results.Text(new JsonObject
                {
                    ["message"] = message, ["error"] = new JsonObject { ["code"] = "campus_held", ["message"] = message },
                }.ToJsonString(), "application/json", statusCode: 409));
            }
            holders[c.CampusId.ToString()] = new JsonObject { ["host"] = host, ["at"] = PhpJson.Iso(DateTimeOffset.UtcNow) };

            var events = (batch?["events"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            if (events.Count > 0)
                File.AppendAllLines(Path.Combine(school.Dir, "pushed.jsonl"), events.Select(e => e.ToJsonString()));
            // An upserted row replaces the one held, so the pages read back carry it.
            foreach (var e in events)
                if (e["payload"]?["row"] is JsonObject row && PhpJson.Str(e["payload"], "table") is { } table && Known(table))
                {
                    var rows = school.Read(table);
                    rows[Id(row)] = school.Entry(row, c.CampusId);
                    school.Write(table, rows);
                }
            school.Save();
            return Task.FromResult(Data(new JsonObject
            {
                ["batch_id"] = PhpJson.Str(batch, "batch_id"), ["accepted"] = events.Count, ["failed"] = new JsonObject(),
            }));
        }));

        // The student pull and the replica refresh both read the rows other campuses of the school
        // sent since the cursor; a campus's own rows are not sent back to it.
        g.MapGet("pull", (HttpRequest h, string? table, string? since) => Keyed(h, (c, _) => Task.FromResult(Changes(dataDir, c, table, since))));
        g.MapGet("changes", (HttpRequest h, string? table, string? since) => Keyed(h, (c, _) => Task.FromResult(Changes(dataDir, c, table, since))));
    }

    private static IResult Hello(Campus c) => Data(new JsonObject
    {
        ["tenant_id"] = c.TenantId.ToString(), ["campus_id"] = c.CampusId.ToString(), ["school"] = c.School, ["campus"] = c.Name,
    });

    private static IResult Changes(string dataDir, Campus c, string? table, string? since)
    {
        if (!Known(table)) return UnknownTable();
        long from = long.TryParse(since, out var s) ? s : 0;
        var rows = new School(dataDir, c.TenantId).Read(table!).Select(r => r.Value!.AsObject())
            .Where(r => (long)r["seq"]! > from && PhpJson.Str(r, "campus") != c.CampusId.ToString())
            .OrderBy(r => (long)r["seq"]!).ToList();
        var page = rows.Take(Page).ToList();
        return Data(new JsonObject
        {
            ["rows"] = new JsonArray(page.Select(r => r["row"]!.DeepClone()).ToArray()),
            ["since"] = (page.Count > 0 ? (long)page[^1]["seq"]! : from).ToString(),
            ["more"] = rows.Count > Page,
        });
    }

    /// <summary>Runs <paramref name="handle"/> for the campus of the request's key with its JSON
    /// body, one request at a time over the files; 401 for an unknown key.</summary>
    private static async Task<IResult> Keyed(HttpRequest request, Func<Campus, JsonNode?, Task<IResult>> handle)
    {
        var campus = Campuses.Find(request.HttpContext.RequestServices.GetRequiredService<IConfiguration>(), request.Headers.Authorization);
        if (campus is null) return Error(401, "unauthenticated", "Unknown sync key.");
        return await Locked(request, body => handle(campus, body));
    }

    /// <summary>Runs <paramref name="handle"/> with the request's JSON body, one request at a time
    /// over the files.</summary>
    internal static async Task<IResult> Locked(HttpRequest request, Func<JsonNode?, Task<IResult>> handle)
    {
        JsonNode? body = null;
        if (request.ContentLength > 0 || request.Headers.TransferEncoding.Count > 0)
            try { body = await JsonNode.ParseAsync(request.Body); }
            catch (System.Text.Json.JsonException) { return Error(422, "invalid", "The body is not JSON."); }
        await Files.WaitAsync();
        try { return await handle(body); }
        finally { Files.Release(); }
    }

    private static bool Known(string? table) => table is not null && TableName().IsMatch(table);

    /// <summary>A row's id, or for a table without one, the row itself.</summary>
    private static string Id(JsonObject row) => PhpJson.Str(row, "id") ?? row.ToJsonString();

    internal static IResult Data(JsonNode data) =>
        Results.Text(new JsonObject { ["data"] = data }.ToJsonString(), "application/json");

    internal static IResult Error(int status, string code, string message) => Results.Text(
        new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }.ToJsonString(),
        "application/json", statusCode: status);

    private static IResult UnknownTable() => Error(422, "invalid", "Unknown table.");

    /// <summary>One school's folder: a file per table and _state.json with the change counter
    /// and which host holds each campus.</summary>
    internal sealed class School
    {
        public string Dir { get; }
        public JsonObject State { get; }

        public School(string dataDir, Guid tenant)
        {
            Dir = Directory.CreateDirectory(Path.Combine(dataDir, tenant.ToString())).FullName;
            State = Load("_state");
        }

        public JsonObject Read(string table) => Load(table);

        public void Write(string table, JsonObject rows) => File.WriteAllText(Path.Combine(Dir, table + ".json"), rows.ToJsonString());

        public void Save() => Write("_state", State);

        /// <summary>A row as held: the next change number, the campus it came from, the row.</summary>
        public JsonObject Entry(JsonObject row, Guid campus)
        {
            long seq = (long?)State["seq"] + 1 ?? 1;
            State["seq"] = seq;
            return new JsonObject { ["seq"] = seq, ["campus"] = campus.ToString(), ["row"] = row.DeepClone() };
        }

        private JsonObject Load(string name)
        {
            var path = Path.Combine(Dir, name + ".json");
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? [] : [];
        }
    }
}
