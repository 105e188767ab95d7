using System.Globalization;
using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Fees;

/// <summary>
/// Late fines on fee charges.
///
/// A fully-paid charge owes nothing, so any unpaid balance on a charge whose
/// due date (plus the campus's grace days) has passed is in arrears: every
/// student and month in arrears draws a fine worth the campus's rule — a flat
/// amount, or so much per day the payment is overdue (to a campus cap). The
/// rule lives in `campuses`, the fine itself is an ordinary 'active' charge
/// under the LATE fee head, so it prints like any other line.
///
/// Idempotent by design: an existing fine is refreshed, never duplicated
/// (its source_key is the student + month it ranks against), and a fine that
/// is paid in part or already on an issued challan is never touched.
/// </summary>
public sealed class LateFees
{
    private readonly CampusSession db;
    public LateFees(CampusSession db) => this.db = db;

    /// <summary>The modes the rule can take — the Settings picker's contract.</summary>
    public static readonly IReadOnlyDictionary<string, string> Modes = new Dictionary<string, string>
    {
        ["none"] = "No late fine",
        ["flat"] = "A fixed fine per overdue month",
        ["per_day"] = "So much per day late, up to a limit",
    };

    /// <summary>The source key of a student's fine for one month.</summary>
    public static string Key(Guid studentId, DateOnly month) => $"late:{studentId}:{month:yyyy-MM}";

    /// <summary>The rule as the campus stores it.</summary>
    public sealed record Rule(string Mode, decimal Amount, decimal? Cap, int Grace);

    /// <param name="StudentId">The student who owes the arrear.</param>
    public sealed record Due(Guid StudentId, DateOnly Month, DateOnly DueOn, decimal Owed, decimal Fine,
        Existing? Existing);

    /// <summary>The campus's current rule.</summary>
    public async Task<Rule> RuleAsync()
    {
        var (mode, amount, cap, grace) = await db.FirstOrDefaultAsync<(string?, decimal, decimal?, int)>(
            "SELECT late_fee_mode, late_fee_amount, late_fee_cap, late_fee_grace_days::int FROM campuses WHERE id = @c",
            new { c = db.Campus });
        // A campus with no mode stored is treated as having no late fine.
        return new Rule(mode ?? "none", amount, cap, grace);
    }

    /// <summary>A default late fee for student-level challan generation.</summary>
    public async Task<decimal> ChallanLateFeeAsync()
    {
        var rule = await RuleAsync();
        return rule.Mode switch
        {
            "flat" => rule.Amount,
            "per_day" => rule.Cap ?? (rule.Amount * 30m),
            _ => 0m
        };
    }

    /// <summary>Saving the rule is a financial control — audited.</summary>
    public async Task SaveRuleAsync(string mode, decimal amount, decimal? cap, int grace)
    {
        await new Authorizer(db).RequireAsync("settings.manage");
        // Amount must be positive unless the mode is "none". Grace is 0 to 60 days, and a cap, if
        // given, is 0 to 1,000,000.
        if (!Modes.ContainsKey(mode) || amount < 0 || amount > 100_000m
            || grace is < 0 or > 60 || cap is < 0 or > 1_000_000m
            || (mode != "none" && amount <= 0))
            throw new DomainError("invalid",
                "Choose the rule and enter the fine (and the limit for a per-day fine) in rupees; grace up to 60 days.",
                422);
        if (mode == "per_day" && cap is null)
            throw new DomainError("invalid",
                "A per-day fine needs a limit, so it cannot grow without end.", 422);
        // The rule is read before and after the update, inside the same transaction, so the audit
        // records both.
        var before = await RuleAsync();
        await db.InTransactionAsync(async () =>
        {
            await db.ExecuteAsync(
                "UPDATE campuses SET late_fee_mode = @m, late_fee_amount = @a, late_fee_cap = @c, late_fee_grace_days = @g, updated_at = now() WHERE id = @id",
                new { m = mode, a = Money.Of(amount),
                      c = mode == "per_day" ? Money.Of(cap!.Value) : (decimal?)null,
                      g = grace, id = db.Campus });
            await new Audit(db).RecordAsync("fees.late_rule_saved", "campus", db.Campus,
                null, new { before, after = await RuleAsync() });
        });
    }

    /// <summary>
    /// Every unpaid month per student whose charges fell due before today
    /// less the grace days, priced against the rule: a flat fine, or the
    /// per-day amount times the days overdue, held at the cap.
    /// </summary>
    public async Task<List<Due>> DueAsync(DateOnly today)
    {
        var rule = await RuleAsync();
        // A zero amount also means no fines, whatever the mode says.
        if (rule.Mode == "none" || rule.Amount <= 0) return [];

        // Groups the unpaid balance per student and period month. LATE charges are excluded so
        // fines never draw fines. A month is skipped while one of its charges sits on an issued,
        // still-valid challan that already carries a late fee, so the same lateness is not charged
        // twice.
        var owing = (await db.QueryAsync<Owing>(
            """
            SELECT fc.student_id, fc.period_month, min(fc.due_on) AS due_on,
                   sum(fc.amount - fc.concession_amount - coalesce((SELECT sum(pa.amount) FROM payment_allocations pa WHERE pa.fee_charge_id = fc.id), 0)) AS owed
            FROM fee_charges fc JOIN fee_heads fh ON fh.id = fc.fee_head_id JOIN students s ON s.id = fc.student_id
            WHERE fc.campus_id = @c AND fc.status = 'active' AND s.status = 'active' AND fc.period_month IS NOT NULL AND fh.code <> 'LATE'
              AND fc.due_on < @cut AND fc.amount - fc.concession_amount - coalesce((SELECT sum(pa.amount) FROM payment_allocations pa WHERE pa.fee_charge_id = fc.id), 0) > 0
              AND NOT EXISTS (SELECT 1 FROM challan_lines cl JOIN challans ch ON ch.id = cl.challan_id JOIN fee_charges fc2 ON fc2.id = cl.fee_charge_id
                              WHERE fc2.student_id = fc.student_id AND fc2.period_month = fc.period_month AND fc2.campus_id = fc.campus_id
                                AND ch.status = 'issued' AND ch.late_fee > 0 AND ch.valid_until >= @today)
            GROUP BY fc.student_id, fc.period_month ORDER BY fc.period_month, fc.student_id
            """, new
            {
                c = db.Campus,
                cut = today.AddDays(-rule.Grace).ToDateTime(TimeOnly.MinValue),
                today = today.ToDateTime(TimeOnly.MinValue),
            })).ToList();
        if (owing.Count == 0) return [];

        // Existing fines are found by source key alone, not by campus. The key carries the student
        // id, so it only matches that student's fine for that month.
        var existing = (await db.QueryAsync<Existing>(
            """
            SELECT fc.id, fc.source_key, fc.amount, fc.status,
                   EXISTS (SELECT 1 FROM payment_allocations pa WHERE pa.fee_charge_id = fc.id) AS paid_any,
                   EXISTS (SELECT 1 FROM challan_lines cl JOIN challans ch ON ch.id = cl.challan_id WHERE cl.fee_charge_id = fc.id AND ch.status = 'issued') AS on_challan
            FROM fee_charges fc WHERE fc.source_key = ANY(@keys)
            """, new { keys = owing.Select(x => Key(x.student_id, x.period_month)).ToArray() }))
            .ToDictionary(e => e.source_key);

        return owing.Select(x =>
        {
            // Day count runs from the earliest due date in the group, less the grace days, and
            // never drops below 1. Example: due on the 10th, grace 5, today the 20th gives 5 days.
            var days = Math.Max(1, today.DayNumber - x.due_on.DayNumber - rule.Grace);
            // Any mode other than "flat" is priced per day here, since "none" was already turned
            // away above. With no cap the Min compares the product with itself, so an uncapped
            // per-day fine keeps growing.
            var fine = rule.Mode == "flat"
                ? rule.Amount
                : Math.Min(rule.Amount * days, rule.Cap ?? rule.Amount * days);
            return new Due(x.student_id, x.period_month, x.due_on, x.owed, Money.Of(fine),
                existing.GetValueOrDefault(Key(x.student_id, x.period_month)));
        }).ToList();
    }

    /// <summary>The totals a run would apply today, without applying them.</summary>
    public async Task<Plan> PreviewAsync(DateOnly today)
    {
        await new Authorizer(db).RequireAsync("fees.view");
        return Summarise(await DueAsync(today));
    }

    /// <summary>
    /// Refresh the fines. Each unpaid arrear that does not yet have a fine is
    /// fined; the student's active fines are redone as the ladder climbs, so
    /// they grow until the student pays or the rule holds at its cap.
    /// </summary>
    public async Task<Plan> ApplyAsync(DateOnly today)
    {
        await new Authorizer(db).RequireAsync("fees.assess");
        // The LATE head is looked up before any work, so a campus without it fails with no changes
        // made.
        var head = await db.ScalarAsync<Guid?>("SELECT id FROM fee_heads WHERE code = 'LATE'")
            ?? throw new DomainError("no_late_head", "Add a fee head with the code LATE (Settings → Fees) first.", 422);
        // May be null when the campus has no current session; the fine is then created without
        // one.
        var session = await db.ScalarAsync<Guid?>(
            "SELECT id FROM academic_sessions WHERE campus_id = @c AND is_current", new { c = db.Campus });
        // The arrears are read inside the transaction so the summary returned, the writes and the
        // audit all come from one snapshot of the data.
        return await db.InTransactionAsync(async () =>
        {
            var due = await DueAsync(today);
            var plan = Summarise(due);
            var charges = new FeeCharges(db);
            foreach (var x in due)
            {
                var label = $"Late fine — {x.Month.ToString("MMMM yyyy", CultureInfo.InvariantCulture)}";
                if (x.Existing is null)
                    await charges.CreateAsync(x.StudentId, head, today, x.Fine, "late_fee",
                        Key(x.StudentId, x.Month), label, null, session);
                else if (Grows(x.Existing, x.Fine))
                {
                    // has its fine (so it is 'active'); restate it as the ladder has climbed
                    await db.ExecuteAsync(
                        "UPDATE fee_charges SET amount = @a, updated_at = now() WHERE id = @id AND status = 'active'",
                        new { a = x.Fine, id = x.Existing.id });
                    // Queues the changed charge for sync; new charges go through
                    // FeeCharges.CreateAsync instead.
                    await new Outbox(db).UpsertAsync("fee_charges", x.Existing.id);
                }
            }
            // A run that changes nothing writes no audit entry.
            if (plan.New + plan.Grown > 0)
                await new Audit(db).RecordAsync("fees.late_fines_applied", "campus", db.Campus,
                    null, new
                    {
                        students = plan.Students, new_fines = plan.New, grown = plan.Grown,
                        amount = Money.Text(plan.Amount), as_of = today.ToString("yyyy-MM-dd"),
                    });
            return plan;
        }, System.Data.IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// A fine only ever rises. It is restated only while it is still active, has no payment
    /// allocated, and is on no issued challan, so a lower recomputed figure never shrinks it.
    /// </summary>
    private static bool Grows(Existing e, decimal fine) =>
        e is { status: "active", paid_any: false, on_challan: false } && fine > e.amount;

    private static Plan Summarise(List<Due> due)
    {
        int New = 0, grown = 0; decimal amount = 0m; var students = new HashSet<Guid>();
        foreach (var x in due)
        {
            // Amount counts the full fine for a new fine but only the increase for a grown one, so
            // it is the money this run adds.
            if (x.Existing is null) { New++; amount += x.Fine; students.Add(x.StudentId); }
            else if (Grows(x.Existing, x.Fine)) { grown++; amount += x.Fine - x.Existing.amount; students.Add(x.StudentId); }
        }
        return new Plan(students.Count, New, grown, amount);
    }

    private sealed record Owing(Guid student_id, DateOnly period_month, DateOnly due_on, decimal owed);

    public sealed class Existing
    {
        public Guid id { get; set; }
        public string source_key { get; set; } = "";
        public string status { get; set; } = "";
        public decimal amount { get; set; }
        public bool paid_any { get; set; }
        public bool on_challan { get; set; }
    }

    public sealed record Plan(int Students, int New, int Grown, decimal Amount);
}
