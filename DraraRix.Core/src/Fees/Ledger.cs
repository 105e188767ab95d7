using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DraraRix.Core.Data;

namespace DraraRix.Core.Fees;

/// <summary>What a student owes and has paid, derived — never stored.
/// The advance (money on account, not applied to any charge) is kept
/// separate and only reduces what is payable.</summary>
public sealed class Ledger(CampusSession db)
{
    public sealed record Summary(decimal Dues, decimal Concessions, decimal Paid,
        decimal Advance, decimal Outstanding, decimal Payable, decimal Overdue,
        IReadOnlyList<string> Months);

    public sealed class DueRow
    {
        public Guid id { get; set; }
        public Guid student_id { get; set; }
        public Guid fee_head_id { get; set; }
        public string head { get; set; } = "";
        public int head_sort { get; set; }
        public DateOnly? period_month { get; set; }
        public DateOnly due_on { get; set; }
        public decimal amount { get; set; }
        public decimal concession_amount { get; set; }
        public string? description { get; set; }
        public decimal paid { get; set; }
        public decimal balance { get; set; }

        public DateOnly DueOn => due_on;
        public DateOnly? Period => period_month;
    }

    /// <summary>Charges belonging to the given students with paid/balance figures.
    /// `balance` is charge-specific only: allocations made against the charge
    /// reduce it. `outstandingOnly` keeps balance > 0.</summary>
    public async Task<List<DueRow>> DuesAsync(IReadOnlyCollection<Guid> studentIds, bool outstandingOnly = true, bool forUpdate = false)
    {
        // An empty id list returns at once without a query.
        if (studentIds.Count == 0) return [];
        // forUpdate locks the charges first, in id order, so a concurrent payment waits instead of
        // allocating against the same balance.
        if (forUpdate)
            await db.QueryAsync<Guid>("SELECT id FROM fee_charges WHERE tenant_id = @t AND student_id = ANY(@ids) AND status = 'active' ORDER BY id FOR UPDATE",
                new { t = db.Tenant, ids = studentIds.ToArray() });
        var sql = """
            SELECT fc.id, fc.student_id, fc.fee_head_id, fh.name AS head, fh.sort_order AS head_sort, fc.period_month, fc.due_on,
                   fc.amount, fc.concession_amount, fc.description,
                   coalesce(sum(pa.amount), 0) AS paid, fc.amount - fc.concession_amount - coalesce(sum(pa.amount), 0) AS balance
            FROM fee_charges fc JOIN fee_heads fh ON fh.id = fc.fee_head_id
            LEFT JOIN payment_allocations pa ON pa.fee_charge_id = fc.id
            WHERE fc.tenant_id = @t AND fc.student_id = ANY(@ids) AND fc.status = 'active'
            GROUP BY fc.id, fh.name, fh.sort_order
            """ + (outstandingOnly ? " HAVING fc.amount - fc.concession_amount - coalesce(sum(pa.amount), 0) > 0" : "") + """

            ORDER BY fc.due_on, fh.sort_order, fc.id
            """;
        return (await db.QueryAsync<DueRow>(sql, new { t = db.Tenant, ids = studentIds.ToArray() })).ToList();
    }

    /// <summary>Money on account, unapplied: payment_allocations of the student
    /// with no charge.</summary>
    public Task<decimal> AdvanceAsync(Guid studentId) =>
        db.ScalarAsync<decimal>("SELECT coalesce(sum(amount), 0) FROM payment_allocations WHERE tenant_id = @t AND student_id = @s AND fee_charge_id IS NULL",
            new { t = db.Tenant, s = studentId });

    public async Task<Summary> SummaryAsync(Guid studentId, DateOnly? asOf = null)
    {
        var today = asOf ?? Clock.Today();
        // Loads every active charge, settled or not, so Dues, Concessions and Paid cover the full
        // history rather than only what is unpaid.
        var all = await DuesAsync([studentId], outstandingOnly: false);
        var outstanding = all.Where(d => d.balance > 0).ToList();
        var advance = await AdvanceAsync(studentId);
        // Outstanding sums only positive balances, so an overpaid charge (negative balance) does
        // not offset what is owed on other charges.
        var debted = outstanding.Sum(d => d.balance);
        return new Summary(
            Dues: all.Sum(d => d.amount),
            Concessions: all.Sum(d => d.concession_amount),
            Paid: all.Sum(d => d.paid),
            Advance: advance,
            Outstanding: debted,
            Payable: debted > advance ? debted - advance : 0,
            Overdue: outstanding.Where(d => d.DueOn < today).Sum(d => d.balance),
            Months: outstanding.Where(d => d.Period != null).Select(d => d.Period!.Value.ToString("yyyy-MM")).Distinct().ToList());
    }
}
