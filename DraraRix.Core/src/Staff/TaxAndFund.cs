/*
 * Keeps the salary-tax and provident-fund sides of payroll for the session's campus. TaxYearAsync
 * and CertificatesAsync read paid payroll runs and payslips for a July-to-June year. They match
 * each month's withheld tax against the live deposit rows that RecordDepositAsync writes and
 * VoidDepositAsync voids. FundAsync sums the provident_fund ledger, where withdrawals count
 * negative, into per-member balances and loan limits; GiveLoanAsync, CancelLoanAsync, PayOutAsync
 * and ReversePayoutAsync change that ledger and pf_loans. Each write checks a permission, then in
 * one transaction locks the row it depends on, posts or voids a voucher through Books, and records
 * an audit entry.
 */
using System.Data;
using System.Text.RegularExpressions;
using DraraRix.Core.Accounts;
using DraraRix.Core.Access;
using DraraRix.Core.Academics;
using DraraRix.Core.Data;

namespace DraraRix.Core.Staff;

/// <summary>
/// Income tax as the government holds it, and the provident fund.
///   • the withholding statement toward the FBR — monthly tax withheld this year, with the
///     CPR number recorded against the deposit (Section 149); and one IR-XXX certificate a
///     staff member asks for (Section 165);
///   • the fund: accumulated balances, payouts, and loans against them — every movement is
///     posted to the books as a voucher.
/// </summary>
public sealed class TaxAndFund(CampusSession db)
{
    /// <summary>
    /// The one session every query, the Authorizer and the Books instance share, so all reads and
    /// writes are scoped to its campus and run inside its transactions.
    /// </summary>
    private readonly CampusSession db = db;
    /// <summary>
    /// The column list for the three deposit queries; it names the same columns as DepositRow's
    /// properties, so adding a column means changing both.
    /// </summary>
    private const string DepositColumns =
        "id, voucher_id, month, cpr_no, deposited_on, amount, created_by, created_at, " +
        "voided_at, voided_by, void_reason";
    /// <summary>
    /// SQL factor that makes a withdrawal subtract and every other kind add, reversals included.
    /// For example, contributions of 10,000, a 3,000 withdrawal and that withdrawal's reversal sum
    /// to 10,000.
    /// </summary>
    private const string Sign = "CASE WHEN kind = 'withdrawal' THEN -1 ELSE 1 END";
    /// <summary>
    /// Built once per instance from the same session; every public method awaits a permission check
    /// here before reading or writing anything.
    /// </summary>
    private Authorizer Auth { get; } = new(db);
    private Books Books { get; } = new(db);

    /// <summary>
    /// One row of salary_tax_deposits; a row with voided_at set no longer counts toward any month.
    /// </summary>
    public sealed class DepositRow
    {
        public Guid id { get; set; }
            public Guid voucher_id { get; set; }
            public DateOnly month { get; set; }
            public string cpr_no { get; set; } = "";
            public DateOnly deposited_on { get; set; }
            public decimal amount { get; set; }
            public Guid created_by { get; set; }
            public DateTime created_at { get; set; }
            public DateTime? voided_at { get; set; }
            public Guid? voided_by { get; set; }
            public string? void_reason { get; set; }
    }

    /// <summary>
    /// July to June, the way the government keeps its accounts.
    /// </summary>
    public static IReadOnlyList<DateOnly> YearMonths(int year) =>
        Enumerable.Range(0, 12).Select(i => new DateOnly(year - 1, 7, 1).AddMonths(i)).ToList();

    /// <summary>
    /// One month of the tax year: staff counts payslips with positive tax, paid_payroll is true
    /// when a paid run exists for the month, and state is one of deposited, differs, due, upcoming
    /// or none.
    /// </summary>
    public sealed record TaxMonth(DateOnly month, decimal withheld, int staff, bool paid_payroll, DepositRow? deposit, string state);

    public sealed record TaxTotals(decimal withheld, decimal deposited);

    /// <summary>
    /// The voided list is shown beside the months but is never added into the totals.
    /// </summary>
    public sealed record TaxYearPage(int year, IReadOnlyList<TaxMonth> months, TaxTotals totals, IReadOnlyList<DepositRow> voided);

    /// <summary>The year's withholding against the year's deposits — what the HoD hands the FBR.</summary>
    public async Task<TaxYearPage> TaxYearAsync(int year)
    {
        // Reading the tax year needs only payroll.run; recording or voiding a deposit needs
        // payroll.approve.
        await Auth.RequireAsync("payroll.run");
        var months = YearMonths(year);
        // The range runs from the first of July of the year before to the first of June of the
        // year itself, so year 2025 covers July 2024 to June 2025.
        var range = new { c = db.Campus, f = months[0].P(), t = months[^1].P() };
        // Only runs with status paid count, so a draft or approved run adds no withheld tax. The
        // staff column counts just the payslips whose tax is above zero.
        var withheld = (await db.QueryAsync<(DateOnly month, decimal tax, long staff)>(
            "SELECT r.month, sum(p.income_tax) AS tax, count(*) FILTER (WHERE p.income_tax > 0) AS staff " +
            "FROM payslips p JOIN payroll_runs r ON r.id = p.run_id\n" +
            "WHERE r.campus_id = @c AND r.status = 'paid' AND r.month BETWEEN @f::date AND @t::date GROUP BY r.month", range))
            .ToDictionary(r => r.month.Ym());
        // Live deposits only. If a month somehow holds more than one, the last row returned is the
        // one kept.
        var deposits = (await db.QueryAsync<DepositRow>(
            $"SELECT {DepositColumns} FROM salary_tax_deposits WHERE campus_id = @c AND voided_at IS NULL AND month BETWEEN @f::date AND @t::date",
            range)).GroupBy(d => d.month.Ym()).ToDictionary(g => g.Key, g => g.Last());
        // The first day of the current month, used to tell months still to come from past months
        // with nothing withheld.
        var thisMonth = new DateOnly(Clock.Today().Year, Clock.Today().Month, 1);
        var rows = new List<TaxMonth>();
        decimal totW = 0, totD = 0;
        foreach (var month in months)
        {
            var y = month.Ym();
            // A month with no paid run reads as zero tax and zero staff.
            var paid = withheld.TryGetValue(y, out var r);
            var tax = paid ? Money.Of(r.tax) : 0;
            deposits.TryGetValue(y, out var deposit);
            // The state is chosen in order. With a deposit it is deposited when the amounts match
            // and differs otherwise, so tax 12,500 against a deposit of 12,000 shows differs.
            // Without one, positive tax is due, and zero tax is upcoming from the current month on
            // and none before it.
            var state = deposit != null ? Money.Of(deposit.amount) == tax ? "deposited" : "differs"
                : Money.IsPositive(tax) ? "due"
                : month >= thisMonth ? "upcoming" : "none";
            rows.Add(new(month, tax, paid ? (int)r.staff : 0, paid, deposit, state));
            // The totals add up every month's tax and every live deposit, whatever each month's
            // state.
            totW += tax; totD += deposit == null ? 0 : Money.Of(deposit.amount);
        }
        // Voided deposits in the same range, newest void first.
        var voided = (await db.QueryAsync<DepositRow>(
            $"SELECT {DepositColumns} FROM salary_tax_deposits WHERE campus_id = @c AND voided_at IS NOT NULL AND month BETWEEN @f::date AND @t::date ORDER BY voided_at DESC",
            range)).ToList();
        return new(year, rows, new(totW, totD), voided);
    }

    /// <summary>
    /// Every field arrives as raw text and is parsed and checked in RecordDepositAsync; Method
    /// falls back to bank when null.
    /// </summary>
    public sealed record DepositInput(string Month, string CprNo, string DepositedOn, string Amount, string? Method = null);

    /// <summary>
    /// The bank-tax account, debited when the FBR's payment goes through, with the CPR number
    /// kept against the month. One deposit per month: a mistake is voided and re-entered, so
    /// the FBR and the books cannot quarrel over a number changed later.
    /// </summary>
    public async Task<Guid> RecordDepositAsync(DepositInput input)
    {
        await Auth.RequireAsync("payroll.approve");
        // The first seven characters of Month are kept and -01 is added. Both 2025-03 and
        // 2025-03-15 become 2025-03-01, while shorter text is parsed as given with -01 appended.
        var m = input.Month ?? "";
        var month = SchoolDates.TryParse((m.Length >= 7 ? m[..7] : m) + "-01");
        var on = SchoolDates.TryParse(input.DepositedOn);
        if (month == null || on == null) throw new DomainError("invalid", "Enter a valid date.");
        // Whitespace is stripped and letters upper-cased before the pattern check, so " ab 12
        // 34-56 " becomes AB1234-56, nine characters, and passes.
        var cpr = Regex.Replace(input.CprNo ?? "", @"\s+", "").ToUpperInvariant();
        if (!Regex.IsMatch(cpr, @"^[A-Z0-9\-/]{6,40}$"))
            throw new DomainError("invalid", "Enter the CPR number from the FBR payment receipt (letters and digits, 6 to 40).");
        // The amount only has to be above zero. It need not equal the tax withheld; a mismatch
        // shows later as differs in TaxYearAsync.
        if (StaffText.Number(input.Amount) is not { } amount || !Money.IsPositive(Money.Of(amount)))
            throw new DomainError("invalid", "Enter an amount above zero.");
        // A deposit dated before the first of its month is refused, such as 28 February for March.
        if (on < month) throw new DomainError("invalid", "Tax for a month is deposited after the month starts.");
        // The month must have at least one paid payslip with tax above zero. This check runs
        // before the transaction and only reads.
        var owed = await db.ScalarAsync<long>(
            "SELECT count(*) FROM payslips p JOIN payroll_runs r ON r.id = p.run_id " +
            "WHERE r.campus_id = @c AND r.status = 'paid' AND r.month = @m::date AND p.income_tax > 0",
            new { c = db.Campus, m = month.Value.P() });
        if (owed == 0) throw DomainError.Of("nothing_withheld",
            "No tax was withheld on a paid payroll for :month.", ("month", month.Value.MonthYear()));
        return await db.InTransactionAsync(async () =>
        {
            // The duplicate check runs inside the transaction and locks any live row found. The
            // voucher and the deposit are written only after it passes. A lock on the campus and
            // month holds back a second entry for the same month until this one ends.
            await db.ExecuteAsync(
                "SELECT pg_advisory_xact_lock(hashtext('salary_tax_deposits:' || @c::text || ':' || @m::date::text))",
                new { c = db.Campus, m = month.Value.P() });
            // FOR UPDATE holds any live row found until commit. A month that already has a live
            // deposit must be voided through VoidDepositAsync before it can be entered again.
            if (await db.ScalarAsync<Guid?>(
                    "SELECT id FROM salary_tax_deposits WHERE campus_id = @c AND month = @m::date AND voided_at IS NULL LIMIT 1 FOR UPDATE",
                    new { c = db.Campus, m = month.Value.P() }) != null)
                throw DomainError.Of("duplicate",
                    "The deposit for :month is already entered. Void it first to enter it again.",
                    ("month", month.Value.MonthYear()));
            // The voucher is posted first so its id can be stored on the deposit row. It is dated
            // on the deposit date, paid to FBR, and carries the CPR number as its reference.
            var voucher = await Books.PostSystemAsync("salary_tax", input.Method ?? "bank", on.Value, amount,
                "FBR", "Income tax withheld from salaries · " + month.Value.MonthYear(), "CPR " + cpr);
            // Guid.CreateVersion7 gives a time-ordered id.
            var id = Guid.CreateVersion7();
            await db.ExecuteAsync(
                "INSERT INTO salary_tax_deposits (id, tenant_id, campus_id, voucher_id, month, cpr_no, deposited_on, amount, created_by, created_at)\n" +
                "VALUES (@id, @t, @c, @v, @m::date, @cpr, @on::date, @a, @u, now())",
                new
                {
                    id,
                    t = db.Tenant,
                    c = db.Campus,
                    v = voucher,
                    m = month.Value.P(),
                    cpr,
                    on = on.Value.P(),
                    a = Money.Of(amount),
                    u = db.UserId
                });
            // The audit entry has no reason text. It records the month, the CPR number and the
            // amount as text.
            await new Audit(db).RecordAsync("salary_tax.deposited", "salary_tax_deposit", id,
                null, new { month = month.Value.Ym(), cpr, amount = Money.Text(amount) });
            return id;
        }, IsolationLevel.ReadCommitted);
    }

    public async Task VoidDepositAsync(Guid id, string reason)
    {
        await Auth.RequireAsync("payroll.approve");
        // A null reason counts as empty. After trimming it needs at least four characters; the row
        // keeps at most 200 of them, while the voucher and the audit get the full text.
        var why = (reason ?? "").Trim();
        if (why.Length < 4) throw new DomainError("invalid", "Give the reason for voiding.");
        await db.InTransactionAsync(async () =>
        {
            // The lookup is limited to the session's campus, so an id from another campus reads as
            // not found. FOR UPDATE makes a second concurrent void wait and then see voided_at
            // set.
            var rows = await db.QueryAsync<DepositRow>($"SELECT {DepositColumns} FROM salary_tax_deposits WHERE campus_id = @c AND id = @id FOR UPDATE", new { c = db.Campus, id });
            var d = rows.FirstOrDefault() ?? throw new DomainError("not_found", "Deposit not found.", 404);
            if (d.voided_at != null) throw new DomainError("already_void", "This deposit is already void.");
            // The row is kept and marked void, never deleted, so TaxYearAsync can still list it
            // among the voided deposits.
            await db.ExecuteAsync("UPDATE salary_tax_deposits SET voided_at = now(), voided_by = @u, void_reason = @r WHERE id = @id",
                new { u = db.UserId, r = StaffText.Cut(why, 200), id });
            // The deposit's voucher is voided in the same transaction, so the books and the
            // deposit table change together or not at all.
            await Books.VoidSystemAsync(d.voucher_id, why);
            await new Audit(db).RecordAsync("salary_tax.voided", "salary_tax_deposit", id,
                why, new { cpr = d.cpr_no, amount = Money.Text(d.amount) });
        });
    }

    /// <summary>One staff member's year: every paid month's gross and tax, and the deposit that
    /// covers each month — which is what a certificate on the IR-XXX form has to show.</summary>
    public sealed class CertificateStaff
    {
        /// <summary>
        /// Filled from the staff table by column name; father_name, cnic, ntn and left_on may be
        /// null.
        /// </summary>
        public Guid id { get; set; }
            public string? father_name { get; set; }
            public string? cnic { get; set; }
            public string? ntn { get; set; }
            public DateOnly joined_on { get; set; }
            public DateOnly? left_on { get; set; }
            public string employee_no { get; set; } = "";
            public string full_name { get; set; } = "";
            public string designation { get; set; } = "";
            public string status { get; set; } = "";
    }

    /// <summary>
    /// deposited_on and cpr_no are null for a month with no tax, and for a month with tax but no
    /// live deposit.
    /// </summary>
    public sealed record CertificateMonth(DateOnly month, DateOnly? paid_on, decimal gross, decimal tax, DateOnly? deposited_on, string? cpr_no);

    /// <summary>
    /// gross and tax are the year's sums over the months, and undeposited counts months with tax
    /// but no CPR number.
    /// </summary>
    public sealed record Certificate(CertificateStaff staff, IReadOnlyList<CertificateMonth> months, decimal gross, decimal tax, int undeposited);

    public async Task<IReadOnlyList<Certificate>> CertificatesAsync(int year, Guid? staffId = null)
    {
        await Auth.RequireAsync("payroll.run");
        var months = YearMonths(year);
        // The staff filter is added to the SQL only when staffId is given. Without it, every staff
        // member with a paid payslip in the year is included, and rows come back in month order.
        var slips = (await db.QueryAsync<(Guid staff_id, DateOnly month, DateOnly? paid_on, decimal gross, decimal income_tax)>(
            "SELECT p.staff_id, r.month, r.paid_on, p.gross, p.income_tax FROM payslips p JOIN payroll_runs r ON r.id = p.run_id\n" +
            "WHERE r.campus_id = @c AND r.status = 'paid' AND r.month BETWEEN @f::date AND @t::date " + (staffId == null ? "" : "AND p.staff_id = @s") + " ORDER BY r.month",
            new { c = db.Campus, f = months[0].P(), t = months[^1].P(), s = staffId })).ToList();
        // All live deposits of the campus, not only this year's, keyed by month. Only months from
        // the slips above are ever looked up in it.
        var deposits = (await db.QueryAsync<DepositRow>(
            $"SELECT {DepositColumns} FROM salary_tax_deposits WHERE campus_id = @c AND voided_at IS NULL",
            new { c = db.Campus }))
            .GroupBy(d => d.month.Ym()).ToDictionary(g => g.Key, g => g.Last());
        var ids = slips.Select(s => s.staff_id).Distinct().ToArray();
        // Certificates follow this list, ordered by full name. Staff with no paid payslip in the
        // year get none, and an id not found in this campus is dropped.
        var people = (await db.QueryAsync<CertificateStaff>(
            "SELECT id, employee_no, full_name, father_name, cnic, ntn, designation, joined_on, left_on, status FROM staff WHERE campus_id = @c AND id = ANY(@ids) ORDER BY full_name",
            new { c = db.Campus, ids })).ToList();
        var result = new List<Certificate>();
        foreach (var staff in people)
        {
            var rows = new List<CertificateMonth>();
            foreach (var s in slips.Where(x => x.staff_id == staff.id))
            {
                // A deposit is attached only to months whose tax is above zero, so a zero-tax
                // month never shows a CPR number.
                DepositRow? d = Money.IsPositive(Money.Of(s.income_tax)) ? deposits.GetValueOrDefault(s.month.Ym()) : null;
                rows.Add(new(s.month, s.paid_on, Money.Of(s.gross), Money.Of(s.income_tax), d?.deposited_on, d?.cpr_no));
            }
            // For example, twelve taxed months with two lacking a live deposit give undeposited =
            // 2.
            result.Add(new(staff, rows, rows.Sum(r => r.gross), rows.Sum(r => r.tax), rows.Count(r => Money.IsPositive(r.tax) && r.cpr_no == null)));
        }
        return result;
    }

    /// <summary>
    /// pf_member is read so FundAsync can list members who have no ledger rows yet.
    /// </summary>
    public sealed class MemberStaff
    {
        public Guid id { get; set; }
            public string full_name { get; set; } = "";
            public string employee_no { get; set; } = "";
            public string designation { get; set; } = "";
            public string status { get; set; } = "";
            public DateOnly? left_on { get; set; }
            public bool pf_member { get; set; }
    }

    /// <summary>
    /// employee and employer are net shares after withdrawals and reversals. balance is their sum,
    /// loan_owed is what remains on an open loan, and can_borrow comes from LoanLimit.
    /// </summary>
    public sealed record Member(MemberStaff staff, decimal employee, decimal employer, decimal balance, decimal paid_out, decimal loan_owed, decimal can_borrow);

    /// <summary>
    /// reversed is true once a reversal row points back at this withdrawal, and the voucher fields
    /// are null when no voucher is linked.
    /// </summary>
    public sealed class PayoutRow
    {
        public Guid id { get; set; }
            public Guid staff_id { get; set; }
            public string full_name { get; set; } = "";
            public decimal employee { get; set; }
            public decimal employer { get; set; }
            public string? note { get; set; }
            public DateTime created_at { get; set; }
            public string? voucher_no { get; set; }
            public string? method { get; set; }
            public DateOnly? entry_date { get; set; }
            public bool reversed { get; set; }
    }

    /// <summary>
    /// The voucher_no, method and full_name columns are filled by FundAsync's join; CancelLoanAsync
    /// leaves them at their defaults.
    /// </summary>
    public sealed class LoanRow
    {
        public Guid id { get; set; }
            public Guid staff_id { get; set; }
            public Guid voucher_id { get; set; }
            public decimal amount { get; set; }
            public decimal monthly_recovery { get; set; }
            public decimal recovered { get; set; }
            public DateOnly given_on { get; set; }
            public string reason { get; set; } = "";
            public string status { get; set; } = "";
            public string? cancel_reason { get; set; }
            public DateTime? created_at { get; set; }
            public string full_name { get; set; } = "";
            public string? voucher_no { get; set; }
            public string? method { get; set; }
            /// <summary>
            /// What is still owed: a 30,000 loan with 10,000 recovered leaves 20,000.
            /// </summary>
            public decimal left => Money.Of(amount) - Money.Of(recovered);
        /// <summary>
        /// Recovered as a whole percentage, halves rounded away from zero: 10,000 of 30,000 gives
        /// 33. A zero amount gives 0 and so never divides by zero.
        /// </summary>
        public int percent_done => amount > 0 ? (int)Math.Round(recovered * 100 / amount, MidpointRounding.AwayFromZero) : 0;
    }

    public sealed record FundPage(IReadOnlyList<Member> members, IReadOnlyList<PayoutRow> payouts, IReadOnlyList<LoanRow> loans, decimal total);

    /// <summary>
    /// What the fund owes, per staff member: the balance to his or her credit, what has left
    /// it, and what they may still borrow against it — 80% of their OWN share.
    /// </summary>
    public async Task<FundPage> FundAsync()
    {
        await Auth.RequireAsync("payroll.run");
        // Per staff member, the signed employee and employer sums plus paid_out, which is
        // withdrawals less reversals. Withdrawals of 5,000 and 2,000 with the 2,000 reversed give
        // paid_out 5,000.
        var sums = (await db.QueryAsync<(Guid staff_id, decimal employee, decimal employer, decimal paid_out)>(
            "SELECT staff_id, sum((" + Sign + ") * employee) AS employee, sum((" + Sign + ") * employer) AS employer,\n" +
            "       sum(CASE WHEN kind = 'withdrawal' THEN employee + employer ELSE 0 END) - sum(CASE WHEN kind = 'reversal' THEN employee + employer ELSE 0 END) AS paid_out\n" +
            "FROM provident_fund WHERE campus_id = @c GROUP BY staff_id", new { c = db.Campus }))
            .ToDictionary(r => r.staff_id);
        // Fund members and anyone with ledger rows, even if no longer a member, sorted by status
        // and then name.
        var staff = (await db.QueryAsync<MemberStaff>(
            "SELECT id, full_name, employee_no, designation, status, left_on, pf_member FROM staff WHERE campus_id = @c AND (pf_member OR id = ANY(@ids)) ORDER BY status, full_name",
            new { c = db.Campus, ids = sums.Keys.ToArray() })).ToList();
        // Only the 30 most recent withdrawals are listed, newest first.
        var payouts = (await db.QueryAsync<PayoutRow>(
            "SELECT f.id, f.staff_id, s.full_name, f.employee, f.employer, f.note, f.created_at, v.voucher_no, v.method, v.entry_date,\n" +
            "       EXISTS (SELECT 1 FROM provident_fund r WHERE r.reverses_id = f.id AND r.kind = 'reversal') AS reversed\n" +
            "FROM provident_fund f JOIN staff s ON s.id = f.staff_id LEFT JOIN vouchers v ON v.id = f.voucher_id\n" +
            "WHERE f.campus_id = @c AND f.kind = 'withdrawal' ORDER BY f.created_at DESC LIMIT 30", new { c = db.Campus })).ToList();
        // Open loans come first, then the rest by date given, newest first, up to 40 rows.
        var loans = (await db.QueryAsync<LoanRow>(
            "SELECT l.id, l.staff_id, l.voucher_id, l.amount, l.monthly_recovery, l.recovered, l.given_on, l.reason, l.status, l.cancel_reason, l.created_at,\n" +
            "       s.full_name, v.voucher_no, v.method\nFROM pf_loans l JOIN staff s ON s.id = l.staff_id LEFT JOIN vouchers v ON v.id = l.voucher_id\n" +
            "WHERE l.campus_id = @c ORDER BY CASE l.status WHEN 'open' THEN 0 ELSE 1 END, l.given_on DESC LIMIT 40", new { c = db.Campus })).ToList();
        // The amount owed per staff member is taken from the open loans among the rows fetched
        // just above.
        var owed = loans.Where(l => l.status == "open").GroupBy(l => l.staff_id).ToDictionary(g => g.Key, g => g.Last().left);
        var members = staff.Select(s =>
        {
            // A member with no ledger rows gets the default tuple, so every share reads as zero.
            sums.TryGetValue(s.id, out var f);
            var ownShare = Money.Of(f.employee);
            var employer = Money.Of(f.employer);
            var owing = owed.GetValueOrDefault(s.id);
            return new Member(s, ownShare, employer, ownShare + employer, Money.Of(f.paid_out), owing, LoanLimit(ownShare, owing));
        }).ToList();
        return new(members, payouts, loans, members.Sum(m => m.balance));
    }

    /// <summary>
    /// 80% of the member's own provident-fund share. Nothing at all while a loan is outstanding:
    /// one loan at a time, repaid before the next is lent.
    /// </summary>
    public static decimal LoanLimit(decimal ownShare, decimal owed) =>
        Money.IsPositive(owed) ? 0 : Money.Of(Math.Floor(ownShare * 0.8m));

    /// <summary>
    /// Lending against the fund: the loan is posted to the books as a voucher and repaid in
    /// monthly instalments, within 36 months.
    /// </summary>
    public async Task<Guid> GiveLoanAsync(Guid staffId, string amount, string monthly, string method, string givenOn, string reason)
    {
        // Amount and instalment are parsed as text and must both be above zero; the instalment may
        // not exceed the loan.
        await Auth.RequireAsync("payroll.approve");
        if (StaffText.Number(amount) is not { } a || !Money.IsPositive(Money.Of(a)) ||
            StaffText.Number(monthly) is not { } m || !Money.IsPositive(Money.Of(m)))
            throw new DomainError("invalid", "Enter the loan and the monthly instalment, both above zero.");
        if (Money.Of(m) > Money.Of(a)) throw new DomainError("invalid", "The monthly instalment cannot be more than the loan.");
        // The 36-month test divides loan by instalment. 100,000 at 2,500 gives 40 and is refused,
        // 3,000 gives about 33.3 and passes, and exactly 36 passes.
        if (a / m > 36) throw new DomainError("invalid", "A fund loan is repaid within 36 months; raise the instalment.");
        var why = (reason ?? "").Trim();
        if (why.Length < 4) throw new DomainError("invalid", "Say what the loan is for.");
        // All checks that need no database run before the transaction opens.
        var on = SchoolDates.TryParse(givenOn) ?? throw new DomainError("invalid", "Enter a valid date.");
        return await db.InTransactionAsync(async () =>
        {
            // Locking the staff row first makes a second loan or payout for the same person wait,
            // so the open-loan check and the share read below cannot race another write.
            var (staffKey, name, status) = await LockStaffAsync(staffId);
            if (status != "active") throw new DomainError("invalid", "Loans are for staff still working here.");
            if (await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM pf_loans WHERE staff_id = @s AND status = 'open')",
                    new { s = staffKey }))
                throw DomainError.Of("loan_open", ":name already has a fund loan being repaid.", ("name", name));
            // The member's own share, net of withdrawals. The employer's share plays no part in
            // the limit.
            var ownShare = Money.Of(await db.ScalarAsync<decimal>(
                "SELECT coalesce(sum((" + Sign + ") * employee), 0) FROM provident_fund WHERE staff_id = @s",
                new { s = staffKey }));
            // Owed is passed as zero because the open-loan check above has already refused anyone
            // with a loan outstanding.
            var limit = LoanLimit(ownShare, 0);
            if (Money.Of(a) > limit) throw DomainError.Of("exceeds_limit",
                ":name can borrow up to :amount (80% of their own share).", ("name", name), ("amount", Money.Format(limit, true)));

            // The voucher carries the member's name as payee and the reason in its description,
            // with no reference; its id is stored on the loan row.
            var voucher = await Books.PostSystemAsync("pf_loan", method, on, Money.Of(a), name, "Provident fund loan · " + why, null);
            var id = Guid.CreateVersion7();
            await db.ExecuteAsync(
                "INSERT INTO pf_loans (id, tenant_id, campus_id, staff_id, voucher_id, amount, monthly_recovery, given_on, reason, created_by, created_at, updated_at)\n" +
                "VALUES (@id, @t, @c, @s, @v, @a, @m, @on::date, @r, @u, now(), now())",
                new
                {
                    id,
                    t = db.Tenant,
                    c = db.Campus,
                    s = staffKey,
                    v = voucher,
                    a = Money.Of(a),
                    m = Money.Of(m),
                    on = on.P(),
                    r = StaffText.Cut(why, 200),
                    u = db.UserId
                });
            // The audit is recorded against the staff member, not the loan id.
            await new Audit(db).RecordAsync("fund.loan_given", "staff", staffKey, why, new { amount = Money.Text(a), monthlyRecovery = Money.Text(m) });
            return id;
        }, IsolationLevel.ReadCommitted);
    }

    public async Task CancelLoanAsync(Guid id, string reason)
    {
        // Cancelling needs payroll.approve and a trimmed reason of at least four characters.
        await Auth.RequireAsync("payroll.approve");
        var why = (reason ?? "").Trim();
        if (why.Length < 4) throw new DomainError("invalid", "Give the reason for voiding.");
        await db.InTransactionAsync(async () =>
        {
            // Locking the loan row keeps a concurrent cancel from passing the checks below twice.
            var loan = await db.FirstOrDefaultAsync<LoanRow>(
                "SELECT id, staff_id, voucher_id, amount, monthly_recovery, recovered, given_on, reason, status, cancel_reason, created_at FROM pf_loans\n" +
                "WHERE campus_id = @c AND id = @id FOR UPDATE", new { c = db.Campus, id })
                ?? throw new DomainError("not_found", "Loan not found.", 404);
            // Only an open loan with nothing recovered can be cancelled; one already cancelled, or
            // repaid in part, is refused.
            if (loan.status != "open" || Money.IsPositive(Money.Of(loan.recovered)))
                throw new DomainError("in_repayment", "Only a loan nothing has been recovered on can be cancelled.");
            // Approved runs for this staff member whose deductions text mentions pf_loan block the
            // cancel. Draft runs do not; they are prepared again below.
            var inApproved = await db.ScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM payslips p JOIN payroll_runs r ON r.id = p.run_id WHERE p.staff_id = @s AND r.status = 'approved' AND p.deductions::text LIKE '%pf_loan%')",
                new { s = loan.staff_id });
            if (inApproved) throw new DomainError("in_repayment", "An approved payroll already recovers this loan; mark it paid first.");
            // The reason is cut to 200 characters on the loan row; the voucher void and the audit
            // get it whole.
            await db.ExecuteAsync("UPDATE pf_loans SET status = 'cancelled', cancel_reason = @r, updated_at = now() WHERE id = @id", new { r = StaffText.Cut(why, 200), id });
            await Books.VoidSystemAsync(loan.voucher_id, why);
            // Draft payrolls that recover this loan are prepared again, so the instalment drops out.
            foreach (var month in await db.QueryAsync<DateOnly>(
                         "SELECT r.month FROM payslips p JOIN payroll_runs r ON r.id = p.run_id WHERE p.staff_id = @s AND r.status = 'draft' AND p.deductions::text LIKE '%pf_loan%'",
                         new { s = loan.staff_id }))
                await new Payroll(db).PrepareAsync(month);
            // Audited against the staff member with the loan's full amount.
            await new Audit(db).RecordAsync("fund.loan_cancelled", "staff", loan.staff_id, why, new { amount = Money.Text(loan.amount) });
        });
    }

    /// <summary>
    /// Money the member takes out — leaving, or a withdrawal. Their own share first, then the
    /// employer's. Never more than the member holds in the fund after any loan still owed.
    /// </summary>
    public async Task<Guid> PayOutAsync(Guid staffId, string amount, string method, string paidOn, string reason)
    {
        // Payout needs payroll.approve. The amount, a reason of at least four characters and the
        // date are checked before the transaction.
        await Auth.RequireAsync("payroll.approve");
        if (StaffText.Number(amount) is not { } a || !Money.IsPositive(Money.Of(a)))
            throw new DomainError("invalid", "Enter an amount above zero.");
        var why = (reason ?? "").Trim();
        if (why.Length < 4) throw new DomainError("invalid", "Say why the money is paid out (leaving, withdrawal for…).");
        var on = SchoolDates.TryParse(paidOn) ?? throw new DomainError("invalid", "Enter a valid date.");
        return await db.InTransactionAsync(async () =>
        {
            // The staff row is locked as in GiveLoanAsync; status is not checked, so staff who
            // have left can still be paid out.
            var (staffKey, name, _) = await LockStaffAsync(staffId);
            // Signed sums over all of the member's ledger rows, so earlier payouts and their
            // reversals are already reflected.
            var held = await db.FirstOrDefaultAsync<(decimal employee, decimal employer)>(
                "SELECT coalesce(sum((" + Sign + ") * employee), 0) AS employee, coalesce(sum((" + Sign + ") * employer), 0) AS employer FROM provident_fund WHERE staff_id = @s",
                new { s = staffKey });
            var loan = await db.FirstOrDefaultAsync<(decimal amount, decimal recovered)?>(
                "SELECT amount, recovered FROM pf_loans WHERE staff_id = @s AND status = 'open' LIMIT 1",
                new { s = staffKey });
            // Whatever remains on an open loan is held back from what can be paid.
            var owed = loan is { } l ? Money.Of(l.amount) - Money.Of(l.recovered) : 0;
            var total = Money.Of(held.employee) + Money.Of(held.employer);
            // For example, employee 40,000 plus employer 40,000 with 10,000 owed leaves 70,000
            // available.
            var available = total - owed;
            if (Money.Of(a) > available) throw Money.IsPositive(owed)
                ? DomainError.Of("exceeds_balance", ":name has :amount in the fund after the loan still owed (:owed).", ("name", name), ("amount", Money.Format(available, true)), ("owed", Money.Format(owed, true)))
                : DomainError.Of("exceeds_balance", ":name has :amount in the fund.", ("name", name), ("amount", Money.Format(available, true)));

            // Their own share leaves first; the employer's share backs only what exceeds it.
            var want = Money.Of(a);
            // Continuing that example, paying 50,000 takes 40,000 from the member's share and
            // 10,000 from the employer's.
            var fromEmployee = Math.Min(want, Money.Of(held.employee));
            var fromSchool = want - fromEmployee;
            var voucher = await Books.PostSystemAsync("pf_payout", method, on, want, name, "Provident fund paid out · " + why, null);
            var id = Guid.CreateVersion7();
            // The withdrawal row is dated to the first of the payout month, so a payout on 18
            // March 2025 is stored under 1 March 2025.
            await db.ExecuteAsync(
                "INSERT INTO provident_fund (id, tenant_id, campus_id, staff_id, month, kind, employee, employer, note, voucher_id, created_by, created_at)\n" +
                "VALUES (@id, @t, @c, @s, @m::date, 'withdrawal', @e, @r, @n, @v, @u, now())",
                new
                {
                    id,
                    t = db.Tenant,
                    c = db.Campus,
                    s = staffKey,
                    m = new DateOnly(on.Year, on.Month, 1).P(),
                    e = fromEmployee,
                    r = fromSchool,
                    n = StaffText.Cut(why, 200),
                    v = voucher,
                    u = db.UserId
                });
            // Audited against the staff member with the total paid.
            await new Audit(db).RecordAsync("fund.paid_out", "staff", staffKey, why, new { amount = Money.Text(want) });
            return id;
        }, IsolationLevel.ReadCommitted);
    }

    /// <summary>Puts a payout back in the fund — never deleted.</summary>
    public async Task ReversePayoutAsync(Guid id, string reason)
    {
        // Reversal needs payroll.approve and a reason of at least four trimmed characters.
        await Auth.RequireAsync("payroll.approve");
        var why = (reason ?? "").Trim();
        if (why.Length < 4) throw new DomainError("invalid", "Give the reason for voiding.");
        await db.InTransactionAsync(async () =>
        {
            // Only a withdrawal row of this campus is found. Locking it makes a second concurrent
            // reversal wait, then fail the existence check below.
            var row = await db.FirstOrDefaultAsync<(Guid id, Guid tenant_id, Guid campus_id, Guid staff_id, DateOnly? month, decimal employee, decimal employer, Guid? voucher_id)?>(
                "SELECT id, tenant_id, campus_id, staff_id, month, employee, employer, voucher_id FROM provident_fund WHERE campus_id = @c AND id = @id AND kind = 'withdrawal' FOR UPDATE",
                new { c = db.Campus, id })
                ?? throw new DomainError("not_found", "Payout not found.", 404);
            if (await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM provident_fund WHERE reverses_id = @id AND kind = 'reversal')", new { id }))
                throw new DomainError("already_void", "This payout is already reversed.");
            // The reversal copies the withdrawal's amounts and month and points back through
            // reverses_id. Under the sign rule it counts positive, which restores the balance
            // without touching the original row.
            await db.ExecuteAsync(
                "INSERT INTO provident_fund (id, tenant_id, campus_id, staff_id, month, kind, employee, employer, reverses_id, note, created_by, created_at)\n" +
                "VALUES (@nid, @t, @c, @s, @m::date, 'reversal', @e, @r, @id, @n, @u, now())",
                new
                {
                    nid = Guid.CreateVersion7(),
                    t = row.tenant_id,
                    c = row.campus_id,
                    s = row.staff_id,
                    m = row.month is { } d ? (DateTime?)d.P() : null,
                    e = row.employee,
                    r = row.employer,
                    id,
                    n = StaffText.Cut(why, 200),
                    u = db.UserId
                });
            // Payouts without a voucher still get reversed; only an existing voucher is voided.
            if (row.voucher_id is { } v) await Books.VoidSystemAsync(v, why);
            await new Audit(db).RecordAsync("fund.payout_reversed", "staff", row.staff_id, why, new { amount = Money.Text(row.employee + row.employer) });
        });
    }

    private async Task<(Guid id, string name, string status)> LockStaffAsync(Guid staffId)
    {
        // Must run inside a transaction for the lock to last. It looks only within the session's
        // campus, and the row stays locked until commit or rollback.
        var s = await db.FirstOrDefaultAsync<(Guid id, string full_name, string status)?>(
            "SELECT id, full_name, status FROM staff WHERE campus_id = @c AND id = @id FOR UPDATE", new { c = db.Campus, id = staffId });
        return s ?? throw new DomainError("not_found", "Staff member not found.", 404);
    }
}
