/*
 * Builds a printable fee statement for one or more students over a date range, using only posted
 * charges and payment allocations. BuildAsync checks the students against the campus, then loads
 * active charges and per-payment allocation totals up to the period end. Anything dated before the
 * start folds into the opening balance, and the rest becomes ledger entries sorted and run into a
 * running balance. FamilyOfAsync yields a student id list that can be passed to BuildAsync to
 * print a whole family.
 */
using System.Globalization;
using DraraRix.Core.Data;

namespace DraraRix.Core.Fees;

/// <summary>
/// The account statement a school prints for a family. It shows the opening balance, then each charge and each
/// receipt, reversal or refund in the period with a running balance. The posted journal (fee_charges and
/// payment_allocations) is the only source. Only active charges are counted. Payment rows enter with their own
/// posting dates.
/// </summary>
public sealed class FeeStatement(CampusSession db)
{
    public sealed record Student(
        Guid Id, string FullName, string AdmissionNo, string? FatherName,
        Guid? FamilyId, string Status, string? RollNo, string? Class);

    private sealed record StudentRow(
        Guid id, string full_name, string admission_no, string? father_name,
        Guid? family_id, string status, string? roll_no, string? @class);

    /// <summary>
    /// One ledger line. Charged is the amount due after concession, or money going back out through a reversal or
    /// refund. Paid is money received. The Note on a charge names the concession that was taken off it.
    /// </summary>
    public sealed record Line(DateOnly Date, int Order, string Text, string? Note, string? Ref,
        decimal? Charged, decimal? Paid, decimal Balance);

    private sealed record DueRow(Guid student_id, DateOnly due_on, decimal amount,
        decimal concession_amount, DateOnly? period_month, string? description, string head);

    private sealed record MoneyRow(Guid id, string receipt_no, string kind, string method,
        DateOnly posting_date, decimal amount, string? students);

    public sealed record Result(
        IReadOnlyList<Student> Students, (string Code, string Name)? Family,
        DateOnly From, DateOnly To,
        decimal Opening, IReadOnlyList<Line> Rows, decimal Charged, decimal Paid, decimal Closing, decimal Concessions,
        decimal Upcoming);

    public async Task<Result> BuildAsync(IReadOnlyCollection<Guid> studentIds, DateOnly from, DateOnly to, Guid campusId)
    {
        if (studentIds.Count == 0 || from > to)
        {
            throw new DomainError("invalid", "Choose the students and a period that ends after it starts.", 422);
        }

        List<StudentRow> students = (await db.QueryAsync<StudentRow>(
            """
            SELECT s.id, s.full_name, s.admission_no, s.father_name, s.family_id, s.status, e.roll_no,
                   trim(coalesce(c.name, '') || ' ' || coalesce(sec.name, '')) AS class
            FROM students s LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active' LEFT JOIN sections sec ON sec.id = e.section_id
            LEFT JOIN school_classes c ON c.id = sec.class_id WHERE s.campus_id = @c AND s.id = ANY(@ids) ORDER BY s.admission_no
            """, new { c = campusId, ids = studentIds.ToArray() })).ToList();
        // Each requested id must come back from the campus-filtered query, so an unknown or
        // off-campus id leaves fewer rows than distinct ids and fails. Duplicate ids in the input
        // are tolerated.
        if (students.Count != studentIds.Distinct().Count())
        {
            throw new DomainError("not_found", "That student is not on this campus.", 404);
        }

        Guid[] ids = students.Select(s => s.id).ToArray();
        // With several students, each line is prefixed with the student's first name so shared
        // statements stay readable.
        bool many = ids.Length > 1;
        // Takes the text before the first space, so a one-word name is used whole.
        Dictionary<Guid, string> first = students.ToDictionary(s => s.id, s => s.full_name.Split(' ')[0]);
        // The period end is passed as midnight of that date for the SQL comparisons on due_on and
        // posting_date.
        DateTime toDt = to.ToDateTime(TimeOnly.MinValue);

        List<DueRow> dues = (await db.QueryAsync<DueRow>(
            """
            SELECT fc.student_id, fc.due_on, fc.amount, fc.concession_amount, fc.period_month, fc.description, fh.name AS head
            FROM fee_charges fc JOIN fee_heads fh ON fh.id = fc.fee_head_id WHERE fc.student_id = ANY(@ids) AND fc.status = 'active' AND fc.due_on <= @to
            """, new { ids, to = toDt })).ToList();
        // One row per payment, summing only the allocations that fall to these students, so a
        // receipt split with a student outside the set counts just this set's share. students
        // lists the distinct student ids involved, comma-separated.
        IEnumerable<MoneyRow> money = await db.QueryAsync<MoneyRow>(
            """
            SELECT p.id, p.receipt_no, p.kind, p.method, p.posting_date, sum(pa.amount) AS amount, string_agg(DISTINCT pa.student_id::text, ',') AS students
            FROM payment_allocations pa JOIN payments p ON p.id = pa.payment_id WHERE pa.student_id = ANY(@ids) AND p.posting_date <= @to
            GROUP BY p.id, p.receipt_no, p.kind, p.method, p.posting_date
            """, new { ids, to = toDt });

        decimal opening = 0;
        List<(DateOnly Date, int Order, string Text, string? Note, string? Ref, decimal? Charged, decimal? Paid)> entries = [];
        foreach (DueRow d in dues)
        {
            // The amount owed is net of concession; for example, amount 5000 with concession 500
            // owes 4500, and the line notes the 500 concession.
            decimal owed = d.amount - d.concession_amount;
            if (d.due_on < from)
            {
                opening += owed;
            }
            else
            {
                // The label is the fee head followed by the billing month and year when
                // period_month is set, otherwise by the description, otherwise the head alone.
                string head = d.head + (d.period_month is { } p ? " · " + p.ToString("MMM yyyy", CultureInfo.InvariantCulture) : d.description != null ? " · " + d.description : "");
                entries.Add((d.due_on, 0, (many ? first[d.student_id] + " — " : "") + head,
                    d.concession_amount > 0 ? "concession " + Money.Format(d.concession_amount) : null, null, owed, null));
            }
        }
        foreach (MoneyRow m in money)
        {
            if (m.posting_date < from)
            {
                // Subtracting a signed amount means a negative reversal or refund posted before
                // the period raises the opening balance.
                opening -= m.amount;
            }
            else
            {
                // Ids missing from the first-name map become empty names rather than failing.
                string? who = many ? string.Join(", ", m.students!.Split(',').Select(id => first.GetValueOrDefault(Guid.Parse(id), ""))) : null;
                string label = m.kind switch { "payment" => "Received · " + CashierService.MethodLabel(m.method), "reversal" => "Receipt reversed", _ => "Refund" };
                // Negative amounts are money going back out and show as a positive Charged value,
                // while zero or positive amounts show as Paid. For example, a refund of -1200
                // appears as Charged 1200 and raises the balance by 1200.
                entries.Add((m.posting_date, 1, label + (who != null ? " (" + who + ")" : ""), null, m.receipt_no, m.amount < 0 ? -m.amount : null, m.amount >= 0 ? m.amount : null));
            }
        }
        // Order 0 for charges and 1 for money puts a day's charges ahead of that day's receipts,
        // and Text then breaks any remaining ties so the order is stable.
        entries.Sort((a, b) => (a.Date, a.Order, a.Text).CompareTo((b.Date, b.Order, b.Text)));

        decimal balance = opening, charged = 0, paid = 0;
        List<Line> lines = [];
        foreach (var e in entries)
        {
            // The running balance starts at the opening figure, and each line adds its Charged
            // amount and subtracts its Paid amount.
            balance += (e.Charged ?? 0) - (e.Paid ?? 0);
            charged += e.Charged ?? 0;
            paid += e.Paid ?? 0;
            lines.Add(new(e.Date, e.Order, e.Text, e.Note, e.Ref, e.Charged, e.Paid, balance));
        }

        // A family header is shown only when all students with a family share exactly one.
        // Students without a family are ignored for this check.
        List<Guid?> families = [.. students.Select(s => s.family_id).Where(f => f != null).Distinct()];
        (string, string)? family = null;
        if (families.Count == 1)
        {
            var f = await db.FirstOrDefaultAsync<(string, string)>("SELECT family_code, name FROM families WHERE id = @id", new { id = families[0] });
            family = (f.Item1, f.Item2);
        }

        // Upcoming sums the balance of the Ledger dues that fall due after the period end, so it
        // lies outside the statement lines.
        decimal upcoming = (await new Ledger(db).DuesAsync(ids)).Where(d => d.due_on > to).Sum(d => d.balance);
        return new(
            students.Select(s => new Student(s.id, s.full_name, s.admission_no, s.father_name, s.family_id, s.status, s.roll_no, s.@class)).ToList(),
            family, from, to, opening, lines, charged, paid, balance, dues.Where(d => d.due_on >= from).Sum(d => d.concession_amount), upcoming);
    }

    public async Task<List<Guid>> FamilyOfAsync(Guid studentId)
    {
        Guid? family = await db.ScalarAsync<Guid?>("SELECT family_id FROM students WHERE id = @id AND campus_id = @c", new { id = studentId, c = db.Campus });
        // When the lookup gives no family, the student alone is returned. Otherwise every campus
        // student in that family is returned, ordered by admission number to match the statement's
        // student order.
        return family is null
            ? [studentId]
            : [.. await db.QueryAsync<Guid>("SELECT id FROM students WHERE family_id = @f AND campus_id = @c ORDER BY admission_no", new { f = family, c = db.Campus })];
    }
}
