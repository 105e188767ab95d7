/*
 * Records a campus's SMS and WhatsApp sends and reports on them, with every query scoped by the
 * session's tenant or campus. RecipientsAsync builds the list of phones and placeholder values,
 * from active enrolments and approved guardian links or from active staff. EstimateAsync renders
 * the first recipient's text and prices it through CostAsync. SendAsync re-checks the account,
 * channels, wording and credit, then writes the batch row and its message rows in one transaction
 * through the shared Notifier. The account page, credit orders, notification rules and the outbox,
 * cancel and retry calls read or change the same tables through that one session.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Fees;
using DraraRix.Core.Settings;

namespace DraraRix.Core.Messaging;

/// <summary>
/// A school's SMS and WhatsApp: notification rules and templates, a preview of who hears what, batch sends and
/// the message credit account.
///
/// Sends are recorded here - the batch row and every queued message go in ONE transaction - and the Notifier
/// delivers them.
/// </summary>
public sealed class MessageCenter
{
    /// <summary>
    /// Session that supplies Tenant, Campus and UserId to each query and runs the transactions
    /// opened here.
    /// </summary>
    private readonly CampusSession _db;

    public MessageCenter(CampusSession db)
    {
        _db = db;
        // The Notifier is built on the same session object, and SendAsync calls it inside the
        // transaction it opens on that session.
        _notifier = new Notifier(_db);
    }

    /// <summary>
    /// A new Authorizer is made on each access, bound to the current session; nothing is cached
    /// between calls.
    /// </summary>
    private Authorizer Auth => new(_db);

    /// <summary>Everything the accounting page needs.</summary>
    public async Task<AccountPage> AccountAsync()
    {
        // Unlike AccountAsync elsewhere in this class, EnsureAccountAsync returns a non-nullable
        // row, so this page never has to handle a missing account.
        Notifier.AccountRow account = await _notifier.EnsureAccountAsync();
        bool active = account.status == "active";

        // The relay's balance is preferred, and the ledger sum is used only when remote_balance is
        // null. SendAsync decides by remote_synced_at instead.
        decimal? remote = account.remote_balance.HasValue ? Money.Of(account.remote_balance.Value) : null;
        decimal balance = remote ?? Money.Of(await LedgerBalanceAsync());
        bool relayed = account.remote_synced_at != null;

        // This month's charged messages grouped by event and channel, costliest first. The month
        // starts at date_trunc of the UTC now passed in, and only rows with a charge above zero
        // count.
        const string spentSql = "SELECT event, channel, count(*)::int AS n, coalesce(sum(parts), 0)::int AS parts, coalesce(sum(charge), 0) AS cost\n         FROM messages WHERE campus_id = @c AND charge > 0 AND sent_at >= date_trunc('month', @now) GROUP BY 1, 2 ORDER BY cost DESC";
        IEnumerable<(string Event, string Channel, int N, int Parts, decimal Cost)> spentRows =
            await _db.QueryAsync<(string Event, string Channel, int N, int Parts, decimal Cost)>(spentSql, new { c = _db.Campus, now = Clock.UtcNow.UtcDateTime });
        // Each cost is rounded through Money.Of before the totals on the return line are summed
        // from these rounded values.
        List<Spend> spent = spentRows.Select(s => new Spend(s.Event, s.Channel, s.N, s.Parts, Money.Of(s.Cost))).ToList();

        // Status counts over all time for the campus. A status missing from the dictionary means
        // no messages in that state.
        const string countsSql = "SELECT status, count(*)::int AS n FROM messages WHERE campus_id = @c GROUP BY 1";
        IEnumerable<(string Status, int N)> statusRows = await _db.QueryAsync<(string Status, int N)>(countsSql, new { c = _db.Campus });
        Dictionary<string, int> counts = statusRows.ToDictionary(r => r.Status, r => r.N);
        const string ordersSql = "SELECT id, number, amount, status, reference, submitted_at, paid_at, created_at\n         FROM messaging_orders WHERE campus_id = @c ORDER BY created_at DESC LIMIT 15";
        List<OrderRow> orders = (await _db.QueryAsync<OrderRow>(ordersSql, new { c = _db.Campus })).ToList();

        // The twelve latest ledger entries of any kind except usage, such as top-ups.
        const string topupsSql = "SELECT id, kind, amount, note, created_at FROM messaging_ledger\n         WHERE campus_id = @c AND kind <> 'usage' ORDER BY created_at DESC LIMIT 12";
        IEnumerable<(Guid Id, string Kind, decimal Amount, string? Note, DateTime CreatedAt)> topupRows =
            await _db.QueryAsync<(Guid Id, string Kind, decimal Amount, string? Note, DateTime CreatedAt)>(topupsSql, new { c = _db.Campus });
        List<Topup> topups = topupRows.Select(r => new Topup(r.Id, r.Kind, r.Amount, r.Note, r.CreatedAt)).ToList();

        // SpentTotal and SentCount come from this month's charged rows only, so messages with no
        // charge are left out of SentCount.
        return new AccountPage(account, active, balance, relayed, spent, Money.Of(spent.Sum(s => s.Cost)), spent.Sum(s => s.N), counts, orders, topups);
    }

    /// <summary>The message credit balance as the ledger sums it.</summary>
    private async Task<decimal> LedgerBalanceAsync()
    {
        // Sums the signed ledger amounts across the whole tenant. An empty ledger yields 0,
        // through both coalesce and the null fallback.
        const string sumSql = "SELECT coalesce(sum(amount), 0) FROM messaging_ledger WHERE tenant_id = @t";
        decimal balance = await _db.ScalarAsync<decimal?>(sumSql, new { t = _db.Tenant }) ?? 0;
        return Money.Of(balance);
    }

    /// <summary>
    ///     What one message will cost once it lands. Zero in a sandbox - there is nothing to charge - so the UI can say
    ///     so plainly.
    /// </summary>
    public async Task<decimal> CostAsync(string channel, int parts = 1)
    {
        Notifier.AccountRow? account = await _notifier.AccountAsync();
        // A missing or sandbox account costs 0. SMS is priced per part and WhatsApp at a flat
        // rate: with sms_rate 1.5 and 3 parts, SMS costs 4.5, while WhatsApp at rate 2 stays 2
        // whatever the parts.
        return account == null || account.sandbox ? 0 : Money.Of((channel == "sms" ? account.sms_rate : account.whatsapp_rate) * (channel == "sms" ? parts : 1));
    }

    /// <summary>
    ///     The school asks for message credit; the request is recorded as an order awaiting payment.
    /// </summary>
    public async Task<Guid> RequestCreditAsync(string amount)
    {
        await Auth.RequireAsync("messages.manage");
        // Parsed with the invariant culture, and NumberStyles.Number accepts thousands separators,
        // so "1,500" becomes 1500. Accepted range is 500 to 1,000,000 inclusive.
        if (!decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value) || value < 500 || value > 1_000_000) throw new DomainError("invalid", "Choose an amount from Rs 500.", 422);

        return await _db.InTransactionAsync(async () =>
        {
            const string countSql = "SELECT count(*)::int FROM messaging_orders WHERE tenant_id = @t";
            // The order's sequence number is the tenant's existing order count plus one. With 41
            // orders the new one gets suffix 042; "000" is only a minimum width, so the 1000th
            // order gets 1000.
            int count = await _db.ScalarAsync<int>(countSql, new { t = _db.Tenant }) + 1;
            DateTime now = Clock.UtcNow.UtcDateTime;
            // The yyMM part uses Karachi local time, while created_at is stored in UTC.
            string number = "MSG-" + Clock.KarachiNow().ToString("yyMM", CultureInfo.InvariantCulture) + "-" + count.ToString("000", CultureInfo.InvariantCulture);
            const string insertSql = "INSERT INTO messaging_orders (tenant_id, number, amount, status, requested_by, created_at, updated_at) VALUES (@t, @no, @a, 'requested', @u, @now, @now) RETURNING id";
            // New orders start as 'requested', and SubmitOrderAsync later moves them to
            // 'submitted'. The amount is stored as rounded by Money.Of.
            Guid id = await _db.ScalarAsync<Guid>(insertSql, new { t = _db.Tenant, no = number, a = Money.Of(value), u = _db.UserId, now });

            // The audit keeps the amount as Money.Text, not the raw decimal.
            await new Audit(_db).RecordAsync("messaging.credit_requested", "messaging_order", id, null, new { amount = Money.Text(value) });
            return id;
        }, System.Data.IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Attaches a payment reference and marks the order 'submitted'. Calling it again on a
    /// submitted order overwrites the reference and submitted_at.
    /// </summary>
    public async Task SubmitOrderAsync(Guid id, string reference)
    {
        await Auth.RequireAsync("messages.manage");
        reference = (reference ?? "").Trim();
        // A null reference is treated as empty, and fewer than 4 characters after trimming is
        // rejected before any database work.
        if (reference.Length < 4) throw new DomainError("invalid", "Enter the bank or JazzCash/Easypaisa transaction reference.", 422);

        await _db.InTransactionAsync(async () =>
        {
            // FOR UPDATE locks the order row so a concurrent status change waits for this
            // transaction. No row for this tenant gives a null status and a not_found error.
            const string currentSql = "SELECT status FROM messaging_orders WHERE tenant_id = @t AND id = @id FOR UPDATE";
            string current = await _db.ScalarAsync<string>(currentSql, new { t = _db.Tenant, id }) ?? throw new DomainError("not_found", "Order not found.", 404);
            // Any status other than 'requested' or 'submitted' is refused, and the current status
            // is named in the message.
            if (current != "requested" && current != "submitted") throw DomainError.Of("closed", "This order is already :status.", ("status", current));

            const string sql = "UPDATE messaging_orders SET status = 'submitted', reference = @r, submitted_at = @now, updated_at = @now WHERE tenant_id = @t AND id = @id";
            // The stored reference is cut to 80 characters, but the audit on the next line records
            // the full trimmed text.
            await _db.ExecuteAsync(sql, new { t = _db.Tenant, id, r = reference.Length > 80 ? reference[..80] : reference, now = Clock.UtcNow.UtcDateTime });
            await new Audit(_db).RecordAsync("messaging.credit_paid", "messaging_order", id, null, new { reference });
        });
    }

    /// <summary>
    /// A ledger entry shown on the account page; usage entries never appear here because the query
    /// excludes them.
    /// </summary>
    public sealed record Topup(Guid Id, string Kind, decimal Amount, string? Note, DateTime CreatedAt);

    public sealed record AccountPage(
        Notifier.AccountRow Account, bool Active, decimal Balance, bool Relayed,
        IReadOnlyList<Spend> Spent, decimal SpentTotal, int SentCount,
        IReadOnlyDictionary<string, int> Counts, IReadOnlyList<OrderRow> Orders, IReadOnlyList<Topup> Topups);

    /// <summary>
    /// Properties are named like the selected columns so Dapper maps them by name.
    /// </summary>
    public sealed class OrderRow
    {
        public Guid id { get; set; }
        public string number { get; set; } = "";
        public decimal amount { get; set; }
        public string status { get; set; } = "";
        public string? reference { get; set; }
        public DateTime? submitted_at { get; set; }
        public DateTime? paid_at { get; set; }
        public DateTime? created_at { get; set; }
    }

    /// <summary>
    /// Returns one Rule for each event in Templates.Events, in that order, merged with this
    /// campus's saved row where one exists.
    /// </summary>
    public async Task<IReadOnlyList<Rule>> RulesAsync()
    {
        const string sql = "SELECT event, enabled, channel, language, template FROM notification_rules WHERE campus_id = @c";
        IEnumerable<Notifier.RuleRow> rows = await _db.QueryAsync<Notifier.RuleRow>(sql, new { c = _db.Campus });
        // Keyed by event. SaveRuleAsync's conflict key on tenant, campus and event keeps one saved
        // row per event.
        Dictionary<string, Notifier.RuleRow> saved = rows.ToDictionary(r => r.@event);

        return Templates.Events.Select(e =>
        {
            Notifier.RuleRow? row = saved.GetValueOrDefault(e.Key);
            // Events never saved come back disabled, on sms, in en, with the default template for
            // that language.
            string language = row?.language ?? "en";
            return new Rule(e.Key, e.Value.Label, e.Value.Description, e.Value.Audience, e.Value.Placeholders,
                row?.enabled ?? false, row?.channel ?? "sms", language, row?.template ?? Templates.Default(e.Key, language),
                new Dictionary<string, string> { ["en"] = e.Value.En, ["ur"] = e.Value.Ur },
                e.Key is "notice" or "fees.reminder");
        }).ToList();
    }

    public async Task SaveRuleAsync(string ev, bool enabled, string channel, string language, string template)
    {
        await Auth.RequireAsync("messages.manage");
        // The event must be a known template key, the channel one of sms, whatsapp or both, and
        // the language en or ur.
        if (!Templates.ByKey.ContainsKey(ev) || channel is not ("sms" or "whatsapp" or "both") || language is not ("en" or "ur")) throw new DomainError("invalid", "Unknown notification setting.", 422);
        template = (template ?? "").Trim();
        // An empty template is replaced by the default for the chosen language, so saving a blank
        // one resets it.
        if (template == "") template = Templates.Default(ev, language);
        // Counts Unicode code points rather than UTF-16 chars: an Urdu letter counts as one and an
        // emoji as one, not two.
        if (template.EnumerateRunes().Count() > 600) throw new DomainError("invalid", "Keep the message under 600 letters.", 422);

        // Only the placeholders offered for this event, plus {message} and {guardian}, are allowed.
        IEnumerable<string> blanks = Templates.Blanks(template);
        IReadOnlyList<string> offered = Templates.ByKey[ev].Placeholders;
        // With {guardian}, {foo} and {foo} where foo is not offered for the event, unknown is
        // [foo] once, and the error reads "Unknown blank: {foo}".
        List<string> unknown = blanks.Except([.. offered, "message", "guardian"]).Distinct().ToList();
        if (unknown.Count > 0) throw DomainError.Of("invalid", "Unknown blank: :blanks. Use only the ones listed.", ("blanks", "{" + string.Join("}, {", unknown) + "}"));

        await _db.InTransactionAsync(async () =>
        {
            DateTime now = Clock.UtcNow.UtcDateTime;
            // On conflict every field is replaced except created_at, which keeps the first save's
            // time.
            const string upsert = "INSERT INTO notification_rules (tenant_id, campus_id, event, enabled, channel, language, template, updated_by, created_at, updated_at)\nVALUES (@t, @c, @e, @on, @ch, @l, @tpl, @u, @now, @now)\nON CONFLICT (tenant_id, campus_id, event) DO UPDATE SET enabled = EXCLUDED.enabled, channel = EXCLUDED.channel, language = EXCLUDED.language,\n    template = EXCLUDED.template, updated_by = EXCLUDED.updated_by, updated_at = EXCLUDED.updated_at";
            await _db.ExecuteAsync(upsert, new
            {
                t = _db.Tenant, c = _db.Campus, e = ev, on = enabled,
                ch = channel, l = language, tpl = template, u = _db.UserId, now
            });
            // The rule has no id of its own, so the entity id is null. The action follows the
            // enabled flag even when only the template changed.
            await new Audit(_db).RecordAsync(enabled ? "notification.enabled" : "notification.disabled", "notification_rule", null, null, new { @event = ev, channel });
        });
    }

    /// <summary>
    ///     The school's name as it signs texts, saved in the tenant's branding settings.
    /// </summary>
    public async Task SaveSignatureAsync(string signature)
    {
        await Auth.RequireAsync("messages.manage");
        signature = (signature ?? "").Trim();
        // The limit is counted in code points after trimming, as with templates.
        if (signature.EnumerateRunes().Count() > 40) throw new DomainError("invalid", "Keep the name under 40 letters.", 422);

        await _db.InTransactionAsync(async () =>
        {
            // FOR UPDATE holds the tenant row so two concurrent settings edits run one after the
            // other instead of one writing over the other's keys.
            const string currentSql = "SELECT settings::text FROM tenants WHERE id = @t FOR UPDATE";
            string? raw = await _db.ScalarAsync<string>(currentSql, new { t = _db.Tenant });
            // Null or empty settings start as {}, and JSON that is not an object is replaced by a
            // new object.
            JsonObject settings = JsonNode.Parse(string.IsNullOrEmpty(raw) ? "{}" : raw) as JsonObject ?? new JsonObject();
            // Creates the branding object when it is missing or not an object, keeping any other
            // keys under settings.
            JsonObject branding = settings["branding"] as JsonObject ?? (JsonObject)(settings["branding"] = new JsonObject());
            // An empty signature is stored as JSON null; the key is kept, not removed.
            branding["sms_signature"] = signature == "" ? null : signature;

            const string updateSql = "UPDATE tenants SET settings = @s::jsonb, updated_at = @now WHERE id = @t";
            await _db.ExecuteAsync(updateSql, new { t = _db.Tenant, s = settings.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), now = Clock.UtcNow.UtcDateTime });
            await new Audit(_db).RecordAsync("messaging.signature", "tenant", _db.Tenant, null, new { signature });
        });
    }

    /// <summary>
    /// Reads the name back through the Notifier, the same call SendAsync and EstimateAsync use for
    /// {school}.
    /// </summary>
    public Task<string> SignatureAsync() => _notifier.SchoolNameAsync();

    public sealed record Rule(string Event, string Label, string Description, string Audience, IReadOnlyList<string> Placeholders,
        bool Enabled, string Channel, string Language, string Template, IReadOnlyDictionary<string, string> Defaults, bool Manual);

    /// <summary>
    ///     Who currently qualifies for a batch, and what each of them reads. Recomputed in the preview and again at
    ///     send time - the list the school sees is the list that's sent.
    /// </summary>
    public async Task<IReadOnlyList<Recipient>> RecipientsAsync(string audience, IReadOnlyList<Guid>? sectionIds = null)
    {
        if (audience == "staff")
        {
            // Keyed by normalised phone. Staff are read by name, so the first name with a given
            // phone wins.
            Dictionary<string, Recipient> staffByPhone = new();
            const string staffSql = "SELECT id, full_name, phone FROM staff WHERE campus_id = @c AND status = 'active' ORDER BY full_name";
            IEnumerable<(Guid Id, string Name, string Phone)> staff = await _db.QueryAsync<(Guid Id, string Name, string Phone)>(staffSql, new { c = _db.Campus });
            foreach ((Guid staffId, string name, string phone) in staff)
            {
                // Templates.Phone returns null for numbers it cannot use, and those people are
                // skipped.
                string? ph = Templates.Phone(phone);
                if (ph != null && !staffByPhone.ContainsKey(ph))
                    staffByPhone[ph] = new Recipient(ph, name, null, null, staffId, new Dictionary<string, string> { ["name"] = name });
            }

            return staffByPhone.Values.ToList();
        }

        // Class membership comes from the active enrolments.
        string studentsSql = "SELECT s.id, s.full_name FROM enrollments e JOIN sections sec ON sec.id = e.section_id JOIN students s ON s.id = e.student_id\nWHERE sec.campus_id = @c AND e.status = 'active' AND s.status = 'active' " + (audience == "sections" ? "AND e.section_id = ANY(@secs)" : "");
        IEnumerable<(Guid Id, string Full)> students = await _db.QueryAsync<(Guid Id, string Full)>(studentsSql, new { c = _db.Campus, secs = (sectionIds ?? Array.Empty<Guid>()).ToArray() });
        // A student with several active enrolments appears more than once, so rows are grouped by
        // id and the first name kept.
        Dictionary<Guid, string> studentName = students.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First().Full);

        // A dues reminder only goes for students with a balance already due.
        Dictionary<Guid, decimal> owed = new();
        if (audience == "dues")
        {
            DateOnly today = Clock.Today();
            List<DraraRix.Core.Fees.Ledger.DueRow> dues = await new DraraRix.Core.Fees.Ledger(_db).DuesAsync(studentName.Keys.ToList(), true);
            foreach (DraraRix.Core.Fees.Ledger.DueRow r in dues)
                if (r.due_on <= today) owed[r.student_id] = owed.GetValueOrDefault(r.student_id, 0) + r.balance;
            // Students with no such row are dropped, so guardians are looked up only for students
            // who have a due row.
            studentName = studentName.Where(s => owed.ContainsKey(s.Key)).ToDictionary();
        }

        // Only approved, unrevoked links count, and for dues the link must also allow viewing
        // fees. Primary guardians come first, so they are the first seen for each phone.
        string guardiansSql = "SELECT gs.student_id, g.id AS guardian_id, g.full_name, g.phone FROM guardian_student gs JOIN guardians g ON g.id = gs.guardian_id\nWHERE gs.student_id = ANY(@ids) AND gs.revoked_at IS NULL AND gs.approved_at IS NOT NULL "
                            + (audience == "dues" ? "AND gs.can_view_fees = true" : "")
                            + "\nORDER BY gs.is_primary DESC";
        IEnumerable<(Guid StudentId, Guid GuardianId, string Name, string Phone)> guardians = await _db.QueryAsync<(Guid StudentId, Guid GuardianId, string Name, string Phone)>(guardiansSql, new { ids = studentName.Keys.ToArray() });

        // One message per phone number: siblings sharing a mobile get ONE text listing all their names.
        Dictionary<string, (string Name, Guid GuardianId, Guid StudentId, List<Guid> Children, decimal Total)> byPhone = new();
        // Keeps phones in the order first seen, which the result follows; Dictionary enumeration
        // order is not something to rely on.
        List<string> order = new();
        foreach (var g in guardians)
        {
            string? phone = Templates.Phone(g.Phone);
            if (phone == null) continue;
            if (!byPhone.TryGetValue(phone, out var a))
            {
                // The first guardian seen for a phone supplies the name, guardian id and student
                // id for the whole message.
                a = (g.Name, g.GuardianId, g.StudentId, [], 0);
                order.Add(phone);
            }
            // Each child is added once per phone. Siblings owing 2000 and 1500 who share a mobile
            // give one recipient with amount 3500.
            if (!a.Children.Contains(g.StudentId)) { a.Children.Add(g.StudentId); a.Total += owed.GetValueOrDefault(g.StudentId); }
            // The tuple is a value type, so the updated Total has to be written back. Only the
            // Children list is shared by reference.
            byPhone[phone] = a;
        }

        // Seven days ahead in Karachi time, formatted as the day number then the abbreviated month
        // name.
        string due = Clock.KarachiNow().AddDays(7).ToString("d MMM", CultureInfo.InvariantCulture);
        return order.Select(p =>
        {
            var a = byPhone[p];
            // Each child is shown by the first word of their full name, sorted case-insensitively.
            var kids = a.Children.Select(id => studentName[id].Split(' ')[0]).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            // Three children A, B and C become "A, B & C"; a single child is shown alone.
            string listed = kids.Count > 1 ? string.Join(", ", kids.Take(kids.Count - 1)) + " & " + kids[^1] : kids[0];
            return new Recipient(p, a.Name, a.GuardianId, a.StudentId, null, new Dictionary<string, string>
            {
                ["guardian"] = a.Name, ["students"] = listed, ["amount"] = Money.Format(a.Total, false), ["due_date"] = due
            });
        }).ToList();
    }

    /// <summary>
    /// Vars holds the placeholder values for one phone. Staff have only name, while guardians have
    /// guardian, students, amount and due_date.
    /// </summary>
    public sealed record Recipient(string Phone, string Name, Guid? GuardianId, Guid? StudentId, Guid? StaffId, IReadOnlyDictionary<string, string> Vars);

    /// <summary>
    ///     What a batch will cost before anything sends - HOW MANY people hear it, the message as the first one reads
    ///     it, and the total.
    /// </summary>
    public async Task<Estimate> EstimateAsync(string audience, IReadOnlyList<Guid> sectionIds, string channel, string text)
    {
        await Auth.RequireAsync("messages.send");
        // A campus with the messages module switched off is refused here, and SendAsync inherits
        // the check because it calls this method.
        if (!await new SchoolModules(_db).OnAsync("messages")) throw new DomainError("module.off", "The SMS & WhatsApp module is switched off for this school.", 403);
        text ??= "";

        // A dues audience sends the fee reminder, and every other audience sends a notice.
        string ev = audience == "dues" ? "fees.reminder" : "notice";
        string template = await TemplateForAsync(ev, text);
        IReadOnlyList<Recipient> recipients = await RecipientsAsync(audience, sectionIds);
        string school = await _notifier.SchoolNameAsync();

        // Starts from the first recipient's vars, or from none when nobody qualifies, then sets
        // school and message over them.
        Dictionary<string, string> vars = new((recipients.Count > 0 ? recipients[0].Vars : new Dictionary<string, string>())!) { ["school"] = school, ["message"] = text };
        string sample = Templates.Render(template, vars);
        // The part count of this one rendered text stands for every recipient's message.
        int parts = Templates.Parts(sample);
        string[] channels = channel == "both" ? ["sms", "whatsapp"] : [channel];
        decimal cost = 0;
        foreach (string c in channels)
        {
            decimal rate = await CostAsync(c, parts);
            // Each channel's per-message rate is multiplied by the head count and rounded: 120
            // recipients at sms_rate 2 with 2 parts give 480, and adding WhatsApp at 3 under
            // 'both' gives 840.
            cost += Money.Of(rate * recipients.Count);
        }

        // Chars counts code points, like the save limits.
        return new Estimate(recipients.Count, parts, Money.Of(cost), sample, Templates.IsUnicode(sample), sample.EnumerateRunes().Count());
    }

    public sealed record Estimate(int Recipients, int Parts, decimal Cost, string Sample, bool Unicode, int Chars);

    private async Task<string> TemplateForAsync(string ev, string text)
    {
        // A fee reminder uses the typed text itself as its template when it is not blank, and
        // otherwise the saved or default rule template. A notice always renders as "{message}
        // {school}".
        return ev == "fees.reminder" ? text.Trim() != "" ? text : (await RulesAsync()).First(r => r.Event == "fees.reminder").Template : "{message} {school}";
    }

    /// <summary>
    ///     Files the batch and every message in ONE transaction. The relay then sends it; this returns as soon as it is
    ///     recorded.
    /// </summary>
    public async Task<Sent> SendAsync(string audience, IReadOnlyList<Guid> sectionIds, string channel, string title, string text)
    {
        await Auth.RequireAsync("messages.send");
        text ??= "";

        // No account row and a non-active account give the same addon_inactive refusal.
        Notifier.AccountRow account = await _notifier.AccountAsync() ?? throw new DomainError("addon_inactive", "SMS & WhatsApp is a separate add-on. Ask Fenrelia to switch it on for your school.", 422);
        if (account.status != "active") throw new DomainError("addon_inactive", "SMS & WhatsApp is a separate add-on. Ask Fenrelia to switch it on for your school.", 422);
        // 'both' expands to the two channels, and any value other than sms or whatsapp is dropped;
        // an empty list is refused just below.
        List<string> channels = (channel == "both" ? new[] { "sms", "whatsapp" } : [channel]).Where(c => c == "sms" || c == "whatsapp").ToList();
        foreach (string c in channels)
            if (!(c == "sms" ? account.sms_enabled : account.whatsapp_enabled))
                throw DomainError.Of("channel_off", ":channel is not part of your add-on yet.", ("channel", c == "sms" ? "SMS" : "WhatsApp"));
        if (channels.Count == 0 || audience is not ("all" or "sections" or "dues" or "staff")) throw new DomainError("invalid", "Choose who receives it and how.", 422);

        string ev = audience == "dues" ? "fees.reminder" : "notice";
        // A notice needs at least 5 code points of trimmed text. A fee reminder may be blank and
        // fall back to its saved template.
        if (ev == "notice" && text.Trim().EnumerateRunes().Count() < 5) throw new DomainError("invalid", "Write the message.", 422);
        string template = await TemplateForAsync(ev, text);

        IReadOnlyList<Recipient> recipients = await RecipientsAsync(audience, sectionIds);
        if (recipients.Count == 0) throw new DomainError("nobody", "Nobody to send to: no linked guardian (or staff member) with a mobile number in this group.", 422);

        // Runs the permission and module checks again and recomputes the recipients and price from
        // the same inputs.
        Estimate est = await EstimateAsync(audience, sectionIds, channel, text);

        // A balance the relay has never synced falls back to the ledger's sum.
        if (est.Cost > 0)
        {
            // Once the relay has synced, its balance is used, with null as 0; before that, the
            // ledger sum. With balance 300 and credit_limit 200, a cost of 450 passes and 600 is
            // refused.
            decimal balance = account.remote_synced_at != null ? Money.Of(account.remote_balance ?? 0) : await LedgerBalanceAsync();
            if (balance + Money.Of(account.credit_limit) < est.Cost)
                throw DomainError.Of("no_credit", "This needs about :cost of message credit and :left is left. Buy credit first.", ("cost", Money.Format(est.Cost, true)), ("left", Money.Format(balance, true)));
        }

        // For 'sections' the label joins each chosen class and section name, in class level order.
        string label = audience switch
        {
            "all" => "All families", "staff" => "All staff", "dues" => "Families with fees due",
            _ => string.Join(", ", await _db.QueryAsync<string>("SELECT c.name || ' ' || s.name FROM sections s JOIN school_classes c ON c.id = s.class_id WHERE s.id = ANY(@ids) ORDER BY c.level_order", new { ids = (sectionIds ?? Array.Empty<Guid>()).ToArray() }))
        };
        string school = await _notifier.SchoolNameAsync();

        // ONE write transaction for the whole batch: the batch row and every queued message.
        return await _db.InTransactionAsync(async () =>
        {
            string batchTitle = (title ?? "").Trim();
            // A blank title takes a default that depends on the event.
            if (batchTitle == "") batchTitle = ev == "fees.reminder" ? "Fee reminder" : "Notice";

            DateTime now = Clock.UtcNow.UtcDateTime;
            // The batch row keeps the head count and the estimated cost. The title is cut to 120
            // characters and the label to 200.
            const string batchSql = "INSERT INTO message_batches (tenant_id, campus_id, event, title, audience, recipients, estimated_cost, created_by, created_at)\nVALUES (@t, @c, @e, @title, @aud, @n, @cost, @u, @now) RETURNING id";
            Guid batch = await _db.ScalarAsync<Guid>(batchSql, new
            {
                t = _db.Tenant, c = _db.Campus, e = ev, title = batchTitle.Length > 120 ? batchTitle[..120] : batchTitle,
                aud = label.Length > 200 ? label[..200] : label, n = recipients.Count, cost = est.Cost, u = _db.UserId, now
            });

            // One row for each recipient and channel, so 'both' writes two rows per phone with the
            // same body.
            List<Notifier.Row> rows = new();
            foreach (Recipient r in recipients)
            {
                // Each recipient's own vars, plus the school name and the trimmed message, fill
                // the template.
                Dictionary<string, string> vars = new(r.Vars) { ["school"] = school, ["message"] = text.Trim() };
                string body = Templates.Render(template, vars);
                foreach (string ch in channels)
                    rows.Add(new Notifier.Row(ev, ch, r.Phone, r.Name, body)
                    {
                        BatchId = batch,
                        GuardianId = r.GuardianId,
                        StudentId = r.StudentId,
                        StaffId = r.StaffId
                    });
            }

            // Written inside this transaction, so an exception from the insert or the audit leaves
            // neither the batch row nor any of its messages.
            await _notifier.InsertOrIgnoreAsync(rows, false);
            await new Audit(_db).RecordAsync("messaging.batch", "message_batch", batch, null, new { @event = ev, recipients = recipients.Count, cost = Money.Text(est.Cost) });
            // Messages is the number of rows built, that is recipients times channels.
            return new Sent(batch, recipients.Count, rows.Count);
        }, System.Data.IsolationLevel.ReadCommitted);
    }

    public sealed record Spend(string Event, string Channel, int N, int Parts, decimal Cost);

    /// <summary>
    /// Outbox row, with columns mapped by name; student is the joined student's full name.
    /// </summary>
    public sealed class MessageRow
    {
        public Guid id { get; set; }
        public Guid? batch_id { get; set; }
        public string @event { get; set; } = "";
        public string channel { get; set; } = "";
        public string to_phone { get; set; } = "";
        public string? recipient_name { get; set; }
        public string body { get; set; } = "";
        public int parts { get; set; }
        public string status { get; set; } = "";
        public string? hold_reason { get; set; }
        public decimal charge { get; set; }
        public int attempts { get; set; }
        public string? provider_ref { get; set; }
        public string? error { get; set; }
        public DateTime created_at { get; set; }
        public DateTime? sent_at { get; set; }
        public string? student { get; set; }
        public string? delivery { get; set; }
        public DateTime? delivered_at { get; set; }
        public string? delivery_error { get; set; }
        public DateTime? relayed_at { get; set; }
        public Guid? student_id { get; set; }
        public Guid? guardian_id { get; set; }
        public Guid? staff_id { get; set; }
    }

    public async Task<Paged<MessageRow>> OutboxAsync(string? status, Guid? batchId, string? channel, string? q, PageRequest request)
    {
        await Auth.RequireAsync("messages.send");

        ListSearch search = ListSearch.Parse(q);
        // A null filter turns off its clause through the IS NULL tests in the SQL. A channel other
        // than sms or whatsapp is ignored rather than matching nothing.
        DynamicParameters p = new(new { c = _db.Campus, st = status, b = batchId, ch = channel is "sms" or "whatsapp" ? channel : null });
        // ListSearch adds its own conditions and parameters over names and body, admission number
        // and phone.
        string searchWhere = search.Sql(p, ["m.recipient_name", "s.full_name", "s.full_name_ur", "m.body"], ["s.admission_no"], ["m.to_phone"]);
        // Keyset paging on created_at then id, with created_at marked as UTC when building the
        // cursor.
        return await Paging.KeysetAsync<MessageRow>(
            _db, "m.id, m.batch_id, m.student_id, m.guardian_id, m.staff_id, m.event, m.channel, m.to_phone, m.recipient_name, m.body, m.parts::int AS parts, m.status,\nm.hold_reason, m.charge, m.attempts::int AS attempts, m.provider_ref, m.error, m.created_at, m.sent_at, m.delivery, m.delivered_at, m.delivery_error, m.relayed_at,\ns.full_name AS student",
            "FROM messages m LEFT JOIN students s ON s.id = m.student_id\nWHERE m.campus_id = @c AND (@st::text IS NULL OR m.status = @st) AND (@b::uuid IS NULL OR m.batch_id = @b) AND (@ch::text IS NULL OR m.channel = @ch) AND " + searchWhere,
            "m.created_at", "m.id", p, request, m => (new DateTimeOffset(DateTime.SpecifyKind(m.created_at, DateTimeKind.Utc)), m.id), 10000);
    }

    public async Task<IReadOnlyList<Batch>> BatchesAsync(int limit = 8)
    {
        // The limit is interpolated as an integer. sent counts 'sent' messages, problems counts
        // 'failed' or 'held', and cost sums the charges of sent messages, to compare with
        // estimated_cost.
        string sql = $"SELECT b.id, b.event AS ev, b.title, b.audience, b.recipients, b.estimated_cost, u.name AS by_name, b.created_at,\n       (SELECT count(*)::int FROM messages m WHERE m.batch_id = b.id AND m.status = 'sent') AS sent,\n       (SELECT count(*)::int FROM messages m WHERE m.batch_id = b.id AND m.status IN ('failed', 'held')) AS problems,\n       (SELECT coalesce(sum(charge), 0) FROM messages m WHERE m.batch_id = b.id AND m.status = 'sent') AS cost\nFROM message_batches b LEFT JOIN users u ON u.id = b.created_by WHERE b.campus_id = @c ORDER BY b.created_at DESC LIMIT {limit}";
        IEnumerable<(Guid Id, string Ev, string Title, string Audience, int Recipients, decimal EstimatedCost, string ByName, DateTime CreatedAt, int Sent, int Problems, decimal Cost)> rows = await _db.QueryAsync<(Guid Id, string Ev, string Title, string Audience, int Recipients, decimal EstimatedCost, string ByName, DateTime CreatedAt, int Sent, int Problems, decimal Cost)>(sql, new { c = _db.Campus });
        return rows.Select(r => new Batch(r.Id, r.Ev, r.Title, r.Audience, r.Recipients, r.EstimatedCost, r.ByName, r.CreatedAt, r.Sent, r.Problems, r.Cost)).ToList();
    }

    public sealed record Batch(Guid Id, string Event, string Title, string Audience, int Recipients, decimal EstimatedCost, string ByName, DateTime CreatedAt, int Sent, int Problems, decimal Cost);

    public async Task CancelAsync(Guid id)
    {
        await Auth.RequireAsync("messages.send");
        await _db.InTransactionAsync(async () =>
        {
            // Only a queued or held message that has not been charged can be cancelled. An id from
            // another campus also matches nothing.
            const string sql = "UPDATE messages SET status = 'cancelled', updated_at = @now WHERE campus_id = @c AND id = @id AND status IN ('queued', 'held') AND charge = 0";
            int hit = await _db.ExecuteAsync(sql, new { c = _db.Campus, id, now = Clock.UtcNow.UtcDateTime });
            // No matching row, whether the id is wrong or the message has moved on, gives the same
            // refusal.
            if (hit == 0) throw new DomainError("not_cancellable", "Only a message still waiting can be cancelled.", 422);
        });
    }

    public async Task RetryAsync(Guid id)
    {
        await Auth.RequireAsync("messages.send");
        await _db.InTransactionAsync(async () =>
        {
            // Puts a held message back in the queue, clearing its hold reason and next attempt
            // time.
            const string sql = "UPDATE messages SET status = 'queued', hold_reason = NULL, next_attempt_at = NULL, updated_at = @now WHERE campus_id = @c AND id = @id AND status = 'held'";
            int hit = await _db.ExecuteAsync(sql, new { c = _db.Campus, id, now = Clock.UtcNow.UtcDateTime });
            if (hit == 0) throw new DomainError("not_retryable", "Only a held message can be sent again.", 422);
        });
    }

    public async Task<IReadOnlyList<SectionOption>> SectionsAsync()
    {
        // Sections of the current academic session only, by class level and then section name.
        const string sql = "SELECT s.id, c.name AS cls, s.name FROM sections s JOIN school_classes c ON c.id = s.class_id JOIN academic_sessions a ON a.id = s.session_id\nWHERE s.campus_id = @c AND a.is_current ORDER BY c.level_order, s.name";
        IEnumerable<(Guid Id, string Cls, string Name)> rows = await _db.QueryAsync<(Guid Id, string Cls, string Name)>(sql, new { c = _db.Campus });
        return rows.Select(r => new SectionOption(r.Id, r.Cls, r.Name)).ToList();
    }

    public sealed record SectionOption(Guid Id, string Class, string Name);

    public sealed record Sent(Guid BatchId, int Recipients, int Messages);

    /// <summary>
    /// Assigned in the constructor from the same session.
    /// </summary>
    private readonly Notifier _notifier;
}
