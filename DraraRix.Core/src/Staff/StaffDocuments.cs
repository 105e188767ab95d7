/*
 * Builds the printable staff papers (payslips for a payroll run, annual salary tax certificates
 * and the monthly attendance register) and freezes each one through Documents.Snapshots. Each
 * method first reads its source page from Payroll, TaxAndFund or StaffAttendance. It then reshapes
 * that page into the records at the bottom of the class, with amounts and dates already turned
 * into display text, and calls FreezeAsync inside a ReadCommitted transaction. Payslips are the
 * only papers that reuse an earlier snapshot: a payslip that already carries a snapshot id skips
 * freezing. The certificate and register methods call FreezeAsync on every request, with no reuse
 * check here.
 */
using System.Globalization;

namespace DraraRix.Core.Staff;

/// <summary>
/// Printable staff papers, each frozen at print time — a payslip, an attendance register, or a
/// tax deduction certificate. A payslip printed while the run is a draft is marked as a draft.
/// </summary>
public sealed class StaffDocuments(Data.CampusSession db)
{
    /// <summary>
    /// Invariant culture keeps the "yyyy-MM-dd" date keys and the "ddd" weekday names (Mon, Tue, …)
    /// the same whatever culture the server runs under.
    /// </summary>
    static readonly CultureInfo En = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns the run together with one frozen document per payslip, in the order the run page
    /// lists the slips. Any mix of earlier snapshots and new ones can appear.
    /// </summary>
    public async Task<PayslipsPrinted> PayslipsAsync(Guid runId)
    {
        var page = await new Payroll(db).RunAsync(runId);
        var run  = page.run;
        // The run page is read before the transaction opens, so only the freezing and the
        // snapshot-id write-back share a transaction.
        var frozen = await db.InTransactionAsync(async () =>
        {
            var slips = new List<Documents.Snapshots.Frozen>();
            var snapshots = new Documents.Snapshots(db);
            foreach (var p in page.slips)
            {
                // The snapshot holds exactly what was printed — bank account, allowances, all of
                // it — so a payslip reprinted years later is the same document.
                if (p.snapshot_id is { } frozenId)
                {
                    // An already-recorded snapshot is returned as is, without rebuilding the data
                    // from the current payslip row.
                    slips.Add(new Documents.Snapshots.Frozen(frozenId, "payslip"));
                    continue;
                }

                // Earnings go in a fixed order: basic first, then allowances in their list order,
                // then the bonus. The bonus line appears only when it is positive, so a zero bonus
                // prints no line.
                var earnings = new List<DocLine> { new("Basic salary", Money.Text(p.basic)) };
                earnings.AddRange(p.allowance_list.Select(a => new DocLine(a.name, Money.Text(a.Amount))));
                if (Money.IsPositive(p.bonus))
                    earnings.Add(new DocLine("Bonus", Money.Text(p.bonus)));

                // Named deductions keep their own auto tag. The three adjustments below are added
                // only when positive, each tagged "unpaid", "advance" or "other". For example, a
                // positive unpaid deduction prints as "Unpaid leave (<days> d)", with the days
                // formatted by StaffText.Days.
                var deductions = p.deduction_list.Select(d => new DocLine(d.name, Money.Text(d.Amount), auto: d.auto)).ToList();
                if (Money.IsPositive(p.unpaid_deduction))
                    deductions.Add(new DocLine("Unpaid leave (" + StaffText.Days(p.unpaid_days) + " d)", Money.Text(p.unpaid_deduction), auto: "unpaid"));
                if (Money.IsPositive(p.advance_recovery))
                    deductions.Add(new DocLine("Advance recovery", Money.Text(p.advance_recovery), auto: "advance"));
                if (Money.IsPositive(p.other_deduction))
                    deductions.Add(new DocLine("Other", Money.Text(p.other_deduction), auto: "other"));

                // Gross, total deductions and net come straight from the payslip row and are not
                // summed from the lines built above. A null or empty account number makes
                // paid_into read "Cash"; otherwise it reads "bank · account".
                var data = new PayslipData(
                    run_id: run.id,
                    payslip_id: p.id,
                    staff_id: p.staff_id,
                    title: "Salary slip",
                    month: StaffText.Ym(run.month),
                    month_label: StaffText.MonthYear(run.month),
                    run_status: run.status,
                    draft: run.status == "draft",
                    full_name: p.full_name,
                    full_name_ur: p.full_name_ur,
                    employee_no: p.employee_no,
                    designation: p.designation,
                    cnic: p.cnic,
                    paid_into: string.IsNullOrEmpty(p.account_no) ? "Cash" : p.bank_name + " · " + p.account_no,
                    bank_name: p.bank_name,
                    account_no: p.account_no,
                    unpaid_days: StaffText.Days(p.unpaid_days),
                    joined_on: p.joined_on.ToString("yyyy-MM-dd", En),
                    joined: StaffText.Jmy(p.joined_on),
                    note: p.note,
                    earnings: earnings,
                    gross: Money.Text(p.gross),
                    deductions: deductions,
                    total_deductions: Money.Text(p.total_deductions),
                    net: Money.Text(p.net),
                    net_words: NumberWords.Rupees(p.net),
                    income_tax: Money.Text(p.income_tax),
                    pf_employee: Money.Text(p.pf_employee),
                    pf_employer: Money.Text(p.pf_employer),
                    signatures: ["Employee", "Accounts", "Principal / Owner"]);

                // A payslip from a draft run reaches this line on every print, so each draft print
                // freezes a fresh snapshot of the current figures.
                var frozen = await snapshots.FreezeAsync("payslip", "payslip", p.id, data, true);
                // Only a non-draft run records the snapshot id, which makes the first final print
                // the one every later reprint returns. The "snapshot_id IS NULL" guard leaves an
                // id that is already set untouched.
                if (run.status != "draft")
                    await db.ExecuteAsync("UPDATE payslips SET snapshot_id = @s WHERE id = @id AND snapshot_id IS NULL", new { s = frozen.Id, id = p.id });

                slips.Add(frozen);
            }
            return slips;
        }, System.Data.IsolationLevel.ReadCommitted);
        return new PayslipsPrinted(run, frozen);
    }

    /// <summary>The annual salary tax certificate, one per staff member paid in the tax year.</summary>
    public async Task<IReadOnlyList<Documents.Snapshots.Frozen>> TaxCertificatesAsync(int year, Guid? staffId = null)
    {
        // staffId narrows the result to one person. If nobody in scope was paid in the year,
        // including the named person, the method fails with a 404 "not_found" and nothing is
        // frozen.
        var certs = await new TaxAndFund(db).CertificatesAsync(year, staffId);
        if (certs.Count == 0) throw new DomainError("not_found", "No salary was paid in this tax year.", 404);

        // The campus NTN and city are read once and shared by every certificate in the batch.
        var campus = await db.FirstOrDefaultAsync<(string ntn, string city)>(
            "SELECT ntn, city FROM campuses WHERE id = @c", new { c = db.Campus });

        return await db.InTransactionAsync(async () =>
        {
            var frozen = new List<Documents.Snapshots.Frozen>();
            var snapshots = new Documents.Snapshots(db);
            // The date is taken once, so every certificate issued in one call carries the same
            // issue date.
            var today = Clock.Today();
            // Tax year Y runs from July of Y-1 to June of Y. For example, year 2024 gives "1 July
            // 2023 to 30 June 2024".
            var period = string.Concat("1 July ", year - 1, " to 30 June ", year);
            foreach (var c in certs)
            {
                var s = c.staff;
                // Keys are year-month strings. If two rows fall in the same month, Last() keeps
                // the later one in the order returned, so ToDictionary never sees a duplicate key.
                var byMonth = c.months.GroupBy(m => StaffText.Ym(m.month)).ToDictionary(g => g.Key, g => g.Last());
                // Every month of the tax year gets a line, paid or not. A month with no row has
                // paid false and null gross, tax, deposit date and CPR number.
                var months = TaxAndFund.YearMonths(year).Select(m =>
                {
                    byMonth.TryGetValue(StaffText.Ym(m), out var row);
                    return new CertificateMonthLine(
                        month: StaffText.Ym(m),
                        label: StaffText.MonthYear(m),
                        paid: row != null,
                        gross: row == null ? null : Money.Text(row.gross),
                        tax: row == null ? null : Money.Text(row.tax),
                        deposited_on: row?.deposited_on is { } d ? StaffText.Jmy(d) : null,
                        cpr_no: row?.cpr_no,
                        not_deposited: row != null && Money.IsPositive(row.tax) && row.cpr_no == null);
                }).ToList();

                // The CNIC clause is left out when the CNIC is null or empty. When c.undeposited
                // is above zero, the closing clause points the reader to the months marked "not
                // yet deposited".
                var statement = string.Concat("Certified that a sum of ", Money.Format(c.tax, true), " (", NumberWords.Rupees(c.tax),
                    ") on account of income tax has been deducted from the salary of ", s.full_name,
                    string.IsNullOrEmpty(s.cnic) ? "" : ", CNIC " + s.cnic,
                    ", on a total salary of ", Money.Format(c.gross, true), " paid during tax year ", year,
                    c.undeposited > 0
                        ? ", and deposited in the Government treasury as shown above, except for the month(s) marked “not yet deposited”."
                        : ", and deposited in the Government treasury as shown above.");

                var data = new SalaryTaxCertificateData(
                    year: year,
                    title: "Certificate of Deduction of Income Tax from Salary",
                    period: period,
                    subtitle: $"Under section 149 of the Income Tax Ordinance, 2001 · Tax year {year} ({period})",
                    employer_ntn: StaffText.NullIfBlank(campus.ntn),
                    city: StaffText.NullIfBlank(campus.city),
                    employee: new CertificateEmployee(s.id, s.full_name, s.father_name, s.cnic, s.ntn),
                    employment: new CertificateEmployment(s.employee_no, s.designation, StaffText.Jmy(s.joined_on), s.left_on is { } d ? StaffText.Jmy(d) : null),
                    months: months,
                    gross: Money.Text(c.gross),
                    tax: Money.Text(c.tax),
                    tax_words: NumberWords.Rupees(c.tax),
                    undeposited: c.undeposited,
                    statement: statement,
                    issued_on: StaffText.Jmy(today),
                    issued_line: "Issued " + StaffText.Jmy(today) + (string.IsNullOrWhiteSpace(campus.city) ? "" : " · " + campus.city.Trim()),
                    signatory: "Principal / authorised signatory");

                // Each certificate is frozen against the staff member's id, not against a payslip
                // or the campus.
                frozen.Add(await snapshots.FreezeAsync("salary_tax_certificate", "staff", s.id, data, true));
            }
            return frozen;
        }, System.Data.IsolationLevel.ReadCommitted);
    }

    /// <summary>The whole staff attendance register for one month, frozen as printed.</summary>
    public async Task<Documents.Snapshots.Frozen> AttendanceRegisterAsync(DateOnly month)
    {
        // The grid is built from page.month as returned by MonthAsync, not from the month
        // argument.
        var page = await new StaffAttendance(db).MonthAsync(month);

        // One entry per calendar day, so a leap-year February gives 29 entries. The off label is
        // looked up by the "yyyy-MM-dd" key; null means a working day.
        var days     = Enumerable.Range(1, DateTime.DaysInMonth(page.month.Year, page.month.Month)).Select(i =>
        {
            var d  = new DateOnly(page.month.Year, page.month.Month, i);
            var ds = d.ToString("yyyy-MM-dd", En);
            return new RegisterDay(day: i, date: ds, weekday: d.ToString("ddd", En), off: page.off.TryGetValue(ds, out var o) ? o : null);
        }).ToList();
        // This list fixes both the order of the count columns and which statuses are counted.
        var order    = new[] { "present", "late", "half_day", "absent", "leave", "unpaid_leave" };
        var rows     = page.staff.Select(s =>
        {
            page.grid.TryGetValue(s.id, out var grid);
            // A day shows no status when it is an off day (even if a mark exists), when the staff
            // member has no grid at all, or when nothing was marked that day.
            var statuses = days.Select(d => d.off != null || grid == null || !grid.TryGetValue(d.day, out var st)
                ? null : st).ToList();
            page.summary.TryGetValue(s.id, out var sm);
            // Counts are keyed by display code rather than status name. A staff member with no
            // summary, or a status missing from the summary, counts as 0.
            var counts = order.ToDictionary(k => StaffAttendance.Codes[k], k => sm?.counts.GetValueOrDefault(k) ?? 0);
            return new RegisterRow(
                staff_id: s.id,
                employee_no: s.employee_no,
                full_name: s.full_name,
                designation: s.designation,
                statuses: statuses,
                codes: statuses.Select(st => st == null ? "" : StaffAttendance.Codes[st]).ToList(),
                counts: counts,
                unpaid: sm?.unpaid ?? "");
        }).ToList();
        // The legend and footnote are fixed text, written out separately from
        // StaffAttendance.Codes.
        var legend = new List<LegendItem>
        {
            new("P", "present"), new("L", "late"), new("H", "half day"),
            new("A", "absent"), new("CL", "paid leave"), new("UL", "unpaid leave"),
        };
        // The lates clause appears only when lates_per_day is above zero. For example, 3 gives
        // "Every 3 lates = one unpaid day."
        var footnote = string.Concat("P present · L late · H half day · A absent · CL paid leave · UL unpaid leave · shaded: Sunday or holiday. ",
            page.policy.lates_per_day > 0 ? $"Every {page.policy.lates_per_day} lates = one unpaid day. " : "",
            $"Paid leave allowance {page.policy.paid_leave_days} days a year.");

        var data = new StaffAttendanceData(
            title: "Staff attendance register",
            month: StaffText.Ym(page.month),
            month_label: StaffText.MonthYear(page.month),
            days_in_month: days.Count,
            days: days,
            staff: rows,
            count_columns: order.Select(k => StaffAttendance.Codes[k]).ToList(),
            legend: legend,
            policy: page.policy,
            footnote: footnote,
            locked: page.locked,
            signatures: ["Prepared by", "", "Principal"]);

        // Only the freeze runs in the transaction. The register is stored against the campus,
        // since it covers all staff at once.
        return await db.InTransactionAsync(() => new Documents.Snapshots(db).FreezeAsync("staff_attendance", "campus", db.Campus, data, true), System.Data.IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// auto stays null for basic, allowance and bonus lines. Deduction lines carry the tag passed
    /// when they are built.
    /// </summary>
    public sealed record DocLine(string label, string amount, string? auto = null);

    /// <summary>What one printed payslip shows.</summary>
    public sealed record PayslipData(
        Guid run_id,
        Guid payslip_id,
        Guid staff_id,
        string title,
        string month,
        string month_label,
        string run_status,
        bool draft,
        string full_name,
        string full_name_ur,
        string employee_no,
        string designation,
        string cnic,
        string paid_into,
        string bank_name,
        string account_no,
        string unpaid_days,
        string joined_on,
        string joined,
        string? note,
        IReadOnlyList<DocLine> earnings,
        string gross,
        IReadOnlyList<DocLine> deductions,
        string total_deductions,
        string net,
        string net_words,
        string income_tax,
        string pf_employee,
        string pf_employer,
        IReadOnlyList<string> signatures);

    public sealed record PayslipsPrinted(Payroll.RunRow run, IReadOnlyList<Documents.Snapshots.Frozen> slips);

    public sealed record CertificateEmployee(Guid staff_id, string name, string? father_name, string? cnic, string? ntn);

    public sealed record CertificateEmployment(string? employee_no, string? designation, string joined, string? left);

    /// <summary>
    /// The nullable fields are null for a month in which nothing was paid.
    /// </summary>
    public sealed record CertificateMonthLine(string month, string label, bool paid, string? gross, string? tax, string? deposited_on, string? cpr_no, bool not_deposited);

    public sealed record SalaryTaxCertificateData(
        int year,
        string title,
        string period,
        string subtitle,
        string? employer_ntn,
        string? city,
        CertificateEmployee employee,
        CertificateEmployment employment,
        IReadOnlyList<CertificateMonthLine> months,
        string gross,
        string tax,
        string tax_words,
        int undeposited,
        string statement,
        string issued_on,
        string issued_line,
        string signatory);

    public sealed record RegisterDay(int day, string date, string weekday, string? off);

    /// <summary>
    /// statuses and codes line up index for index with the register's days. A code is an empty
    /// string wherever the status is null.
    /// </summary>
    public sealed record RegisterRow(
        Guid staff_id,
        string? employee_no,
        string full_name,
        string? designation,
        IReadOnlyList<string?> statuses,
        IReadOnlyList<string?> codes,
        IReadOnlyDictionary<string, int> counts,
        string unpaid);

    public sealed record LegendItem(string code, string label);

    public sealed record StaffAttendanceData(
        string title,
        string month,
        string month_label,
        int days_in_month,
        IReadOnlyList<RegisterDay> days,
        IReadOnlyList<RegisterRow> staff,
        IReadOnlyList<string> count_columns,
        IReadOnlyList<LegendItem> legend,
        StaffAttendance.Policy policy,
        string footnote,
        bool locked,
        IReadOnlyList<string> signatures);
}
