/*
 * Queues outbound SMS and WhatsApp messages for the session's tenant and campus, as rows in the
 * messages table. StudentAsync and StaffAsync resolve a per-campus rule, check which channels the
 * tenant's messaging account allows, render the rule's template and hand the rows to
 * InsertOrIgnoreAsync. NotifyAsync skips rules and picks channels through NotificationRouter
 * instead. Each of the three runs inside SafelyAsync, which uses its own transaction or a
 * savepoint in the caller's, and returns 0 on the failures it catches. The account row, looked-up
 * rules and school name are cached for the life of one Notifier instance.
 */
namespace DraraRix.Core.Messaging;

using DraraRix.Core.Data;
using DraraRix.Core.Settings;

/// <summary>Turns an event into queued SMS/WhatsApp rows. A failure here yields 0 rows and moves on;
/// it never rolls back the caller (a missing SMS is not a failed save).</summary>
public sealed class Notifier
{
    /// <summary>
    /// All reads and writes go through this session, so queued rows share its transaction and its
    /// tenant, campus and user.
    /// </summary>
    private readonly CampusSession _db;

    public Notifier(CampusSession db)
    {
        this._db = db;
        // Cache of rule lookups keyed by campus and event; a null result is stored too, so a
        // missing rule is queried only once.
        this._rules = new Dictionary<string, RuleRow?>();
    }

    /// <summary>
    /// Mirrors the columns selected in AccountAsync, so the lowercase property names must match
    /// those column names.
    /// </summary>
    public sealed class AccountRow
    {
        public string status { get; set; } = "inactive";
        public Guid id { get; set; }
        public bool sandbox { get; set; }
        public bool sms_enabled { get; set; }
        public string sms_route { get; set; } = "masked";
        public string? sms_sender { get; set; }
        public decimal sms_rate { get; set; }
        public bool whatsapp_enabled { get; set; }
        public string? whatsapp_number { get; set; }
        public decimal whatsapp_rate { get; set; }
        public decimal credit_limit { get; set; }
        public decimal? remote_balance { get; set; }
        public DateTime? remote_synced_at { get; set; }
    }

    public sealed class RuleRow
    {
        public string @event { get; set; } = "";
        public bool enabled { get; set; }
        public string channel { get; set; } = "sms";
        public string language { get; set; } = "en";
        public string template { get; set; } = "";
    }

    /// <summary>
    /// One queued message: a single recipient phone on a single channel; the optional ids and
    /// dedupe key are copied into the matching columns.
    /// </summary>
    public sealed record Row(string Event, string Channel, string Phone, string? Name, string Body)
    {
        public Guid? BatchId { get; init; }
        public Guid? StudentId { get; init; }
        public Guid? GuardianId { get; init; }
        public Guid? StaffId { get; init; }
        public string? DedupeKey { get; init; }
    }

    public sealed record Guardian(Guid GuardianId, string FullName, string Phone);

    private AccountRow? _account;
    /// <summary>
    /// Kept apart from _account so that a tenant with no account row (null) is also cached rather
    /// than re-queried; EnsureAccountAsync clears it.
    /// </summary>
    private bool _accountRead;
    private readonly Dictionary<string, RuleRow?> _rules;
    /// <summary>
    /// Null means not yet resolved; an empty string result is still cached because only null
    /// triggers a lookup.
    /// </summary>
    private string? _school;

    /// <summary>One read per Notifier.</summary>
    public async Task<AccountRow?> AccountAsync()
    {
        if (!this._accountRead)
        {
            this._account = await this._db.FirstOrDefaultAsync<AccountRow>(
                "SELECT id, status, sandbox, sms_enabled, sms_route, sms_sender, sms_rate, whatsapp_enabled, whatsapp_number, whatsapp_rate," +
                " credit_limit, remote_balance, remote_synced_at" +
                " FROM messaging_accounts WHERE tenant_id = @t LIMIT 1",
                new { t = this._db.Tenant });
            this._accountRead = true;
        }
        return this._account;
    }

    public async Task<RuleRow?> RuleAsync(string ev)
    {
        // The module checks are not cached and run on every call, before the rule cache;
        // "messages" gates all events, and events starting "diary." also need "diary", e.g.
        // "diary.posted" with diary off yields null.
        SchoolModules modules = new(this._db);
        if (!await modules.OnAsync("messages") ||
            (ev.StartsWith("diary.", StringComparison.Ordinal) && !await modules.OnAsync("diary")))
        {
            return null;
        }
        // The campus is part of the key, so lookups for different campuses on this instance do not
        // collide.
        string key = this._db.Campus + ":" + ev;
        if (!this._rules.TryGetValue(key, out RuleRow? rule))
        {
            // The query only matches enabled rules, so a disabled rule reads as null and that null
            // is cached.
            this._rules[key] = rule = await this._db.FirstOrDefaultAsync<RuleRow>(
                "SELECT event, enabled, channel, language, template FROM notification_rules" +
                " WHERE campus_id = @c AND event = @e AND enabled",
                new { c = this._db.Campus, e = ev });
        }
        return rule;
    }

    /// <summary>The channels a rule can actually use right now. Independent per channel so WhatsApp
    /// enrolment does not have to wait for SMS enrolment.</summary>
    public async Task<IReadOnlyList<string>> ChannelsAsync(RuleRow rule)
    {
        AccountRow? a = await this.AccountAsync();
        // Only the exact status "active" passes; the default "inactive" or any other value gives
        // no channels.
        if (a == null || a.status != "active")
        {
            return Array.Empty<string>();
        }
        // "both" expands to sms and whatsapp, and each is kept only if its flag is on; any value
        // other than "sms" is checked against whatsapp_enabled. Example: rule "both" with only
        // sms_enabled gives ["sms"].
        return (rule.channel == "both" ? new[] { "sms", "whatsapp" } : new[] { rule.channel })
            .Where(c => c == "sms" ? a.sms_enabled : a.whatsapp_enabled).ToList();
    }

    public async Task<string> SchoolNameAsync()
    {
        if (this._school != null)
        {
            return this._school;
        }
        (string name, string? settings) = await this._db.FirstOrDefaultAsync<(string, string?)>(
            "SELECT name, settings::text AS settings FROM tenants WHERE id = @t", new { t = this._db.Tenant });
        string? sig = null;
        try
        {
            using System.Text.Json.JsonDocument d = System.Text.Json.JsonDocument.Parse(string.IsNullOrEmpty(settings) ? "{}" : settings!);
            // The signature counts only when branding is an object and sms_signature is a string;
            // anything else leaves sig null.
            if (d.RootElement.TryGetProperty("branding", out System.Text.Json.JsonElement br) &&
                br.ValueKind == System.Text.Json.JsonValueKind.Object &&
                br.TryGetProperty("sms_signature", out System.Text.Json.JsonElement s) &&
                s.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                sig = s.GetString();
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // sig stays null; the school name alone is acceptable.
        }
        // A non-empty signature wins over the tenant name, and a null name becomes "". Example:
        // settings {"branding":{"sms_signature":"ABC"}} gives "ABC" whatever the name.
        return this._school = string.IsNullOrEmpty(sig) ? (name ?? "") : sig!;
    }

    /// <summary>Guardians who should hear about this student, de-duplicated by phone (two parents with
    /// the same mobile get one message) and limited to those with the given right.</summary>
    public async Task<IReadOnlyList<Guardian>> GuardiansOfAsync(Guid studentId, string? right)
    {
        // The right is concatenated into the SQL as a column name, so only these four values are
        // accepted and any other throws.
        if (right != null && right is not ("can_view_attendance" or "can_view_fees" or "can_view_results" or "can_apply_leave"))
        {
            throw new ArgumentException(right);
        }
        // Only approved, unrevoked links count, and primary guardians come first so they win the
        // phone de-duplication below.
        IEnumerable<(Guid guardian_id, string full_name, string? phone)> rows = await this._db.QueryAsync<(Guid, string, string?)>(
            "SELECT g.id AS guardian_id, g.full_name, g.phone FROM guardian_student gs JOIN guardians g ON g.id = gs.guardian_id" +
            " WHERE gs.student_id = @s AND gs.revoked_at IS NULL AND gs.approved_at IS NOT NULL " +
            (right == null ? "" : "AND gs." + right + " = true") + " ORDER BY gs.is_primary DESC",
            new { s = studentId });
        Dictionary<string, Guardian> byPhone = new();
        foreach ((Guid id, string full_name, string? p) in rows)
        {
            string? phone = Templates.Phone(p);
            // Rows whose Templates.Phone result is null are dropped; the first guardian per phone
            // is kept, so with two guardians on one phone the primary's id and name are used.
            if (phone != null && !byPhone.ContainsKey(phone))
            {
                byPhone[phone] = new Guardian(id, full_name, phone);
            }
        }

        return byPhone.Values.ToList();
    }

    /// <summary>Self-contained: resolves the rule, the guardians and the school name, so a handler
    /// queues a whole event with one call. Returns the rows written.</summary>
    public Task<int> StudentAsync(
        string ev, Guid studentId,
        Dictionary<string, string> vars, string? dedupeKey) =>
        this.SafelyAsync(async () =>
        {
            RuleRow? rule = await this.RuleAsync(ev);
            // With no rule or no usable channel, nothing else is queried and 0 is returned.
            IReadOnlyList<string> channels = rule == null ? Array.Empty<string>() : await this.ChannelsAsync(rule);
            if (channels.Count == 0)
            {
                return 0;
            }
            // For an Urdu rule, a non-empty full_name_ur replaces "student" in the caller's own
            // dictionary, not a copy.
            if (rule!.language == "ur" &&
                await this._db.ScalarAsync<string>("SELECT full_name_ur FROM students WHERE id = @id", new { id = studentId }) is
                    { Length: > 0 } ur)
            {
                vars["student"] = ur;
            }
            List<Row> rows = [];
            foreach (Guardian g in await this.GuardiansOfAsync(studentId, Templates.ByKey[ev].Right))
            {
                string body = rule.template;
                // A fresh copy per guardian keeps one guardian's name out of the next message;
                // "school" and "guardian" override any caller values with those keys.
                Dictionary<string, string> v = new(vars) { ["school"] = await this.SchoolNameAsync(), ["guardian"] = g.FullName };
                string text = Templates.Render(body, v);
                // One row per guardian per channel; two guardians with a "both" rule give four
                // rows.
                foreach (string ch in channels)
                {
                    rows.Add(new Row(ev, ch, g.Phone, g.FullName, text)
                    { StudentId = studentId, GuardianId = g.GuardianId, DedupeKey = dedupeKey });
                }
            }
            return await this.InsertOrIgnoreAsync(rows);
        });

    public Task<int> StaffAsync(
        string ev, Guid staffId,
        Dictionary<string, string> vars, string? dedupeKey) =>
        this.SafelyAsync(async () =>
        {
            RuleRow? rule = await this.RuleAsync(ev);
            IReadOnlyList<string> channels = rule == null ? Array.Empty<string>() : await this.ChannelsAsync(rule);
            (string full_name, string? p)? s = await this._db.FirstOrDefaultAsync<(string, string?)?>(
                "SELECT full_name, phone FROM staff WHERE id = @id", new { id = staffId });
            // A missing staff row leaves s null, so phone is null and nothing is queued.
            string? phone = Templates.Phone(s?.p);
            if (channels.Count == 0 || phone == null)
            {
                return 0;
            }
            string body = rule!.template;
            // Staff templates get the recipient as "name", where student templates use "guardian".
            Dictionary<string, string> v = new(vars) { ["school"] = await this.SchoolNameAsync(), ["name"] = s!.Value.full_name };
            string text = Templates.Render(body, v);
            return await this.InsertOrIgnoreAsync(channels
                .Select(ch => new Row(ev, ch, phone, s.Value.full_name, text) { StaffId = staffId, DedupeKey = dedupeKey })
                .ToList());
        });

    /// <summary>The tenant's account row, created inactive the first time it is asked for.</summary>
    public async Task<AccountRow> EnsureAccountAsync()
    {
        if (await this.AccountAsync() is { } account) return account;
        // ON CONFLICT DO NOTHING lets a row created in the meantime by someone else stand, and the
        // re-read below returns that row.
        await this._db.ExecuteAsync(
            "INSERT INTO messaging_accounts (id, tenant_id, status, created_at, updated_at) VALUES (@id, @t, 'inactive', now(), now()) ON CONFLICT DO NOTHING",
            new { id = Guid.CreateVersion7(), t = this._db.Tenant });
        // Clears the cached null so the next AccountAsync reads the database again.
        this._accountRead = false;
        return (await this.AccountAsync())!;
    }

    /// <summary>A note to one signed-in user (a teacher, a clerk). Texts are the only channel
    /// this side delivers: SMS when the channels say Yes, or Auto with <paramref name="forceSms"/>;
    /// WhatsApp when they say Yes. The user needs a phone. One note per user and record.</summary>
    public Task<int> NotifyAsync(Guid userId, string title, string body, NotificationRouter.Channels channels,
        string category, string refType, Guid refId, bool forceSms = false) =>
        this.SafelyAsync(async () =>
        {
            string? phone = Templates.Phone(await this._db.ScalarAsync<string?>("SELECT phone FROM users WHERE id = @id", new { id = userId }));
            if (phone == null) return 0;
            List<string> via = [];
            // SMS follows the caller's forceSms; WhatsApp is never forced and needs Yes. Email,
            // InApp and Push are not queued here.
            if (NotificationRouter.Sends(channels.Sms, forceSms)) via.Add("sms");
            if (NotificationRouter.Sends(channels.Whatsapp, false)) via.Add("whatsapp");
            // Example: title "Leave" and body "approved" give "Leave: approved".
            string text = title + ": " + body;
            // Both channel rows carry the same dedupe key, built from refType, refId and userId.
            return await this.InsertOrIgnoreAsync(via
                .Select(ch => new Row(category, ch, phone, null, text) { DedupeKey = refType + ":" + refId + ":" + userId })
                .ToList());
        });

    /// <summary>The single write path for an outbox row.
    /// ON CONFLICT because re-running a register for the same date must not SMS twice.</summary>
    public async Task<int> InsertOrIgnoreAsync(IReadOnlyList<Row> rows, bool ignore = true)
    {
        // Sums affected rows, and an ignored conflict adds 0, so the result counts rows actually
        // inserted.
        int n = 0;
        // One timestamp is used for created_at and updated_at on every row of the call.
        DateTime now = Clock.UtcNow.UtcDateTime;
        foreach (Row r in rows)
        {
            // One INSERT per row; with ignore false a conflict raises a PostgresException, which
            // SafelyAsync turns into 0 when the call goes through it.
            n += await this._db.ExecuteAsync(
                "INSERT INTO messages (tenant_id, campus_id, batch_id, student_id, guardian_id, staff_id, event, channel, to_phone, recipient_name, body, parts, status,\n" +
                "                      dedupe_key, created_by, created_at, updated_at)\n" +
                "VALUES (@t, @c, @b, @s, @g, @st, @e, @ch, @to, @name, @body, @parts, 'queued', @dk, @u, @now, @now) " +
                (ignore ? "ON CONFLICT DO NOTHING" : ""),
                new
                {
                    t = this._db.Tenant, c = this._db.Campus, b = r.BatchId, s = r.StudentId, g = r.GuardianId, st = r.StaffId, e = r.Event, ch = r.Channel,
                    to = r.Phone,
                    name = r.Name == null ? null : r.Name.Length > 120 ? r.Name[..120] : r.Name,
                    body = r.Body,
                    parts = (short)(r.Channel == "sms" ? Templates.Parts(r.Body) : 1),
                    dk = r.DedupeKey, u = this._db.UserId, now
                });
        }

        return n;
    }

    private async Task<int> SafelyAsync(Func<Task<int>> fn)
    {
        // Without both a campus and a tenant, nothing is queued and fn is never run.
        if (!this._db.CampusId.HasValue || !this._db.TenantId.HasValue)
        {
            return 0;
        }
        if (!this._db.InTransaction)
        {
            try
            {
                // Outside a transaction, fn gets its own ReadCommitted transaction, and Postgres
                // and domain errors become 0.
                return await this._db.InTransactionAsync(fn, System.Data.IsolationLevel.ReadCommitted);
            }
            catch (Npgsql.PostgresException)
            {
                return 0;
            }
            catch (DomainError)
            {
                return 0;
            }
        }
        // Inside the caller's transaction a failed statement would abort it; the savepoint keeps
        // the caller's work intact.
        await this._db.ExecuteAsync("SAVEPOINT eb_notify");
        try
        {
            int n = await fn();
            // Releasing keeps this call's rows as part of the caller's transaction, to commit or
            // roll back with it.
            await this._db.ExecuteAsync("RELEASE SAVEPOINT eb_notify");
            return n;
        }
        catch (Npgsql.PostgresException)
        {
            // Undoes only what this call wrote since the savepoint; the caller's earlier work and
            // transaction stay usable.
            await this._db.ExecuteAsync("ROLLBACK TO SAVEPOINT eb_notify");
            return 0;
        }
        catch (DomainError)
        {
            await this._db.ExecuteAsync("ROLLBACK TO SAVEPOINT eb_notify");
            return 0;
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException is caught only here in the savepoint path, not in the
            // own-transaction path above.
            await this._db.ExecuteAsync("ROLLBACK TO SAVEPOINT eb_notify");
            return 0;
        }
    }
}

/// <summary>Per-channel choices for a note to a user: Yes always, No never, Auto when the caller
/// asks for it.</summary>
public static class NotificationRouter
{
    public const string Yes = "yes";
    public const string No = "no";
    public const string Auto = "auto";

    public sealed class Channels
    {
        /// <summary>
        /// Every channel defaults to No, so a channel left unset never sends.
        /// </summary>
        public string Email { get; init; } = No;
        public string InApp { get; init; } = No;
        public string Sms { get; init; } = No;
        public string Whatsapp { get; init; } = No;
        public string Push { get; init; } = No;
    }

    /// <summary>
    /// Yes sends and Auto sends only when forced. Example: ("auto", true) is true, ("auto", false)
    /// is false, and "no" or any other string is false.
    /// </summary>
    public static bool Sends(string choice, bool force) => choice == Yes || (choice == Auto && force);
}
