using System.Globalization;
using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Fees;

/// <summary>
/// Concessions — a scholarship, a staff-child reduction, a sibling reduction — one per student per income head.
/// A student carries at most one active concession for a given head; granting another ends the old one. The
/// percentage or fixed amount is applied to the student's <b>current-rate, unpaid, not-yet-challaned</b> charges
/// for that head — already-collected money is never reopened (you cannot ask a parent for money back).
/// A concession is granted only by someone with <c>fees.approve</c>, and the reason is compulsory. Deposits are
/// refundable liabilities, not income, and cannot carry a concession.
/// </summary>
public sealed class Concessions
{
    /// <summary>The kinds an operator can record, with the label printed beside the concession on a challan.</summary>
    public static readonly IReadOnlyDictionary<string, string> Kinds = new Dictionary<string, string>
    {
        ["sibling"] = "Sibling",
        ["staff_child"] = "Staff child",
        ["scholarship"] = "Scholarship / merit",
        ["other"] = "Other",
    };

    private readonly CampusSession db;
    public Concessions(CampusSession db) => this.db = db;

    public sealed class Row
    {
        public Guid id { get; set; }
        public Guid student_id { get; set; }
        public Guid fee_head_id { get; set; }
        public string kind { get; set; } = "";
        public decimal? percent { get; set; }
        public decimal? amount { get; set; }
        public string reason { get; set; } = "";
        public Guid? approved_by { get; set; }
        public DateOnly effective_from { get; set; }
        public DateOnly? effective_to { get; set; }
        public DateTime? created_at { get; set; }
        public string full_name { get; set; } = "";
        public string admission_no { get; set; } = "";
        public string head { get; set; } = "";
        public string @class { get; set; } = "";
        public string? approved_by_name { get; set; }
    }

    /// <summary>The live concessions on the campus; ended ones too, when asked. Bounded.</summary>
    public async Task<IReadOnlyList<Row>> ListAsync(bool endedToo = false) =>
        (await ListAsync(endedToo, null, PageRequest.All)).Items;

    /// <summary>A page of the concessions, searched on the student's name or number, the head or the reason.</summary>
    public async Task<Paged<Row>> ListAsync(bool endedToo, string? q, PageRequest request)
    {
        await new Authorizer(db).RequireAsync("fees.view");
        var args = new DynamicParameters(new
        {
            c = db.Campus,
            today = Clock.Today().ToDateTime(TimeOnly.MinValue),
        });
        // The admission number only matches exactly, while the other columns are searched as text.
        var search = ListSearch.Parse(q).Sql(args,
            text: new[] { "s.full_name", "s.full_name_ur", "h.name", "k.kind", "k.reason" },
            exact: ["s.admission_no"]);
        return await Paging.OffsetAsync<Row>(
            db,
            select:
                @"k.id, k.student_id, k.fee_head_id, k.kind, k.percent, k.amount, k.reason, k.approved_by, k.effective_from, k.effective_to, k.created_at,
s.full_name, s.admission_no, h.name AS head, trim(coalesce(c.name, '') || ' ' || coalesce(sec.name, '')) AS class, u.name AS approved_by_name",
            from:
                @"FROM concessions k JOIN students s ON s.id = k.student_id JOIN fee_heads h ON h.id = k.fee_head_id
LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active'
LEFT JOIN sections sec ON sec.id = e.section_id LEFT JOIN school_classes c ON c.id = sec.class_id
LEFT JOIN users u ON u.id = k.approved_by
WHERE s.campus_id = @c " + (endedToo ? "" : "AND (k.effective_to IS NULL OR k.effective_to >= @today::date)") + " AND " + search,
            order: "c.level_order, s.full_name, k.id",
            args: args,
            request: request);
    }

    /// <summary>The income heads a concession can apply to — not the refundable deposits.</summary>
    public async Task<IReadOnlyList<Head>> HeadsAsync() =>
        (await db.QueryAsync<Head>("SELECT id, name FROM fee_heads WHERE kind = 'income' AND is_active = true ORDER BY sort_order")).ToList();

    /// <summary>
    /// Siblings of an already-concessioned student who do not have one themselves — the nudge the concessions page
    /// shows for a family discount nobody has asked for. Only who the campus holds, ordered to read as a family.
    /// </summary>
    public async Task<IReadOnlyList<SiblingCandidate>> SiblingCandidatesAsync()
    {
        // Without approval rights an empty list comes back instead of an error, so the page can
        // still load and simply show no suggestions.
        if (!await new Authorizer(db).CanAsync("fees.approve"))
        {
            return Array.Empty<SiblingCandidate>();
        }
        var rows = await db.QueryAsync<SiblingCandidate>(
            @"SELECT s.id, s.full_name, s.family_id, f.name AS family, (c.name || ' ' || sec.name) AS class, c.level_order::int AS level_order
FROM students s JOIN families f ON f.id = s.family_id
JOIN enrollments e ON e.student_id = s.id AND e.status = 'active'
JOIN sections sec ON sec.id = e.section_id JOIN school_classes c ON c.id = sec.class_id
WHERE s.campus_id = @c
  AND (SELECT count(*) FROM students s2 JOIN enrollments e2 ON e2.student_id = s2.id AND e2.status = 'active' WHERE s2.family_id = s.family_id) > 1
  AND NOT EXISTS (SELECT 1 FROM concessions k WHERE k.student_id = s.id AND k.effective_to IS NULL)
ORDER BY f.id, c.level_order DESC, s.date_of_birth ASC NULLS LAST",
            new { c = db.Campus });
        // Rows arrive grouped by family, highest class first and then eldest; skipping the first
        // of each family keeps that child off the list and offers only the younger siblings. At
        // most eight are returned, counted across all families.
        return rows.GroupBy(r => r.family_id).SelectMany(g => g.Skip(1)).Take(8).ToList();
    }

    public sealed record Head(Guid id, string name);

    public sealed record SiblingCandidate(Guid id, string full_name, Guid family_id, string family, string @class, int level_order);

    public sealed record Granted(Guid Id, int Applied);

    /// <summary>
    /// Grants a concession to a student for one income head, ending any earlier one for it. When
    /// <paramref name="applyToRaised"/> is set, every open, unpaid, not-yet-challaned charge of that head from
    /// <paramref name="from"/> onwards is reduced on the spot; otherwise it lands on the next run. Givable only by
    /// a holder of <c>fees.approve</c>.
    /// </summary>
    public async Task<Granted> GrantAsync(Guid studentId, Guid headId, string kind, string? percent, string? amount, string? reason, DateOnly from, bool applyToRaised)
    {
        await new Authorizer(db).RequireAsync("fees.approve");
        percent = string.IsNullOrWhiteSpace(percent) ? null : percent.Trim();
        amount = string.IsNullOrWhiteSpace(amount) ? null : amount.Trim();

        // Exactly one of percentage and amount must be given; both or neither fails the
        // comparison. An unknown or null kind is rejected as well.
        if (!Kinds.ContainsKey(kind ?? "") || (percent is null) == (amount is null))
        {
            throw new DomainError("invalid", "Choose the kind of concession and give either a percentage or a fixed amount.");
        }
        decimal? pct = null, amt = null;
        if (percent is not null)
        {
            // The number is parsed with the invariant culture and only a sign and a decimal point
            // are allowed, so "12,5" or "1,000" is refused rather than misread.
            if (!IsNumber(percent, out var p) || p <= 0m || p > 100m)
            {
                throw new DomainError("invalid", "A percentage is more than 0 and at most 100.");
            }
            pct = Money.Of(p);
        }
        else
        {
            if (!IsNumber(amount!, out var a) || a <= 0m)
            {
                throw new DomainError("invalid", "A fixed concession must be more than zero.");
            }
            amt = Money.Of(a);
        }
        var why = (reason ?? "").Trim();
        // Whitespace is trimmed before the length check, so a reason must have at least four real
        // characters.
        if (why.Length < 4)
        {
            throw new DomainError("reason_required", "Write why the concession is given — it appears in the audit trail.");
        }
        // The student is checked against the current campus before anything is written, so an id
        // from another campus reports not found.
        if (!await db.ScalarAsync<bool>(
                @"SELECT EXISTS (SELECT 1 FROM students WHERE campus_id = @c AND id = @id)",
                new { c = db.Campus, id = studentId }))
        {
            throw DomainError.NotFound("That student was not found on this campus.");
        }
        // The head is checked by kind only. Heads that are not income, such as refundable
        // deposits, are refused here.
        if (!await db.ScalarAsync<bool>(
                @"SELECT EXISTS (SELECT 1 FROM fee_heads WHERE id = @id AND kind = 'income')",
                new { id = headId }))
        {
            throw new DomainError("invalid", "Concessions apply to income fee heads, not refundable deposits.");
        }

        // The writes, the charge updates and the audit entry share one transaction; if any step
        // fails, none of them remain.
        return await db.InTransactionAsync(async () =>
        {
            var fromDate = from.ToDateTime(TimeOnly.MinValue);

            // one active concession per student and head — end what the new one replaces, from its own date
            var earlier = await db.QueryAsync<(Guid id, DateOnly effectiveFrom)>(
                @"SELECT id, effective_from FROM concessions WHERE student_id = @s AND fee_head_id = @h AND (effective_to IS NULL OR effective_to >= @f::date) FOR UPDATE",
                new { s = studentId, h = headId, f = fromDate });
            foreach (var old in earlier)
            {
                // A concession that starts on or after the new date would be wholly replaced by
                // it, so it is deleted rather than given an end before its own start. One that
                // starts earlier is kept and ends the day before the new one begins, e.g. new from
                // 1 March ends the old one on 28 February.
                if (old.effectiveFrom >= from)
                {
                    await db.ExecuteAsync(@"DELETE FROM concessions WHERE id = @id", new { id = old.id });
                }
                else
                {
                    await db.ExecuteAsync(
                        @"UPDATE concessions SET effective_to = @to, updated_at = now() WHERE id = @id",
                        new { id = old.id, to = from.AddDays(-1).ToDateTime(TimeOnly.MinValue) });
                }
            }

            var id = Guid.CreateVersion7();
            await db.ExecuteAsync(
                @"INSERT INTO concessions (id, tenant_id, student_id, fee_head_id, kind, percent, amount, reason, approved_by, effective_from, created_at, updated_at)
VALUES (@id, @t, @s, @h, @k, @p, @a, @r, @u, @f::date, now(), now())",
                new { id, t = db.Tenant, s = studentId, h = headId, k = kind, p = pct, a = amt, r = why, u = db.UserId, f = fromDate });

            // When charges are not reduced now, the count recorded is 0.
            var applied = applyToRaised ? await ApplyToRaisedAsync(studentId, headId, from, pct, amt) : 0;

            await new Audit(db).RecordAsync(
                "concession.granted", "student", studentId, why,
                new { head = headId, percent, amount, from = from.ToString("yyyy-MM-dd"), applied });

            return new Granted(id, applied);
        });
    }

    /// <summary>Ends a concession on a date — from then on it no longer applies, also to charges already raised
    /// and still open. The past stands as it is.</summary>
    public async Task EndAsync(Guid id, DateOnly on)
    {
        await new Authorizer(db).RequireAsync("fees.approve");
        await db.InTransactionAsync(async () =>
        {
            // FOR UPDATE OF k locks only the concession row; the students join just confines the
            // lookup to this campus.
            var found = await db.FirstOrDefaultAsync<(Guid id, Guid student_id, DateOnly effective_from, Guid fee_head_id, DateOnly? effective_to)?>(
                @"SELECT k.id, k.student_id, k.effective_from, k.fee_head_id, k.effective_to FROM concessions k JOIN students s ON s.id = k.student_id
WHERE k.id = @id AND s.campus_id = @c FOR UPDATE OF k",
                new { id, c = db.Campus });
            if (found is not { } row)
            {
                throw DomainError.NotFound("That concession was not found.");
            }
            // An end date before the start would leave a row that never applied, so the row is
            // deleted instead; ending on the start day itself keeps a one-day concession.
            if (on < row.effective_from)
            {
                await db.ExecuteAsync(@"DELETE FROM concessions WHERE id = @id", new { id });
            }
            else
            {
                await db.ExecuteAsync(
                    @"UPDATE concessions SET effective_to = @on, updated_at = now() WHERE id = @id",
                    new { id, on = on.ToDateTime(TimeOnly.MinValue) });
            }
            // The open, unpaid, not-yet-challaned charges of the head that fall due after the end
            // and inside the concession's own span lose the reduction it gave them.
            var freed = await db.QueryAsync<Guid>(
                @"UPDATE fee_charges fc SET concession_amount = 0, updated_at = now()
WHERE fc.student_id = @s AND fc.fee_head_id = @h AND fc.status = 'active' AND fc.concession_amount > 0
  AND fc.due_on > @on::date AND fc.due_on >= @from::date AND (@to::date IS NULL OR fc.due_on <= @to::date)
  AND NOT EXISTS (SELECT 1 FROM payment_allocations pa WHERE pa.fee_charge_id = fc.id)
  AND NOT EXISTS (SELECT 1 FROM challan_lines cl JOIN challans ch ON ch.id = cl.challan_id WHERE cl.fee_charge_id = fc.id AND ch.status = 'issued')
RETURNING fc.id",
                new { s = row.student_id, h = row.fee_head_id, on = on.ToDateTime(TimeOnly.MinValue),
                      from = row.effective_from.ToDateTime(TimeOnly.MinValue), to = row.effective_to?.ToDateTime(TimeOnly.MinValue) });
            var outbox = new Outbox(db);
            foreach (var charge in freed)
            {
                await outbox.UpsertAsync("fee_charges", charge);
            }
            await new Audit(db).RecordAsync(
                "concession.ended", "student", row.student_id, null, new { id, on = on.ToString("yyyy-MM-dd") });
        });
    }

    /// <summary>
    /// Reduces every open, unpaid, not-yet-challaned charge of the head at or after the date. Returns the count.
    /// A charge already carrying a concession is overwritten with the new rate (the head has one at most), and is
    /// never reduced below nothing.
    /// </summary>
    private async Task<int> ApplyToRaisedAsync(Guid studentId, Guid headId, DateOnly from, decimal? percent, decimal? amount)
    {
        // Only charges with no payment allocated and no line on an issued challan are locked and
        // changed, so collected money and printed challans are never altered. FOR UPDATE OF fc
        // locks just the charge rows against concurrent changes until the transaction ends.
        var charges = (await db.QueryAsync<Charge>(
            @"SELECT fc.id, fc.amount FROM fee_charges fc
WHERE fc.student_id = @s AND fc.fee_head_id = @h AND fc.status = 'active' AND fc.due_on >= @f::date
  AND NOT EXISTS (SELECT 1 FROM payment_allocations pa WHERE pa.fee_charge_id = fc.id)
  AND NOT EXISTS (SELECT 1 FROM challan_lines cl JOIN challans ch ON ch.id = cl.challan_id WHERE cl.fee_charge_id = fc.id AND ch.status = 'issued')
FOR UPDATE OF fc",
            new { s = studentId, h = headId, f = from.ToDateTime(TimeOnly.MinValue) })).ToList();
        var outbox = new Outbox(db);
        foreach (var fc in charges)
        {
            // A percentage is taken of each charge's own amount, while a fixed amount is the same
            // for every charge. The Math.Min below caps it at the charge, so a fixed 1500 on a
            // 1200 charge gives a concession of 1200, never a negative balance.
            var reduction = percent is not null ? Money.PercentOf(fc.amount, percent.Value) : Money.Of(amount!.Value);
            await db.ExecuteAsync(
                @"UPDATE fee_charges SET concession_amount = @v, updated_at = now() WHERE id = @id",
                new { id = fc.id, v = Math.Min(reduction, Money.Of(fc.amount)) });
            // Each changed charge is queued in the outbox inside the same transaction, so the
            // record of the change commits or rolls back together with the update.
            await outbox.UpsertAsync("fee_charges", fc.id);
        }
        return charges.Count;
    }

    private sealed record Charge(Guid id, decimal amount);

    private static bool IsNumber(string v, out decimal value) =>
        decimal.TryParse(v, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
}
