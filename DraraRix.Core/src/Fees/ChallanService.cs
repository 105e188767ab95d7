using System.Globalization;
using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Documents;
using DraraRix.Core.Licensing;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Fees;

/// <summary>
/// Bank challans: printable payment slips the family can pay at the bank. A challan
/// lists the outstanding charges it covers and the campus bank account to deposit into;
/// it is closed by cancelling it at the office or by confirming the deposit.
/// </summary>
public sealed class ChallanService
{
    private readonly CampusSession db;
    public ChallanService(CampusSession db) { this.db = db; }

    /// <summary>One challan covering the named charges (or, when none are named, every
    /// outstanding charge of the student — or of the whole family for <paramref name="forFamily"/>
    /// challans).</summary>
    public async Task<ChallanRow> IssueAsync(Guid studentId, DateOnly dueOn, DateOnly validUntil,
        IReadOnlyCollection<Guid>? chargeIds = null, Guid? bankAccountId = null, decimal lateFee = 0,
        bool forFamily = false)
    {
        await new Authorizer(db).RequireAsync("challans.issue");
        await LicenceGuard.RequireWritableAsync(db, "challan.issue");

        return await db.InTransactionAsync(async () =>
        {
            // WHO the challan is for. For a family challan the unit is the student's
            // family and every enrolled child's outstanding balance goes on ONE slip.
            Dictionary<Guid, Child> children;
            var students = new List<Guid> { studentId };
            Guid? familyId = null;

            if (forFamily)
            {
                familyId = await db.ScalarAsync<Guid?>(
                    "SELECT family_id FROM students WHERE id = @id AND campus_id = @c", new { id = studentId, c = db.Campus })
                    ?? throw new DomainError("no_family", "This student is not linked to a family, so a family challan is not possible.");

                // Enrolled children only.
                students = (await db.QueryAsync<Guid>(
                    "SELECT id FROM students WHERE family_id = @f AND campus_id = @c AND status = 'active' ORDER BY admission_no",
                    new { f = familyId, c = db.Campus })).ToList();
            }

            // Class is "class section" trimmed, and it is empty when there is no active
            // enrollment. This map feeds the line labels and the family children block.
            children = (await db.QueryAsync<Child>(
                @"SELECT s.id, s.full_name, s.admission_no, e.roll_no, trim(coalesce(c.name, '') || ' ' || coalesce(sec.name, '')) AS class
                  FROM students s LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active'
                  LEFT JOIN sections sec ON sec.id = e.section_id LEFT JOIN school_classes c ON c.id = sec.class_id
                  WHERE s.id = ANY(@ids) ORDER BY s.admission_no", new { ids = students.ToArray() })).ToDictionary(c => c.id);

            // Charges already on an older challan still count as due; the ledger never leaves them
            // out. Those older challans are superseded further down.
            var dues = await new Ledger(db).DuesAsync(students);
            // An explicit list narrows the dues. Ids that are not outstanding for these students
            // are dropped silently, and an empty list leads to nothing_due.
            if (chargeIds is not null)
                dues = dues.Where(d => chargeIds.Contains(d.id)).ToList();
            if (dues.Count == 0)
                throw new DomainError("nothing_due", "This student has nothing outstanding to put on a challan.");

            // With no account named, the campus default is used if one exists, otherwise any
            // campus account. A named account must belong to this campus.
            var bank = bankAccountId is null
                ? await db.FirstOrDefaultAsync<BankRow>("SELECT id, bank_name, branch_name, branch_code, account_title, account_no, iban FROM bank_accounts WHERE campus_id = @c ORDER BY is_default DESC LIMIT 1", new { c = db.Campus })
                : await db.FirstOrDefaultAsync<BankRow>("SELECT id, bank_name, branch_name, branch_code, account_title, account_no, iban FROM bank_accounts WHERE campus_id = @c AND id = @id", new { c = db.Campus, id = bankAccountId });
            if (bank is null)
                throw bankAccountId is null
                    ? new DomainError("no_bank_account", "Add the campus bank account (Settings → Banks) before issuing bank challans.")
                    : DomainError.NotFound("That bank account was not found.");

            // The challan total is the sum of outstanding balances at issue time. The late fee is
            // stored separately and is not part of amount_due.
            var amount   = dues.Sum(d => d.balance);
            var id       = Guid.CreateVersion7();
            var no       = await new NumberSeries(db).NextAsync("challan");
            var today    = Clock.Today();

            // Dates are passed as midnight DateTime values. The late fee is normalised through
            // Money.Of before storage.
            await db.ExecuteAsync(
                @"INSERT INTO challans (id, tenant_id, campus_id, student_id, family_id, bank_account_id, challan_no, issued_on, due_on, valid_until, amount_due, late_fee, created_by, created_at, updated_at)
                  VALUES (@id, @t, @c, @s, @f, @b, @no, @io, @due, @valid, @amt, @late, @u, now(), now())",
                new { id, t = db.Tenant, c = db.Campus, s = studentId, f = familyId, b = bank.id, no, io = today.ToDateTime(TimeOnly.MinValue),
                      due = dueOn.ToDateTime(TimeOnly.MinValue), valid = validUntil.ToDateTime(TimeOnly.MinValue), amt = amount, late = Money.Of(lateFee), u = db.UserId });

            foreach (var d in dues)
                await db.ExecuteAsync(
                    "INSERT INTO challan_lines (tenant_id, challan_id, fee_charge_id, label, amount) VALUES (@t, @c, @fc, @l, @a)",
                    new { t = db.Tenant, c = id, fc = d.id, l = label(d, familyId, children), a = d.balance });

            // The slip: who pays (one child, or every linked child for a family slip),
            // which bank account to deposit into, and the lines with the amount due.
            var student = await db.FirstOrDefaultAsync<(string full_name, string? full_name_ur, string? father_name, string admission_no, string? roll_no, string? class_name, string? section_name)>(
                @"SELECT s.full_name, s.full_name_ur, s.father_name, s.admission_no, e.roll_no, c.name AS class_name, sec.name AS section_name
                  FROM students s LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active'
                  LEFT JOIN sections sec ON sec.id = e.section_id LEFT JOIN school_classes c ON c.id = sec.class_id WHERE s.id = @id", new { id = studentId });
            // This is the frozen printable record. Later edits to the student, bank or charges do
            // not change a slip that has already been issued. "student" always describes the
            // holder passed in, even on a family slip.
            var snapshot = new Dictionary<string, object?>
            {
                ["challan_no"] = no,
                ["issued_on"] = issueDate(today), ["due_on"] = issueDate(dueOn), ["valid_until"] = issueDate(validUntil),
                ["student"] = new Dictionary<string, object?>
                {
                    ["name"] = student.full_name, ["name_ur"] = student.full_name_ur, ["father_name"] = student.father_name,
                    ["admission_no"] = student.admission_no, ["roll_no"] = student.roll_no,
                    ["class"] = $"{student.class_name} {student.section_name}".Trim(),
                },
                ["bank"] = new Dictionary<string, object?>
                {
                    ["name"] = bank.bank_name, ["branch"] = bank.branch_name, ["branch_code"] = bank.branch_code,
                    ["account_title"] = bank.account_title, ["account_no"] = bank.account_no, ["iban"] = bank.iban,
                },
                ["lines"] = dues.Select(d => new Dictionary<string, object?> { ["label"] = label(d, familyId, children), ["amount"] = Money.Text(d.balance) }).ToList(),
                ["total"] = Money.Text(amount), ["total_words"] = NumberWords.Rupees(amount),
                ["late_fee"] = Money.Text(lateFee), ["total_after_due"] = Money.Text(amount + Money.Of(lateFee)),
                ["family"] = familyId is null ? null : new Dictionary<string, object?>
                {
                    ["code"] = await db.ScalarAsync<string?>("SELECT family_code FROM families WHERE id = @id", new { id = familyId }),
                    ["children"] = children.Values.Where(c => dues.Any(d => d.student_id == c.id)).Select(c => new Dictionary<string, object?>
                    {
                        ["name"] = c.full_name, ["class"] = c.@class, ["admission_no"] = c.admission_no, ["roll_no"] = c.roll_no,
                    }).ToList(),
                },
            };
            var frozen = await new Snapshots(db).FreezeAsync(document: "bank_challan", type: "challan", recordId: id, values: snapshot);
            // The snapshot id is written back after freezing, because the snapshot is keyed by the
            // challan id and that row must exist first.
            await db.ExecuteAsync("UPDATE challans SET snapshot_id = @s WHERE id = @id", new { s = frozen.Id, id });

            // Supersede any older challan that covers the same charges.
            await new ChallanClosing(db).SupersedeCoveringAsync(
                dues.Select(d => d.id).ToList(),
                $"Replaced by challan {no}",
                exceptChallanId: id, replacedBy: id);

            var outbox = new Outbox(db);
            // The outbox payload is read back from the stored rows, so receivers see exactly what
            // was persisted.
            await outbox.RecordAsync("challan.issued", "challan", id, new
            {
                challan = await outbox.RowAsync("challans", id),
                lines = await outbox.RowsAsync("SELECT * FROM challan_lines WHERE challan_id = @c", new Npgsql.NpgsqlParameter("c", id)),
            });
            await new Audit(db).RecordAsync("challan.issued", "challan", id, null, new { challan_no = no, amount = Money.Text(amount) });
            // This re-reads inside the transaction so the caller gets the stored row, including
            // snapshot_id.
            return (await GetAsync(id))!;
        });
    }

    public Task<ChallanRow?> GetAsync(Guid id)
        => db.FirstOrDefaultAsync<ChallanRow>(
            "SELECT * FROM challans WHERE id = @id AND campus_id = @c", new { id, c = db.Campus });

    /// <summary>
    /// Every challan that reaches a student — the one who holds it, or one of
    /// their children reached through a family slip.
    /// </summary>
    public const string ForStudentSql =
        "(c.student_id = @student OR EXISTS (SELECT 1 FROM challan_lines cl JOIN fee_charges fc ON fc.id = cl.fee_charge_id WHERE cl.challan_id = c.id AND fc.student_id = @student))";

    /// <summary>
    /// Call the challan off at the office. Only an issued challan can be cancelled,
    /// and a reason is required.
    /// </summary>
    public async Task CancelAsync(Guid challanId, string? reason)
    {
        await new Authorizer(db).RequireAsync("challans.issue");
        // A null or whitespace reason, or one shorter than three characters after trimming, is
        // rejected before any lock is taken.
        if ((reason ?? "").Trim().Length < 3)
            throw new DomainError("reason_required", "Write why the challan is being cancelled.");

        await db.InTransactionAsync(async () =>
        {
            // FOR UPDATE holds the row, so a concurrent cancel or confirm cannot close the same
            // challan between this check and the close.
            var challan = await db.FirstOrDefaultAsync<ChallanRow>(
                "SELECT * FROM challans WHERE id = @id AND campus_id = @c FOR UPDATE", new { id = challanId, c = db.Campus })
                ?? throw DomainError.NotFound("That challan was not found.");
            if (challan.status != "issued")
                throw DomainError.Of("challan_not_open", "Challan :no is :status, so it cannot be cancelled.",
                    new (string, object)[] { ("no", challan.challan_no), ("status", challan.status) });
            await new ChallanClosing(db).CloseAsync(challan.id, "cancelled", reason!.Trim(), null);
        });
    }

    /// <summary>
    /// Confirms a bank deposit against this challan: any late fee is assessed and the
    /// deposited amount is collected as a bank transfer.
    /// </summary>
    public async Task<PostedPayment> ConfirmAsync(Guid challanId, decimal amount, DateOnly depositDate,
        string? bankReference, Guid idempotencyKey)
    {
        await new Authorizer(db).RequireAsync("challans.confirm");
        // This read is outside the transaction and takes no row lock. The status used by the
        // late-fee step is the one seen here.
        var challan = await GetAsync(challanId) ?? throw DomainError.NotFound("That challan was not found.");
        // Cancelled challans are rejected here, but other closed states still go through to
        // collection. In those states the late-fee step returns without charging.
        if (challan.status == "cancelled")
            throw new DomainError("challan_cancelled", "This challan was cancelled and cannot be confirmed. If the family deposited it anyway, record the deposit at the fee counter as a bank transfer.");

        return await db.InTransactionAsync(async () =>
        {
            // The late fee is assessed before the payment is collected. The idempotency lookup
            // inside it only sees earlier payments, and the new charge exists before the deposit
            // is applied.
            await LateFeeOnDepositAsync(challan, amount, depositDate, idempotencyKey);

            // A confirmed deposit is posted as a bank-challan payment against this challan; a
            // family challan pays the family's dues.
            var result = await new PaymentService(db).PostAsync(new PostPayment(
                idempotencyKey, challan.student_id, amount, "bank_challan", WholeFamily: challan.family_id is not null, ChallanId: challan.id,
                Reference: bankReference ?? $"Deposit slip {depositDate:yyyy-MM-dd} — challan {challan.challan_no}", PostingDate: depositDate));
            return result;
        });
    }

    /// <summary>
    /// Charges the challan's late fee when the deposit came after the due date and
    /// exceeds the amount due — capped at the challan's late fee. Nothing is charged for a
    /// replayed deposit, a challan that is no longer issued, or when a late fee is already
    /// on the books for this challan or for any of the months it covers.
    /// </summary>
    private async Task LateFeeOnDepositAsync(ChallanRow challan, decimal amount, DateOnly depositDate, Guid key)
    {
        // Four early exits. A payment with this idempotency key already exists (a replayed confirm
        // must not charge twice). The challan is no longer issued. The challan has no late fee.
        // The deposit fell on or before the due date, so a deposit on due_on itself is not late.
        if (await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM payments WHERE idempotency_key = @k)", new { k = key })
            || challan.status != "issued" || challan.late_fee <= decimal.Zero || depositDate <= challan.due_on)
            return;

        // The late fee is charged only out of the surplus over amount_due, and it is capped at the
        // challan's late fee. Example: amount_due 5,000 with late_fee 300. A deposit of 5,200
        // charges 200, and a deposit of 5,500 charges 300.
        var over = amount - challan.amount_due;
        if (over <= decimal.Zero)
            return;

        var lateHead = await db.ScalarAsync<Guid?>("SELECT id FROM fee_heads WHERE code = 'LATE'");
        var monthKeys = (await db.QueryAsync<DateOnly>(
                @"SELECT DISTINCT fc.period_month FROM challan_lines cl JOIN fee_charges fc ON fc.id = cl.fee_charge_id
                  WHERE cl.challan_id = @c AND fc.period_month IS NOT NULL", new { c = challan.id }))
            .Select(m => LateFees.Key(challan.student_id, m)).ToArray();

        var sourceKey = "late:challan:" + challan.id;
        // No LATE fee head means there is nothing to charge against, so this is treated like
        // "already charged". The sourceKey check stops a second late fee for the same challan. The
        // month-key check skips the charge when an active late fee from the monthly run already
        // covers any month on this challan. The month query is skipped when the challan carries no
        // monthly charges.
        var alreadyCharged = lateHead is null
            || await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM fee_charges WHERE source_key = @k)", new { k = sourceKey })
            || (monthKeys.Length != 0
                && await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM fee_charges WHERE source_key = ANY(@k) AND status = 'active')", new { k = monthKeys }));
        if (alreadyCharged)
            return;

        await new FeeCharges(db).CreateAsync(challan.student_id, lateHead!.Value, depositDate, Math.Min(over, challan.late_fee),
            "late_fee", sourceKey, "Late fee on challan " + challan.challan_no, null, null, decimal.Zero);
    }

    /// <summary>
    /// The invariant culture keeps the slashes fixed, whatever the server locale. For example, 5
    /// March 2025 becomes "05/03/2025".
    /// </summary>
    internal static string issueDate(DateOnly d) => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds one line label as "[first name — ]head[ (Mon yyyy)]", for example "Ali — Tuition (Mar
    /// 2025)" on a family slip. The indexer throws if a due's student is missing from children.
    /// That cannot happen here, because dues and children are both loaded from the same student
    /// list. The prefix is the first space-separated word of full_name.
    /// </summary>
    private static string label(Ledger.DueRow d, Guid? familyId, Dictionary<Guid, Child> children)
    {
        // On a family slip each line names the child's first name.
        var prefix = familyId.HasValue ? children[d.student_id].full_name.Split(' ')[0] + " — " : "";
        var head = d.head + (d.Period is { } m ? " (" + m.ToString("MMM yyyy", CultureInfo.InvariantCulture) + ")" : "");
        return prefix + head;
    }

    public sealed class ChallanRow
    {
        public Guid id { get; set; }
        public Guid campus_id { get; set; }
        public Guid student_id { get; set; }
        public Guid? family_id { get; set; }
        public Guid? bank_account_id { get; set; }
        public string challan_no { get; set; } = "";
        public DateOnly issued_on { get; set; }
        public DateOnly due_on { get; set; }
        public DateOnly valid_until { get; set; }
        public decimal amount_due { get; set; }
        public decimal late_fee { get; set; }
        public string status { get; set; } = "";
        public Guid? snapshot_id { get; set; }
        public string? closed_reason { get; set; }
        public Guid? replaced_by { get; set; }
    }

    private sealed record Child(Guid id, string full_name, string admission_no, string? roll_no, string? @class);
    private sealed record BankRow(Guid id, string bank_name, string branch_name, string branch_code, string account_title, string account_no, string iban);
}
