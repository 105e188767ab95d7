/*
 * Serves the update agent running on the campus host and the counters that fetch releases from it,
 * and records when the cashier application was last used. The agent routes first call Agent, which
 * only lets through loopback callers whose header matches the key in agent.key. They then report
 * host state, run a pre-update backup or drain queued counter reports. Counter routes call
 * Counters.RequireAsync and then serve the shared installer or push a trimmed failure report into
 * the static CounterReports queue, which the agent empties through counter-reports.
 * CampusActivityMiddleware feeds CampusActivityTracker, whose timestamps come back in the agent's
 * state response.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Dapper;
using DraraRix.Core;
using DraraRix.Core.Backups;
using DraraRix.Core.Licensing;

namespace DraraRix.Server.Api;

/// <summary>Где хранится обновление, которое хост раскладывает агенту.</summary>
public sealed class UpdateAgentOptions
{
    /// <summary>Папка с обновлениями. <c>agent.key</c> и <c>shared/</c> — внутри.</summary>
    public string UpdatesDir { get; set; } = "";

    /// <summary>
    /// A blank UpdatesDir falls back to DraraRix/updates under the common application data folder.
    /// Every path below is built from this folder.
    /// </summary>
    public string Directory => !string.IsNullOrWhiteSpace(UpdatesDir)
        ? UpdatesDir
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraraRix", "updates");

    /// <summary>
    /// The agent key file and the shared folder sit side by side under Directory, so changing
    /// UpdatesDir moves both.
    /// </summary>
    public string AgentKeyFile => Path.Combine(Directory, "agent.key");
    public string SharedCurrent => Path.Combine(Directory, "shared", "current.json");
    /// <summary>
    /// For version 1.2.3 this gives shared/1.2.3/DraraRix-Campus-Setup-1.2.3.exe. The release
    /// routes use it only with the host's own version.
    /// </summary>
    public string SharedSetup(string version) => Path.Combine(Directory, "shared", version, $"DraraRix-Campus-Setup-{version}.exe");
}

/// <summary>Когда в кампусе последний раз работали с Кассой: запрос, получивший ответ 401/403, не считается.</summary>
public sealed class CampusActivityTracker
{
    // Время последнего обращения в миллисекундах, 0 — обращений не было. Отдельно по каждой стороне.
    private long _remote;
    private long _local;

    /// <summary>
    /// Interlocked.Read is used because a 64-bit field could otherwise be read half-written while
    /// Note runs on another thread.
    /// </summary>
    public DateTimeOffset? LastRemote => _remote == 0 ? null : DateTimeOffset.FromUnixTimeMilliseconds(Interlocked.Read(ref _remote));
    public DateTimeOffset? LastLocal => _local == 0 ? null : DateTimeOffset.FromUnixTimeMilliseconds(Interlocked.Read(ref _local));

    /// <param name="fromThisComputer">С этого компьютера — или обращение со стороны, то есть от Mitevex.</param>
    public void Note(bool fromThisComputer, DateTimeOffset at)
    {
        // A later call overwrites the earlier time, even if its timestamp is older. Only the most
        // recent Note is kept.
        if (fromThisComputer) Interlocked.Exchange(ref _local, at.ToUnixTimeMilliseconds());
        else Interlocked.Exchange(ref _remote, at.ToUnixTimeMilliseconds());
    }

    /// <summary>Какие запросы считаются работой в Кассе. Обновление и «привет» — не работа.</summary>
    public static bool Counts(Microsoft.AspNetCore.Http.PathString path)
        => path.StartsWithSegments("/api/v1")
        && !path.StartsWithSegments("/api/v1/updates")
        && !path.StartsWithSegments("/api/v1/campus/hello")
        && !path.StartsWithSegments("/api/v1/app/update");
}

/// <summary>Стоит после аутентификации — иначе не знать, прошёл ли запрос.</summary>
public sealed class CampusActivityMiddleware(RequestDelegate next)
{
    /// <summary>
    /// Registered middleware gets the scoped tracker by injection into InvokeAsync. Because the
    /// tracker is a singleton, every request updates the same timestamps.
    /// </summary>
    public async Task InvokeAsync(HttpContext http, CampusActivityTracker tracker)
    {
        // The rest of the pipeline runs first, so the final status code is known when it is
        // checked below.
        await next(http);
        // StartsWithSegments matches whole segments, so /api/v1/updates/agent is excluded but a
        // path such as /api/v1/updatesx would still count.
        if (!CampusActivityTracker.Counts(http.Request.Path)) return;
        // Only requests carrying a Bearer token count. Anonymous calls to counted paths leave both
        // timestamps unchanged.
        if (!http.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return;
        // Any status other than 401 or 403 counts, including 404 and 500 responses.
        var denied = http.Response.StatusCode is 401 or 403;
        if (!denied) tracker.Note(SetupEndpoints.FromThisComputer(http.Connection), DateTimeOffset.UtcNow);
    }
}

public static class UpdateEndpoints
{
    public const string AgentKeyHeader = "X-DraraRix-Agent-Key";

    /// <param name="builder">Регистрирует настройки обновлений и учёт активности до сборки приложения.</param>
    public static void Register(WebApplicationBuilder builder)
    {
        // Binds the DraraRix configuration section. If it is missing, default options send updates
        // to the common application data folder.
        builder.Services.AddSingleton(builder.Configuration.GetSection("DraraRix").Get<UpdateAgentOptions>() ?? new UpdateAgentOptions());
        builder.Services.AddSingleton<CampusActivityTracker>();
    }

    // Отчёты счётчиков копятся в памяти хоста, пока агент их не заберёт.
    private static readonly ConcurrentQueue<JsonObject> CounterReports = new();

    public static void Map(RouteGroupBuilder api)
    {
        // Состояние хоста для агента. GET → {«current», «database», «endpoint», «token», «fingerprint», «activity»: {«last_mitevex_at», «last_cashier_at», «open», «last_payment_at»}}.
        api.MapGet("updates/agent", async (HttpContext http, RequestContext rc, ServerOptions so, CampusOpsOptions o, PlatformDb platform, LicenceRuntime rt, CampusActivityTracker tracker, UpdateAgentOptions uo) =>
        {
            Agent(http, uo);

            // Each probe below fails independently. A listed exception leaves its value at false
            // or null instead of failing the whole response.
            var databaseOk = false;
            string? token = null;
            try
            {
                var db = await rc.DbAsync();
                var row = await db.ScalarAsync<int>("SELECT 1");
                databaseOk = row == 1;
                // If reading the licence throws after the SELECT succeeded, database stays true
                // and only token is null.
                token = (await StoredLicence.ReadAsync(db)).Token;
            }
            catch (Exception ex) when (ex is Npgsql.NpgsqlException or InvalidOperationException or TimeoutException) { }
            string? fingerprint = null;
            try { fingerprint = rt.Device.Fingerprint; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }

            // Falls back to ServerOptions.OwnerConnection when CampusOpsOptions leaves it blank. A
            // blank result gives zero open drawers and no payment time.
            var (open, lastPayment) = await DrawersAsync(OwnerConnection(so, o));
            return ApiResults.Data(new
            {
                current = so.Version,
                database = databaseOk,
                endpoint = platform.Source is null ? o.CloudUrl : await LicenceEndpoints.CloudUrlAsync(platform, o),
                token,
                fingerprint,
                activity = new
                {
                    last_mitevex_at = tracker.LastRemote,
                    last_cashier_at = tracker.LastLocal,
                    open,
                    last_payment_at = lastPayment
                }
            });
        });

        // Backup run before an update. POST {«file», «sha256», «size_bytes»}.
        api.MapPost("updates/agent/backup", async (HttpContext http, IServiceProvider sp, UpdateAgentOptions uo, ILoggerFactory logs) =>
        {
            Agent(http, uo);
            // The backup is tagged upgrade and stops if the agent's request is aborted.
            var backup = await CampusOps.Backups(sp).RunAsync("upgrade", http.RequestAborted);
            logs.CreateLogger("Updates").LogInformation("Backup before an update: {File} ({Size} bytes).", backup.Name, backup.SizeBytes);
            return ApiResults.Data(new { file = backup.File, sha256 = backup.Sha256, size_bytes = backup.SizeBytes }, 200);
        });

        // Отчёты счётчиков, накопленные для передачи наверх. POST → [{...report, «counter», «counter_name»}].
        api.MapPost("updates/agent/counter-reports", (HttpContext http, UpdateAgentOptions uo) =>
        {
            Agent(http, uo);
            var taken = new List<JsonObject>();
            // Не больше 200 за раз.
            while (taken.Count < 200 && CounterReports.TryDequeue(out var one)) taken.Add(one);
            return ApiResults.Data(taken);
        });

        // Выпуск, который хост может раздать счётчикам, — из shared/current.json.
        api.MapGet("updates/release", async (HttpContext http, RequestContext rc, ServerOptions so, UpdateAgentOptions uo) =>
        {
            var db = await rc.DbAsync();
            await Counters.RequireAsync(http, db);
            var set = Shared(uo);
            var version = set?["version"]?.GetValue<string>();
            // A release is offered only when current.json names exactly the host's own version and
            // that installer file is present. A newer staged version stays hidden until the host
            // runs it.
            var present = version == so.Version && File.Exists(uo.SharedSetup(so.Version));
            return ApiResults.Data(new
            {
                current = so.Version,
                release = present ? set!["release"]?.DeepClone() : null,
                notes = present ? set!["notes"]?.GetValue<string>() ?? "" : ""
            });
        });

        // Установщик той же версии, что и у хоста.
        api.MapGet("updates/release/file", async (string version, HttpContext http, RequestContext rc, ServerOptions so, UpdateAgentOptions uo) =>
        {
            var db = await rc.DbAsync();
            await Counters.RequireAsync(http, db);
            // Any other version, or a missing file, gives 404. The host never serves an installer
            // other than its own.
            if (version != so.Version || !File.Exists(uo.SharedSetup(so.Version)))
                return ApiResults.Error(404, "not_found", "The campus host has no DraraRix installer of that version to share.");
            return Results.File(uo.SharedSetup(so.Version), "application/octet-stream", $"DraraRix-Campus-Setup-{so.Version}.exe");
        });

        // Отчёт счётчика о сбое обновления. POST {...} → {«stored»}.
        api.MapPost("updates/counter-report", async (JsonObject report, HttpContext http, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await Counters.RequireAsync(http, db);
            var id = Counters.Fingerprint(http);
            // Reports without a counter fingerprint, or any that arrive while 500 are queued, are
            // dropped. The counter still gets 202 with stored false.
            if (id is null || CounterReports.Count >= 500) return ApiResults.Data(new { stored = false }, 202);
            // Only these fields are kept, each cut to a fixed length. For example, a
            // 1500-character message keeps its first 1000 characters, and a numeric version
            // becomes null.
            var trimmed = new JsonObject
            {
                ["event"] = Cut(report["event"], 20),
                ["release_id"] = null,
                ["version"] = Cut(report["version"], 20),
                ["from_version"] = Cut(report["from_version"], 20),
                ["message"] = Cut(report["message"], 1000),
                ["log"] = Cut(report["log"], 20000),
                ["at"] = Cut(report["at"], 40) ?? DateTimeOffset.UtcNow.ToString("O"),
                ["counter"] = id,
                ["counter_name"] = Counters.Name(http)
            };
            CounterReports.Enqueue(trimmed);
            return ApiResults.Data(new { stored = true }, 202);
        });
    }

    /// <summary>Только с самого хоста и с ключом агента — ключ говорит, что агент установлен в системе.</summary>
    private static void Agent(HttpContext http, UpdateAgentOptions uo)
    {
        var remote = http.Connection.RemoteIpAddress;
        var loopback = remote is not null && IPAddress.IsLoopback(remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote);
        string? expected = null;
        // The key file is read again on every call, so replacing agent.key takes effect without a
        // restart. An unreadable file rejects the request.
        try { expected = File.Exists(uo.AgentKeyFile) ? File.ReadAllText(uo.AgentKeyFile).Trim() : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        var got = http.Request.Headers[AgentKeyHeader].FirstOrDefault() ?? "";
        // A key shorter than 32 characters after trimming is refused outright. FixedTimeEquals
        // then compares the UTF-8 bytes without returning early on the first differing byte. Every
        // failure throws the same not_found 404.
        if (!loopback || expected is null || expected.Length < 32
            || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(got), Encoding.UTF8.GetBytes(expected)))
            throw new DomainError("not_found", "Not found.", 404);
    }

    private static JsonObject? Shared(UpdateAgentOptions uo)
    {
        // A missing file, a read error, malformed JSON or a top-level value that is not an object
        // all give null, and the release route then reports no release.
        try { return File.Exists(uo.SharedCurrent) ? JsonNode.Parse(File.ReadAllText(uo.SharedCurrent)) as JsonObject : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Only JSON string values survive. Numbers, booleans, objects and null become null, and longer
    /// strings are cut to max characters.
    /// </summary>
    private static string? Cut(JsonNode? v, int max)
        => v is JsonValue j && j.TryGetValue<string>(out var s) ? s.Length <= max ? s : s[..max] : null;

    private static string OwnerConnection(ServerOptions so, CampusOpsOptions o)
        => string.IsNullOrWhiteSpace(o.OwnerConnection) ? so.OwnerConnection : o.OwnerConnection;

    /// <summary>Открытые кассы и время последней оплаты в них.</summary>
    private static async Task<(int Open, DateTimeOffset? LastPayment)> DrawersAsync(string owner)
    {
        if (string.IsNullOrWhiteSpace(owner)) return (0, null);
        try
        {
            await using var conn = new Npgsql.NpgsqlConnection(owner);
            await conn.OpenAsync();
            // Counts every open cashier session and takes the newest payment made in an open
            // session. With no open sessions, last is null.
            var r = await conn.QuerySingleAsync<(long open, DateTime? last)>(
                """
                SELECT (SELECT count(*) FROM cashier_sessions WHERE status = 'open') AS open,
                       (SELECT max(p.created_at) FROM payments p JOIN cashier_sessions s ON s.id = p.cashier_session_id WHERE s.status = 'open') AS last
                """);
            // The database time is labelled as UTC without shifting it, and the count is narrowed
            // from long to int.
            return ((int)r.open, r.last is not null ? new DateTimeOffset(DateTime.SpecifyKind(r.last.Value, DateTimeKind.Utc)) : null);
        }
        catch (Exception ex) when (ex is Npgsql.NpgsqlException or InvalidOperationException or TimeoutException) { return (0, null); }
    }
}
