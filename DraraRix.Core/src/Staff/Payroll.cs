/*
 * Keeps a campus's staff records and works out their monthly pay. Each staff row holds a basic
 * salary and JSON lists of allowance and deduction lines. PrepareAsync turns every worker on the
 * books for a month into a payslip. It works out part-month shares, income tax, provident-fund
 * shares, loan and advance recoveries and unpaid days, and TotalsAsync then rolls the slips up
 * into the run row. A run moves from draft to approved to paid. AdjustAsync edits slips only while
 * the run is a draft, ApproveAsync freezes them, and MarkPaidAsync applies the recoveries, writes
 * fund contributions, posts to the Books and sends notifications. Every write method first checks
 * a permission through the Authorizer.
 */
using System.Text;
using System.Text.Json.Nodes;
using DraraRix.Core.Access;
using DraraRix.Core.Accounts;
using DraraRix.Core.Data;
using Dapper;
using DraraRix.Core.Academics;
using DraraRix.Core.Licensing;
using static DraraRix.Core.Academics.SchoolDates;

namespace DraraRix.Core.Staff;

/// <summary>
/// What workers are paid. Allowances and deductions ride on each worker as lines. Each
/// month is a <b>run</b>: prepared from the month's staff attendance, tax and provident
/// fund, adjusted by hand where needed, approved, and only then marked paid, which
/// recovers advances and loans, records the fund shares and carries the salaries to the
/// <see cref="Books"/>.
/// </summary>
public sealed class Payroll
{
    /// <summary>
    /// The session supplies the campus, tenant and user id used as query parameters throughout, and
    /// it runs the transactions.
    /// </summary>
    private readonly CampusSession db;
    /// <summary>
    /// The two JSON columns are cast to text so Dapper can map them into the string properties that
    /// allowance_list and deduction_list parse. StaffPageAsync splits this list on commas and
    /// prefixes each entry with "st.", so every entry must stay a single column expression.
    /// TrimEntries removes the line break before bank_name.
    /// </summary>
    internal const string StaffColumns = "id, campus_id, user_id, employee_no, full_name, full_name_ur, father_name, cnic, phone, designation, department, joined_on, left_on, status,\nbank_name, account_no, basic_salary, allowances::text AS allowances, deductions::text AS deductions, deduct_tax, pf_member, ntn, biometric_pin, created_at, updated_at";
    private const string RunColumns = "id, campus_id, month, status, gross, deductions, net, staff_count, created_by, approved_by, approved_at, paid_on, created_at, updated_at";
    /// <summary>
    /// Every column carries the alias p, so any query using this list must name payslips as p.
    /// </summary>
    private const string SlipColumns = "p.id, p.run_id, p.staff_id, p.basic, p.allowances::text AS allowances, p.deductions::text AS deductions, p.unpaid_days, p.unpaid_deduction, p.advance_recovery,\np.bonus, p.other_deduction, p.note, p.gross, p.total_deductions, p.net, p.snapshot_id, p.unpaid_manual, p.income_tax, p.pf_employee, p.pf_employer";

    /// <summary>
    /// The Authorizer is built on the same session, so permission checks see the same user and
    /// campus.
    /// </summary>
    public Payroll(CampusSession db) { this.db = db; Auth = new Authorizer(db); }

    private Authorizer Auth { get; }

    // ---------- provident fund ----------------------------

    /// <summary>How a fund's half-shares build — a fraction of basic pay each, 0–20%.</summary>
    public sealed record Rules(decimal pf_employee_pct, decimal pf_employer_pct);

    /// <summary>
    /// The campus's provident-fund rule — the employee's share and the school's share
    /// of a basic salary, as percentages. Stored as plain numbers: 5 means five per
    /// cent. Unlike tax, these are the school's own choice, not the government's.
    /// </summary>
    public async Task<Rules> RulesAsync()
    {
        // Conv turns a missing or unreadable value into 0, so an unset share means no fund
        // contribution at all.
        var g = await StaffText.CampusSettingAsync(db, "payroll");
        return new Rules(Conv(g["pf_employee_pct"]), Conv(g["pf_employer_pct"]));
    }

    /// <summary>
    /// Saving needs payroll.approve, not payroll.run. Blank input counts as 0. Both shares are
    /// rounded to two places before the range check, so "5.555" becomes 5.56 and "20.004" rounds to
    /// 20 and is accepted.
    /// </summary>
    public async Task SaveRulesAsync(string? employeePct, string? employerPct)
    {
        await Auth.RequireAsync("payroll.approve");
        var r = new Rules(
            Math.Round(StaffText.Number(employeePct) ?? 0m, 2, MidpointRounding.AwayFromZero),
            Math.Round(StaffText.Number(employerPct) ?? 0m, 2, MidpointRounding.AwayFromZero));
        if (r.pf_employee_pct is < 0 or > 20 || r.pf_employer_pct is < 0 or > 20)
            throw new DomainError("invalid", "Provident fund shares are 0–20% of basic pay.", 422);
        // The setting and its audit entry are written together, so one cannot exist without the
        // other.
        await db.InTransactionAsync(async () =>
        {
            await StaffText.SaveCampusSettingAsync(db, "payroll", r);
            await new Audit(db).RecordAsync("payroll.rules", "campus", db.Campus, null, r);
        });
    }

    /// <summary>
    /// Balance held for each person — what they and the school have paid in, less any
    /// withdrawals.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, decimal>> FundBalancesAsync()
    {
        // Withdrawals count against the balance and every other kind adds to it. For example,
        // contributions of 500+500 and 300+300 and a withdrawal of 400+0 give 1600 − 400 = 1200.
        // MarkPaidAsync writes its rows with kind 'contribution'.
        var rows = await db.QueryAsync<(Guid staff_id, decimal balance)>(
            "SELECT staff_id, sum(CASE WHEN kind = 'withdrawal' THEN -(employee + employer) ELSE employee + employer END) AS balance\nFROM provident_fund WHERE campus_id = @c GROUP BY staff_id", new { c = db.Campus });
        // Only people with at least one fund row appear in the dictionary.
        return rows.ToDictionary(r => r.staff_id, r => Money.Of(r.balance));
    }

    // ---------- who is on the list ------------------------

    /// <summary>
    /// The staff list (active people only unless those who left are asked for too), each
    /// with gross pay, advances still owed and provident-fund balance.
    /// </summary>
    public async Task<IReadOnlyList<StaffMember>> StaffAsync(bool leftToo = false)
    {
        // Reading the list needs staff.view. The people who left are filtered out in SQL unless
        // leftToo is set. Ordering by status puts each status in its own block.
        await Auth.RequireAsync("staff.view");
        var list = (await db.QueryAsync<StaffMember>($"SELECT {StaffColumns} FROM staff WHERE campus_id = @c {(leftToo ? "" : "AND status = 'active'")} ORDER BY status, designation, full_name",
            new { c = db.Campus })).ToList();
        // Only advances with something still to recover are summed. The sum is grouped by person
        // and matched to the list by id below.
        var advances = await db.QueryAsync<(Guid staff_id, decimal owed)>(
            "SELECT staff_id, sum(amount - recovered) AS owed FROM salary_advances WHERE recovered < amount GROUP BY staff_id");
        var owed = advances.ToDictionary(r => r.staff_id, r => r.owed);
        var fund = await FundBalancesAsync();
        foreach (var s in list)
        {
            // Gross here is basic plus allowance amounts, before any deduction, tax or fund share.
            s.gross = Money.Of(s.basic_salary) + s.allowance_list.Sum(a => a.Amount);
            s.advance_owed = Money.Of(owed.GetValueOrDefault(s.id));
            // A missing fund entry leaves the balance null rather than zero, so a person with no
            // fund history can be told apart from one whose balance is zero.
            s.fund_balance = fund.TryGetValue(s.id, out var f) ? f : null;
        }
        return list;
    }

    /// <summary>One page of staff and their rolls — pay and advances left to the database.</summary>
    public async Task<StaffPage> StaffPageAsync(string? q, bool leftToo, PageRequest request)
    {
        // ListSearch builds a WHERE fragment and adds its own parameters to parms. The three
        // column groups are passed as separate arrays, with employee numbers and phone/CNIC
        // numbers kept apart from the name-like text columns.
        await Auth.RequireAsync("staff.view");
        var search = ListSearch.Parse(q);
        var parms = new DynamicParameters(new { c = db.Campus });
        var where = search.Sql(parms, ["st.full_name", "st.full_name_ur", "st.father_name", "st.designation", "st.department"],
            ["st.employee_no"], ["st.phone", "st.cnic"]);
        string view = leftToo ? "" : "AND st.status = 'active'";
        // The paging order ends with st.id, so rows that tie on status, designation and name keep
        // a stable order across pages.
        var page = await Paging.OffsetAsync<StaffMember>(db,
            string.Join(", ", StaffColumns.Split(',', StringSplitOptions.TrimEntries).Select(c => "st." + c)),
            $"FROM staff st WHERE st.campus_id = @c {view} AND {where}",
            "st.status, st.designation, st.full_name, st.id", parms, request);
        var ids = page.Items.Select(s => s.id).ToArray();
        // Advances are fetched only for the ids on this page.
        var advances = await db.QueryAsync<(Guid staff_id, decimal owed)>(
            "SELECT staff_id, sum(amount - recovered) AS owed FROM salary_advances WHERE recovered < amount AND staff_id = ANY(@ids) GROUP BY staff_id", new { ids });
        var owed = advances.ToDictionary(r => r.staff_id, r => r.owed);
        // An empty page skips the fund query. Otherwise the whole campus's balances are fetched
        // and looked up by id.
        var fund = ids.Length == 0 ? new Dictionary<Guid, decimal>() : await FundBalancesAsync();
        foreach (var s in page.Items)
        {
            s.gross = Money.Of(s.basic_salary) + s.allowance_list.Sum(a => a.Amount);
            s.advance_owed = Money.Of(owed.GetValueOrDefault(s.id));
            s.fund_balance = fund.TryGetValue(s.id, out var f) ? f : null;
        }
        // The totals cover every staff row the status filter allows, ignoring both the search text
        // and the page. Payroll adds basic salary to the allowance amounts read straight from the
        // JSON. Owed sums unrecovered advances of campus staff, active staff only unless leftToo
        // is set. An aggregate with no GROUP BY always returns one row, so First() is safe here.
        var totals = (await db.QueryAsync<(decimal payroll, int active, decimal owed)>(
            "SELECT coalesce(sum(st.basic_salary + coalesce((SELECT sum((a->>'amount')::numeric) FROM jsonb_array_elements(st.allowances) a), 0)), 0) AS payroll,\n       count(*) FILTER (WHERE st.status = 'active')::int AS active,\n       coalesce((SELECT sum(sa.amount - sa.recovered) FROM salary_advances sa JOIN staff x ON x.id = sa.staff_id\n                 WHERE sa.recovered < sa.amount AND x.campus_id = @c " + (leftToo ? "" : "AND x.status = 'active'") + "), 0) AS owed\nFROM staff st WHERE st.campus_id = @c " + view, new { c = db.Campus })).First();
        return new StaffPage(page, Money.Of(totals.payroll), totals.active, Money.Of(totals.owed));
    }

    /// <summary>Staff accounts that can be picked to sign in.</summary>
    public async Task<IReadOnlyList<SignInChoice>> SignInsAsync() =>
        (await db.QueryAsync<SignInChoice>("SELECT u.id, u.name FROM memberships m JOIN users u ON u.id = m.user_id WHERE m.kind = 'staff' ORDER BY u.name")).ToList();

    /// <summary>
    /// A null id creates a new staff member and any other id updates that row. Both paths need
    /// staff.manage and a writable licence.
    /// </summary>
    public async Task<Guid> SaveStaffAsync(Guid? id, StaffInput input)
    {
        await Auth.RequireAsync("staff.manage");
        await LicenceGuard.RequireWritableAsync(db, "staff.save");
        var name = (input.FullName ?? "").Trim();
        var designation = (input.Designation ?? "").Trim();
        // The basic salary must parse and may not be negative, though zero is accepted.
        var basic = StaffText.Number(input.BasicSalary);
        if (name == "" || designation == "" || basic is null || basic < 0)
            throw new DomainError("invalid", "Give the name, designation and basic salary.", 422);
        // Non-digits are stripped first, so "12345-1234567-1" and "1234512345671" both give the
        // same thirteen digits. An empty result means no CNIC.
        var cnic = System.Text.RegularExpressions.Regex.Replace(input.Cnic ?? "", @"\D", "");
        if (cnic != "" && cnic.Length != 13) throw new DomainError("invalid", "A CNIC has 13 digits.", 422);
        // A blank date means today. Text that cannot be read as a date is refused rather than
        // defaulted.
        var joined = string.IsNullOrWhiteSpace(input.JoinedOn) ? Clock.Today() : SchoolDates.TryParse(input.JoinedOn) ?? throw new DomainError("invalid", "Enter a valid date.", 422);
        // The biometric number binds this person's prints to their attendance. Checked before the row is opened,
        // so a taken answer is a clean refusal and never a database error.
        string? pin = null; bool pinGiven = input.BiometricPin is not null;
        // A null BiometricPin leaves the pin column out of the UPDATE and so untouched. A supplied
        // value is written as NullIfBlank gives it, which lets the pin be cleared.
        if (pinGiven)
        {
            pin = StaffText.NullIfBlank(input.BiometricPin);
            // The pin must be 1 to 20 digits.
            if (pin is not null && !System.Text.RegularExpressions.Regex.IsMatch(pin, @"^\d{1,20}$"))
                throw new DomainError("invalid", "The machine ID is the number the person is enrolled with on the attendance machine.", 422);
            // When editing, the person's own row is left out, so keeping one's own pin is not
            // treated as a clash.
            var clash = pin is not null
                ? await db.ScalarAsync<string>("SELECT full_name FROM staff WHERE campus_id = @c AND biometric_pin = @p " +
                    (id is null ? "" : "AND id <> @id") + " LIMIT 1", new { c = db.Campus, p = pin, id }) : null;
            // The refusal names the person who already holds the pin.
            if (clash is not null) throw DomainError.Of("invalid", "Machine ID :pin is already :who’s.",
                ("pin", pin), ("who", clash));
        }
        // The same values feed both the UPDATE and the INSERT. The CNIC is grouped as five, seven
        // and one digits. Allowance and deduction lines pass through Conv, which drops blank names
        // and amounts of zero or less. Tax deduction defaults to on and fund membership to off.
        var args = new
        {
            c = db.Campus, t = db.Tenant, id,
            name, ur = StaffText.NullIfBlank(input.FullNameUr), father = StaffText.NullIfBlank(input.FatherName),
            // A CNIC is kept in its dashed form.
            cnic = cnic == "" ? null : cnic[..5] + "-" + cnic.Substring(5, 7) + "-" + cnic[12..],
            phone = StaffText.NullIfBlank(input.Phone), designation,
            department = StaffText.NullIfBlank(input.Department), joined = P(joined),
            bank = StaffText.NullIfBlank(input.BankName), account = StaffText.NullIfBlank(input.AccountNo),
            basic = Money.Of(basic!.Value),
            allow = StaffText.Json(Conv(input.Allowances)), ded = StaffText.Json(Conv(input.Deductions)),
            user = input.UserId, tax = input.DeductTax ?? true, pf = input.PfMember ?? false,
            ntn = StaffText.NullIfBlank(input.Ntn),
            pin,
        };
        // Both branches run inside one ReadCommitted transaction.
        return await db.InTransactionAsync(async () =>
        {
            if (id is Guid staffId)
            {
                // The pin assignment is appended only when a pin was supplied, matching the check
                // above.
                var changed = await db.ExecuteAsync(
                    "UPDATE staff SET full_name = @name, full_name_ur = @ur, father_name = @father, cnic = @cnic, phone = @phone, designation = @designation, department = @department,\njoined_on = @joined::date, bank_name = @bank, account_no = @account, basic_salary = @basic, allowances = @allow::jsonb, deductions = @ded::jsonb,\nuser_id = @user, deduct_tax = @tax, pf_member = @pf, ntn = @ntn, updated_at = now()" +
                    (pinGiven ? ", biometric_pin = @pin" : "") + " WHERE campus_id = @c AND id = @id", args);
                // No row updated means the id is unknown or belongs to another campus.
                if (changed == 0) throw new DomainError("not_found", "Staff member not found.", 404);
                await new Audit(db).RecordAsync("staff.updated", "staff", staffId);
                // The biometric link is refreshed only for a non-null pin, so clearing a pin does
                // not relink anything.
                if (pin is not null) await new Biometric(db).RelinkAsync(staffId, pin);
                return staffId;
            }
            // The next staff number: lock the campus, count, and step past any number already taken.
            await db.ExecuteAsync("SELECT id FROM campuses WHERE id = @c FOR UPDATE", new { c = db.Campus });
            // With 12 staff on the campus the first try is EMP-0013. If that number is taken, the
            // loop tries EMP-0014 and so on. The campus row lock taken just above makes concurrent
            // creators wait their turn, so two of them cannot pick the same free number. Past 9999
            // the numbers simply grow a fifth digit.
            long next = (long)await db.ScalarAsync<long>("SELECT count(*) FROM staff WHERE campus_id = @c", new { c = db.Campus }) + 1;
            string number;
            do number = "EMP-" + (next++).ToString("0000");
            while (await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM staff WHERE campus_id = @c AND employee_no = @no)",
                new { c = db.Campus, no = number }));
            // A version 7 Guid is ordered by creation time.
            var nid = Guid.CreateVersion7();
            await db.ExecuteAsync(
                "INSERT INTO staff (id, tenant_id, campus_id, employee_no, status, full_name, full_name_ur, father_name, cnic, phone, designation, department, joined_on,\n    bank_name, account_no, basic_salary, allowances, deductions, user_id, deduct_tax, pf_member, ntn, biometric_pin, created_at, updated_at)\nVALUES (@nid, @t, @c, @no, 'active', @name, @ur, @father, @cnic, @phone, @designation, @department, @joined::date,\n    @bank, @account, @basic, @allow::jsonb, @ded::jsonb, @user, @tax, @pf, @ntn, @pin, now(), now())",
                new { args.t, args.c, no = number, args.name, args.ur, args.father, args.cnic, args.phone, args.designation, args.department, args.joined,
                      args.bank, args.account, args.basic, args.allow, args.ded, args.user, args.tax, args.pf, args.ntn, args.pin, nid });
            await new Audit(db).RecordAsync("staff.created", "staff", nid, null, new { no = number });
            // The new row must exist before the biometric link can point at it.
            if (pin is not null) await new Biometric(db).RelinkAsync(nid, pin);
            return nid;
        }, System.Data.IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Marking someone as left keeps their row. PrepareAsync still includes them for any month
    /// starting on or before left_on, paying a part-month for the month in which they leave.
    /// </summary>
    public async Task StaffLeftAsync(Guid id, DateOnly on)
    {
        await Auth.RequireAsync("staff.manage");
        await db.InTransactionAsync(async () =>
        {
            await db.ExecuteAsync("UPDATE staff SET status = 'left', left_on = @on::date, updated_at = now() WHERE campus_id = @c AND id = @id",
                new { c = db.Campus, id, on = P(on) });
            await new Audit(db).RecordAsync("staff.left", "staff", id, null, new { left_on = Ymd(on) });
        });
    }

    // ---------- advances ----------------------------------

    public async Task GiveAdvanceAsync(Guid staffId, string? amount, string? monthly, string? note)
    {
        // Both the amount and the monthly recovery must be positive, and the recovery may not
        // exceed the amount. For example, 30000 recovered at 5000 a month takes six paid runs to
        // clear.
        await Auth.RequireAsync("payroll.run");
        var value = StaffText.Number(amount); var recover = StaffText.Number(monthly);
        if (value is null or <= 0 || recover is null or <= 0 || recover > value)
            throw new DomainError("invalid", "Give the advance amount and a monthly recovery no larger than it.", 422);
        // Only an active person on this campus can be given an advance.
        if (!await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM staff WHERE campus_id = @c AND id = @id AND status = 'active')", new { c = db.Campus, id = staffId }))
            throw new DomainError("not_found", "Staff member not found.", 404);
        await db.InTransactionAsync(async () =>
        {
            // The advance is dated today. Nothing is recovered until a run containing it is marked
            // paid.
            await db.ExecuteAsync(
                "INSERT INTO salary_advances (id, tenant_id, staff_id, amount, monthly_recovery, given_on, note, created_by, created_at, updated_at)\nVALUES (@id, @t, @s, @a, @m, @on::date, @n, @u, now(), now())",
                new { id = Guid.CreateVersion7(), t = db.Tenant, s = staffId, a = Money.Of(value!.Value), m = Money.Of(recover!.Value), on = P(Clock.Today()), n = StaffText.NullIfBlank(note), u = db.UserId });
            await new Audit(db).RecordAsync("staff.advance_given", "staff", staffId, StaffText.NullIfBlank(note), new { amount, monthly });
        });
    }

    // ---------- runs --------------------------------------

    public async Task<IReadOnlyList<RunRow>> RunsAsync()
    {
        await Auth.RequireAsync("payroll.run");
        // Only the 24 most recent months are listed, newest first.
        return (await db.QueryAsync<RunRow>("SELECT " + RunColumns + " FROM payroll_runs WHERE campus_id = @c ORDER BY month DESC LIMIT 24",
            new { c = db.Campus })).ToList();
    }

    /// <summary>
    /// Prepare (or refresh, while still a draft) one month's payroll: a row per worker on
    /// the books that month — joined by its end and not left before its start, earning
    /// part of it if they joined or left part-way — their allowances and standing
    /// deductions, tax and provident fund, unpaid days from staff attendance, and the
    /// advances to recover. A month already approved is never disturbed.
    /// </summary>
    public async Task<Guid> PrepareAsync(DateOnly month)
    {
        // Preparing needs payroll.run and a writable licence.
        await Auth.RequireAsync("payroll.run");
        await LicenceGuard.RequireWritableAsync(db, "payroll.prepare");
        // Any day is moved back to the first of its month, so one run exists per calendar month.
        month = new DateOnly(month.Year, month.Month, 1);
        var today = Clock.Today();
        // The current month may be prepared, but a later one may not.
        if (month > new DateOnly(today.Year, today.Month, 1))
            throw new DomainError("too_early", "Payroll can be prepared for this month or an earlier one.", 422);
        // The end is the month's last day, for example 29 February in a leap year.
        var end = month.AddMonths(1).AddDays(-1);
        return await db.InTransactionAsync(async () =>
        {
            // The run row is locked, so a concurrent prepare, adjust or approve of the same month
            // waits. A run that is approved or paid is refused.
            var run = await db.FirstOrDefaultAsync<RunRow>("SELECT " + RunColumns + " FROM payroll_runs WHERE campus_id = @c AND month = @m::date FOR UPDATE",
                new { c = db.Campus, m = P(month) });
            if (run is not null && run.status != "draft") throw new DomainError("locked", "That month’s payroll is already approved.", 422);
            var runId = run?.id ?? Guid.CreateVersion7();
            if (run is null)
                await db.ExecuteAsync(
                    "INSERT INTO payroll_runs (id, tenant_id, campus_id, month, status, created_by, created_at, updated_at)\nVALUES (@id, @t, @c, @m::date, 'draft', @u, now(), now())",
                    new { id = runId, t = db.Tenant, c = db.Campus, m = P(month), u = db.UserId });
            // Keep what was typed by hand; everything else is recalculated.
            var kept = (await db.QueryAsync<SlipRow>("SELECT " + SlipColumns + " FROM payslips p WHERE p.run_id = @r", new { r = runId })).ToDictionary(k => k.staff_id);
            // Every slip is deleted and written anew, so slip ids change on each prepare.
            await db.ExecuteAsync("DELETE FROM payslips WHERE run_id = @r", new { r = runId });

            int days = DateTime.DaysInMonth(month.Year, month.Month);
            var attendance = await new StaffAttendance(db).SummaryAsync(month);
            var rules = await RulesAsync();
            // A person is included if they joined by the month's end and had not left before its
            // start.
            var staff = (await db.QueryAsync<StaffRow>($"SELECT {StaffColumns} FROM staff WHERE campus_id = @c AND joined_on <= @e::date AND (left_on IS NULL OR left_on >= @m::date) ORDER BY employee_no",
                new { c = db.Campus, e = P(end), m = P(month) })).ToList();
            foreach (var s in staff)
            {
                // Part of the month, when the person joined or left during it.
                var from = s.joined_on > month ? s.joined_on : month;
                // For example, someone who joins on the 10th of a 30-day month gets from = 10th
                // and to = 30th. That makes worked = 21, so partial is true and Share(30000) is
                // 30000 × 21 / 30 = 21000.
                var to = s.left_on is { } lo && lo < end ? lo : end;
                int worked = to.DayNumber - from.DayNumber + 1;
                bool partial = worked < days;
                // Share returns the full amount for a whole month and the worked fraction
                // otherwise.
                decimal Share(decimal v) => partial ? Money.Round(IncomeTax.Bc(Money.Of(v) * worked / days)) : Money.Of(v);
                // Allowances are cut down for a part-month, but the standing deduction lines are
                // taken at full value.
                var allow = s.allowance_list.Select(a => new PayLine(a.name, Money.Text(Share(a.Amount)))).ToList();
                var ded = s.deduction_list;
                var basic = Money.Of(s.basic_salary) + s.allowance_list.Sum(a => a.Amount); // tax is charged on basic plus allowances
                // Tax is worked out on the full monthly amount and only then cut down for a
                // part-month, rounded to whole units away from zero.
                var tax = s.deduct_tax ? IncomeTax.Monthly(basic, month) : 0m;
                if (partial && Money.IsPositive(tax)) tax = Money.Of(Math.Round(IncomeTax.Bc(tax * worked / days), MidpointRounding.AwayFromZero));
                // Provident fund rides on basic pay — a part-month's basic is
                // already cut down above — and the school adds its own share.
                var pf = s.pf_member ? Money.Round(IncomeTax.Bc(Share(s.basic_salary) * rules.pf_employee_pct / 100)) : 0m;
                // The school's share uses the same part-month basic as the employee's share. For
                // example, a 40000 basic at 5% gives 2000.
                var pfSchool = s.pf_member ? Money.Round(IncomeTax.Bc(Share(s.basic_salary) * rules.pf_employer_pct / 100)) : 0m;
                // The tags "tax" and "pf" let WriteSlipAsync total these lines into income_tax and
                // pf_employee. The tag "pf_loan" is read again in MarkPaidAsync.
                if (Money.IsPositive(tax)) ded.Add(new PayLine("Income tax", Money.Text(tax), "tax"));
                if (Money.IsPositive(pf)) ded.Add(new PayLine("Provident fund", Money.Text(pf), "pf"));
                // Only one open fund loan is taken. Its instalment is the smaller of the monthly
                // recovery and what remains, so a loan of 10000 with 9000 repaid and 2000 a month
                // gives 1000.
                var loan = await db.FirstOrDefaultAsync<(decimal amount, decimal recovered, decimal monthly_recovery)?>(
                    "SELECT amount, recovered, monthly_recovery FROM pf_loans WHERE staff_id = @s AND status = 'open' LIMIT 1", new { s = s.id });
                if (loan is { } l) { var take = Math.Min(Money.Of(l.monthly_recovery), Money.Of(l.amount) - Money.Of(l.recovered)); if (Money.IsPositive(take)) ded.Add(new PayLine("Provident fund loan", Money.Text(take), "pf_loan")); }
                // Each outstanding advance contributes up to its monthly recovery, capped at what
                // it still owes, and the amounts are added together. Nothing is marked recovered
                // here; that happens only in MarkPaidAsync.
                var recover = (await db.QueryAsync<(decimal amount, decimal recovered, decimal monthly_recovery)>(
                    "SELECT amount, recovered, monthly_recovery FROM salary_advances WHERE staff_id = @s AND recovered < amount", new { s = s.id }))
                    .Sum(a => Math.Min(Money.Of(a.monthly_recovery), Money.Of(a.amount) - Money.Of(a.recovered)));
                // previous stays null for someone who had no slip before this prepare.
                kept.TryGetValue(s.id, out var previous);
                attendance.TryGetValue(s.id, out var ledger);
                // Attendance counts only as logged when at least one day is recorded in the
                // ledger.
                bool logged = ledger is not null && ledger.counts.Values.Sum() > 0;
                decimal unpaid; string? unpaidNote; bool manual;
                // A previous slip whose unpaid days were set by hand keeps both its number and its
                // note across a re-prepare.
                if (previous is { unpaid_manual: true })
                {
                    // A number someone chose stays, with whatever they wrote about it.
                    manual = true; unpaidNote = previous.note; unpaid = previous.unpaid_days;
                }
                else
                {
                    // The note gathers the part-month fraction, the ledger's reasons and any
                    // unmarked days. Null entries are filtered out below, so a note can read "21
                    // of 30 days · 2 day(s) not marked".
                    var why = new List<string> { partial ? $"{worked} of {days} days" : null };
                    if (logged) why.AddRange(ledger!.why);
                    why.Add(ledger is not null && ledger.unmarked > 0 ? $"{ledger.unmarked} day(s) not marked" : null);
                    var words = why.Where(w => !string.IsNullOrEmpty(w)).ToList();
                    // With attendance logged, the ledger's figure is parsed in the invariant
                    // culture. Otherwise the previous slip's days are kept, or 0 for a new slip.
                    unpaid = logged ? decimal.Parse(ledger!.unpaid, System.Globalization.CultureInfo.InvariantCulture) : previous?.unpaid_days ?? 0m;
                    unpaidNote = words.Count > 0 ? string.Join(" · ", words) : null;
                    manual = false;
                }
                // Bonus and other deduction are carried over from the previous slip. A null id
                // makes WriteSlipAsync insert a new row.
                await WriteSlipAsync(runId, s.id, Share(s.basic_salary), allow, ded, unpaid,
                    Money.Of(recover), Money.Of(previous?.bonus ?? 0), Money.Of(previous?.other_deduction ?? 0), unpaidNote, days, null, manual, pfSchool);
            }
            // The run totals are rebuilt only once every slip has been written.
            await TotalsAsync(runId);
            await new Audit(db).RecordAsync("payroll.prepared", "payroll_run", runId, null, new { month = StaffText.Ym(month), staff = staff.Count });
            return runId;
        }, System.Data.IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Computes one slip's money and either inserts it (id null, from PrepareAsync) or updates it
    /// in place (from AdjustAsync).
    /// </summary>
    private async Task WriteSlipAsync(Guid runId, Guid staffId, decimal basic, List<PayLine> allow, List<PayLine> ded,
        decimal unpaidDays, decimal recovery, decimal bonus, decimal other, string? note, int days, Guid? id, bool manual, decimal pfEmployer)
    {
        // The unpaid deduction is the slip's basic × unpaid days / days in month, so 30000 with 2
        // days in a 30-day month gives 2000. For a part-month the basic passed in is already cut
        // down.
        var unpaid = Money.Round(IncomeTax.Bc(IncomeTax.Bc(basic * unpaidDays) / days));
        // Gross adds basic, bonus and allowances. Tax, fund and loan lines are all within ded.
        var gross = basic + bonus + allow.Sum(a => a.Amount);
        var deductions = unpaid + recovery + other + ded.Sum(d => d.Amount);
        // The error leaves PrepareAsync's loop, so one person whose deductions exceed their pay
        // stops the whole month from being prepared.
        if (deductions > gross) throw new DomainError("negative_pay", "Deductions would be more than the pay for this person — check unpaid days and deductions.", 422);
        // The income_tax and pf_employee columns are totalled from the lines tagged "tax" and
        // "pf", so they always match what the deduction list shows.
        var args = new { id = id ?? Guid.CreateVersion7(), t = db.Tenant, run = runId, staff = staffId, basic,
            allow = StaffText.Json(allow), ded = StaffText.Json(ded), unpaidDays, unpaid, recovery, bonus, other, note,
            gross, deductions, net = gross - deductions,
            manual, tax = ded.Where(d => d.auto == "tax").Sum(d => d.Amount),
            pf = ded.Where(d => d.auto == "pf").Sum(d => d.Amount), pfEmployer };
        if (id is not null)
            await db.ExecuteAsync(
                "UPDATE payslips SET basic = @basic, allowances = @allow::jsonb, deductions = @ded::jsonb, unpaid_days = @unpaidDays, unpaid_deduction = @unpaid,\n    advance_recovery = @recovery, bonus = @bonus, other_deduction = @other, note = @note, gross = @gross, total_deductions = @deductions, net = @net,\n    unpaid_manual = @manual, income_tax = @tax, pf_employee = @pf, pf_employer = @pfEmployer, updated_at = now()\nWHERE id = @id", args);
        else
            await db.ExecuteAsync(
                "INSERT INTO payslips (id, tenant_id, run_id, staff_id, basic, allowances, deductions, unpaid_days, unpaid_deduction, advance_recovery, bonus, other_deduction,\n    note, gross, total_deductions, net, unpaid_manual, income_tax, pf_employee, pf_employer, created_at, updated_at)\nVALUES (@id, @t, @run, @staff, @basic, @allow::jsonb, @ded::jsonb, @unpaidDays, @unpaid, @recovery, @bonus, @other,\n    @note, @gross, @deductions, @net, @manual, @tax, @pf, @pfEmployer, now(), now())", args);
    }

    /// <summary>
    /// When a run has no slips, coalesce writes zeros, and staff_count becomes 0, which
    /// ApproveAsync then refuses.
    /// </summary>
    private Task TotalsAsync(Guid runId) => db.ExecuteAsync(
        "UPDATE payroll_runs r SET gross = t.g, deductions = t.d, net = t.n, staff_count = t.c, updated_at = now()\nFROM (SELECT coalesce(sum(gross), 0) g, coalesce(sum(total_deductions), 0) d, coalesce(sum(net), 0) n, count(*) c FROM payslips WHERE run_id = @r) t\nWHERE r.id = @r", new { r = runId });

    /// <summary>
    /// Reads one run with its slips joined to staff details, in employee number order. The
    /// approver's name is looked up only once the run has been approved, and can_approve reports
    /// whether the current user holds payroll.approve.
    /// </summary>
    public async Task<RunPage> RunAsync(Guid runId)
    {
        await Auth.RequireAsync("payroll.run");
        var run = await db.FirstOrDefaultAsync<RunRow>("SELECT " + RunColumns + " FROM payroll_runs WHERE campus_id = @c AND id = @id", new { c = db.Campus, id = runId })
            ?? throw new DomainError("not_found", "Payroll not found.", 404);
        var slips = (await db.QueryAsync<SlipView>("SELECT " + SlipColumns + ", s.full_name, s.full_name_ur, s.employee_no, s.designation, s.cnic, s.bank_name, s.account_no, s.joined_on\nFROM payslips p JOIN staff s ON s.id = p.staff_id WHERE p.run_id = @r ORDER BY s.employee_no", new { r = runId })).ToList();
        string? approvedBy = run.approved_by is { } u ? await db.ScalarAsync<string>("SELECT name FROM users WHERE id = @id", new { id = u }) : null;
        return new RunPage(run, slips, run.month, approvedBy, await Auth.CanAsync("payroll.approve"));
    }

    /// <summary>Edit one worker's numbers in a draft month — unpaid days, a bonus, another deduction.</summary>
    public async Task AdjustAsync(Guid slipId, string? unpaidDays, string? bonus, string? other, string? note)
    {
        await Auth.RequireAsync("payroll.run");
        // Blank fields count as zero, so clearing the unpaid days box sets them to 0 and, if that
        // differs from the stored value, marks the slip as set by hand.
        unpaidDays = string.IsNullOrEmpty(unpaidDays) ? "0" : unpaidDays;
        bonus = string.IsNullOrEmpty(bonus) ? "0" : bonus;
        other = string.IsNullOrEmpty(other) ? "0" : other;
        // All three values are validated before the transaction opens.
        foreach (var v in new[] { unpaidDays, bonus, other })
            if (StaffText.Number(v) is not { } n || n < 0) throw new DomainError("invalid", "Unpaid days, bonus and deductions are numbers of zero or more.", 422);
        await db.InTransactionAsync(async () =>
        {
            // FOR UPDATE locks both the slip row and its run row, so an approval cannot slip in
            // between the status check and the write.
            var p = await db.FirstOrDefaultAsync<SlipRunRow>("SELECT p.id, p.run_id, p.staff_id, p.basic, p.allowances::text AS allowances, p.deductions::text AS deductions, p.unpaid_days, p.unpaid_deduction, p.advance_recovery,\np.bonus, p.other_deduction, p.note, p.gross, p.total_deductions, p.net, p.snapshot_id, p.unpaid_manual, p.income_tax, p.pf_employee, p.pf_employer, r.status, r.month FROM payslips p JOIN payroll_runs r ON r.id = p.run_id\nWHERE p.id = @id AND r.campus_id = @c FOR UPDATE", new { id = slipId, c = db.Campus }) ?? throw new DomainError("not_found", "Payslip not found.", 404);
            if (p.status != "draft") throw new DomainError("locked", "This payroll is approved; payslips can no longer change.", 422);
            int days = DateTime.DaysInMonth(p.month.Year, p.month.Month);
            var unpaid = StaffText.Number(unpaidDays)!.Value;
            // Unpaid days may not exceed the number of days in the run's month.
            if (unpaid > days) throw DomainError.Of("invalid", "A month has :n days.", ("n", days));
            // A row whose unpaid days were once set by hand stays marked as set by hand.
            var manual = p.unpaid_manual || Math.Abs(unpaid - p.unpaid_days) > 0.01m;
            // The slip is rebuilt from its stored lines, recovery and school fund share, so only
            // the unpaid days, bonus, other deduction and note change. Unpaid days are rounded to
            // one place, so 2.25 becomes 2.3.
            await WriteSlipAsync(p.run_id, p.staff_id, Money.Of(p.basic), p.allowance_list, p.deduction_list,
                Math.Round(unpaid, 1, MidpointRounding.AwayFromZero), Money.Of(p.advance_recovery),
                Money.Of(StaffText.Number(bonus)!.Value), Money.Of(StaffText.Number(other)!.Value), StaffText.NullIfBlank(note), days, p.id, manual, Money.Of(p.pf_employer));
            await TotalsAsync(p.run_id);
        });
    }

    /// <summary>
    /// Approve a draft month that has somebody on it; from then on its payslips no longer change.
    /// </summary>
    public async Task ApproveAsync(Guid runId)
    {
        // Approval needs payroll.approve and runs under a lock on the run row.
        await Auth.RequireAsync("payroll.approve");
        await db.InTransactionAsync(async () =>
        {
            var run = await LockRunAsync(runId);
            if (run.status != "draft") throw new DomainError("locked", "This payroll is already approved.", 422);
            // staff_count comes from TotalsAsync, so a run that was prepared with nobody eligible
            // cannot be approved.
            if (run.staff_count == 0) throw new DomainError("empty", "There is nobody on this payroll.", 422);
            await db.ExecuteAsync("UPDATE payroll_runs SET status = 'approved', approved_by = @u, approved_at = now(), updated_at = now() WHERE id = @id",
                new { id = runId, u = db.UserId });
            await new Audit(db).RecordAsync("payroll.approved", "payroll_run", runId, null, new { net = Money.Text(run.net), staff = run.staff_count });
        });
    }

    /// <summary>
    /// Reads the run and locks it for the rest of the caller's transaction. A run from another
    /// campus is reported as not found.
    /// </summary>
    private async Task<RunRow> LockRunAsync(Guid runId) =>
        await db.FirstOrDefaultAsync<RunRow>("SELECT " + RunColumns + " FROM payroll_runs WHERE campus_id = @c AND id = @id FOR UPDATE", new { c = db.Campus, id = runId })
        ?? throw new DomainError("not_found", "Payroll not found.", 404);

    /// <summary>
    /// Record that the month's pay actually left the building: stamp the date, work every
    /// advance recovery and loan repayment down, add the staff's and the school's
    /// provident-fund shares to the fund statement, carry the salaries to the
    /// <see cref="Books"/> and tell the staff — all in one transaction, so a half-applied
    /// payout can never exist.
    /// </summary>
    public async Task MarkPaidAsync(Guid runId, DateOnly paidOn)
    {
        // Only an approved run can be paid. The message tells "already paid" apart from "still a
        // draft".
        await Auth.RequireAsync("payroll.approve");
        await db.InTransactionAsync(async () =>
        {
            var run = await LockRunAsync(runId);
            if (run.status != "approved") throw new DomainError("not_approved", run.status == "paid" ? "This payroll is already marked paid." : "Approve the payroll before marking it paid.", 422);
            // Each slip's recovery is spread over that person's open advances, oldest first, each
            // capped at its monthly recovery and its remaining balance. For example, 7000 against
            // advance A (5000 a month, 5000 left) and advance B (3000 a month, 10000 left) clears
            // A and takes 2000 from B.
            foreach (var s in await db.QueryAsync<(Guid staff_id, decimal advance_recovery)>(
                "SELECT staff_id, advance_recovery FROM payslips WHERE run_id = @r AND advance_recovery > 0", new { r = runId }))
            {
                var left = Money.Of(s.advance_recovery);
                foreach (var a in await db.QueryAsync<(Guid id, decimal amount, decimal recovered, decimal monthly_recovery)>(
                    "SELECT id, amount, recovered, monthly_recovery FROM salary_advances WHERE staff_id = @s AND recovered < amount ORDER BY given_on FOR UPDATE", new { s = s.staff_id }))
                {
                    // The loop stops once the slip's recovery has been fully spread.
                    if (!Money.IsPositive(left)) break;
                    var take = Math.Min(left, Math.Min(Money.Of(a.monthly_recovery), Money.Of(a.amount) - Money.Of(a.recovered)));
                    await db.ExecuteAsync("UPDATE salary_advances SET recovered = @r, updated_at = now() WHERE id = @id", new { r = Money.Of(a.recovered) + take, id = a.id });
                    left -= take;
                }
            }
            // Loan repayments are read back from the "pf_loan" lines that PrepareAsync wrote into
            // each slip.
            foreach (var s in await db.QueryAsync<(Guid staff_id, string deductions)>("SELECT staff_id, deductions::text FROM payslips WHERE run_id = @r", new { r = runId }))
            {
                var left = StaffText.Lines(s.deductions).Where(d => d.auto == "pf_loan").Sum(d => d.Amount);
                if (!Money.IsPositive(left)) continue;
                if (await db.FirstOrDefaultAsync<(Guid id, decimal amount, decimal recovered)?>(
                    "SELECT id, amount, recovered FROM pf_loans WHERE staff_id = @s AND status = 'open' LIMIT 1 FOR UPDATE", new { s = s.staff_id }) is not ({ } l))
                    continue;
                // The amount repaid is capped at the loan amount, and the loan becomes "repaid"
                // once the cap is reached.
                var back = Math.Min(Money.Of(l.amount), Money.Of(l.recovered) + left);
                await db.ExecuteAsync("UPDATE pf_loans SET recovered = @r, status = @st, updated_at = now() WHERE id = @id",
                    new { r = back, st = back >= Money.Of(l.amount) ? "repaid" : "open", l.id });
            }
            // The status moves to paid before the fund, books and notification steps, all in the
            // same transaction.
            await db.ExecuteAsync("UPDATE payroll_runs SET status = 'paid', paid_on = @d::date, updated_at = now() WHERE id = @id", new { id = runId, d = P(paidOn) });
            // One contribution row is written per slip with a positive total share. Rows that hit
            // an existing conflict are skipped.
            await db.ExecuteAsync(
                "INSERT INTO provident_fund (id, tenant_id, campus_id, staff_id, run_id, month, kind, employee, employer, created_by, created_at)\nSELECT uuidv7(), @t, @c, staff_id, @r, @m::date, 'contribution', pf_employee, pf_employer, @u, now() FROM payslips\nWHERE run_id = @r AND pf_employee + pf_employer > 0\nON CONFLICT DO NOTHING",
                new { t = db.Tenant, c = db.Campus, r = runId, m = P(run.month), u = db.UserId });
            // Posting to the books uses the paid date given here, not the payroll month.
            await new Books(db).PostSalariesAsync(runId, run.campus_id, run.month, paidOn);
            await Notifications.SalaryPaidAsync(db, runId, run.month);
            await new Audit(db).RecordAsync("payroll.paid", "payroll_run", runId, null, new { net = Money.Text(run.net), paid_on = Ymd(paidOn) });
        });
    }

    /// <summary>The bank's clerk gets a list of names, account numbers and amounts — never the pay book itself. CSV he can open, print and type from.</summary>
    public async Task<(string Name, byte[] Csv)> BankSheetAsync(Guid runId)
    {
        // Going through RunAsync means the sheet needs payroll.run. Approved and paid runs can be
        // exported, but drafts cannot.
        var page = await RunAsync(runId);
        if (page.run.status == "draft") throw new DomainError("draft", "Approve the payroll first.", 409);
        var sb = new StringBuilder();
        // Writes one CSV line, passing every field through Csv and ending it with a bare line
        // feed.
        static void Row(string[] f, StringBuilder sb) => sb.Append(string.Join(",", f.Select(Csv))).Append('\n');
        Row(["Employee no", "Name", "CNIC", "Bank", "Account no", "Net salary (PKR)"], sb);
        foreach (var s in page.slips) Row([s.employee_no, s.full_name, s.cnic, s.bank_name, s.account_no, Money.Text(s.net)], sb);
        // The total row uses the run's stored net from TotalsAsync rather than re-adding the
        // slips.
        Row(["", "Total", "", "", "", Money.Text(page.run.net)], sb);
        // UTF-8 with a byte-order mark, so spreadsheets read the Urdu names correctly.
        byte[] csv = [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(sb.ToString())];
        // The file name carries the run's month as formatted by StaffText.Ym.
        return ($"salaries-{StaffText.Ym(page.month)}.csv", csv);
    }

    /// <summary>
    /// A value is quoted when it contains a comma, quote, backslash, line break, tab or space, with
    /// inner quotes doubled, so a"b c becomes "a""b c". Null is written as an empty field.
    /// </summary>
    private static string Csv(string? v)
    {
        v ??= "";
        return v.IndexOfAny([',', '"', '\\', '\n', '\r', '\t', ' ']) >= 0 ? '"' + v.Replace("\"", "\"\"") + '"' : v;
    }

    // ---------- rows --------------------------------------

    public class StaffRow
    {
        public Guid id { get; set; }
        public Guid campus_id { get; set; }
        public Guid? user_id { get; set; }
        public string employee_no { get; set; } = "";
        public string full_name { get; set; } = "";
        public string? full_name_ur { get; set; }
        public string? father_name { get; set; }
        public string? cnic { get; set; }
        public string? phone { get; set; }
        public string designation { get; set; } = "";
        public string? department { get; set; }
        public DateOnly joined_on { get; set; }
        public DateOnly? left_on { get; set; }
        public string status { get; set; } = "active";
        public string? bank_name { get; set; }
        public string? account_no { get; set; }
        public decimal basic_salary { get; set; }
        /// <summary>
        /// The raw JSON text is hidden from serialisation. Callers see the parsed lines through
        /// allowance_list and deduction_list instead.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore] public string allowances { get; set; } = "[]";
        [System.Text.Json.Serialization.JsonIgnore] public string deductions { get; set; } = "[]";
        public bool deduct_tax { get; set; }
        public bool pf_member { get; set; }
        public string? ntn { get; set; }
        public string? biometric_pin { get; set; }
        /// <summary>
        /// These lists are parsed from the JSON text each time they are read.
        /// </summary>
        public List<PayLine> allowance_list => StaffText.Lines(allowances);
        public List<PayLine> deduction_list => StaffText.Lines(deductions);
        public DateTime? created_at { get; set; }
        public DateTime? updated_at { get; set; }
    }

    /// <summary>
    /// The three extra figures are not staff columns. StaffAsync and StaffPageAsync fill them after
    /// the query.
    /// </summary>
    public sealed class StaffMember : StaffRow
    {
        public decimal gross { get; set; }
        public decimal advance_owed { get; set; }
        public decimal? fund_balance { get; set; }
    }

    /// <summary>
    /// Payroll, Active and AdvancesOwed cover every staff row the status filter allows, not only
    /// the current page.
    /// </summary>
    public sealed record StaffPage(Paged<StaffMember> List, decimal Payroll, int Active, decimal AdvancesOwed);
    public sealed record SignInChoice(Guid id, string name);

    /// <summary>Everything typed on the staff form; salary strings are parsed like every other amount on the screen.</summary>
    public sealed record StaffInput(string FullName, string Designation, string BasicSalary,
        string? FullNameUr = null, string? FatherName = null, string? Cnic = null, string? Phone = null,
        string? Department = null, string? JoinedOn = null, string? BankName = null, string? AccountNo = null,
        IReadOnlyList<LineInput>? Allowances = null, IReadOnlyList<LineInput>? Deductions = null, Guid? UserId = null, bool? DeductTax = null, bool? PfMember = null, string? Ntn = null, string? BiometricPin = null);

    /// <summary>
    /// The status values used here are draft, approved and paid. The money totals are written by
    /// TotalsAsync.
    /// </summary>
    public sealed class RunRow
    {
        public Guid id { get; set; }
        public Guid campus_id { get; set; }
        public DateOnly month { get; set; }
        public string status { get; set; } = "draft";
        public decimal gross { get; set; }
        public decimal deductions { get; set; }
        public decimal net { get; set; }
        public int staff_count { get; set; }
        public Guid created_by { get; set; }
        public Guid? approved_by { get; set; }
        public DateTime? approved_at { get; set; }
        public DateOnly? paid_on { get; set; }
        public DateTime? created_at { get; set; }
        public DateTime? updated_at { get; set; }
    }

    /// <summary>
    /// The stored form of one payslip. The text JSON columns follow the same pattern as in
    /// StaffRow.
    /// </summary>
    public class SlipRow
    {
        public Guid id { get; set; }
        public Guid run_id { get; set; }
        public Guid staff_id { get; set; }
        public decimal basic { get; set; }
        [System.Text.Json.Serialization.JsonIgnore] public string allowances { get; set; } = "[]";
        [System.Text.Json.Serialization.JsonIgnore] public string deductions { get; set; } = "[]";
        public decimal unpaid_days { get; set; }
        public decimal unpaid_deduction { get; set; }
        public decimal advance_recovery { get; set; }
        public decimal bonus { get; set; }
        public decimal other_deduction { get; set; }
        public string? note { get; set; }
        public decimal gross { get; set; }
        public decimal total_deductions { get; set; }
        public decimal net { get; set; }
        public Guid? snapshot_id { get; set; }
        /// <summary>
        /// When true, PrepareAsync keeps this slip's unpaid days and note instead of taking them
        /// from attendance.
        /// </summary>
        public bool unpaid_manual { get; set; }
        public decimal income_tax { get; set; }
        public decimal pf_employee { get; set; }
        public decimal pf_employer { get; set; }
        public List<PayLine> allowance_list => StaffText.Lines(allowances);
        public List<PayLine> deduction_list => StaffText.Lines(deductions);
    }

    /// <summary>
    /// Adds staff details from the join in RunAsync, for display and for the bank sheet.
    /// </summary>
    public sealed class SlipView : SlipRow
    {
        public string full_name { get; set; } = "";
        public string? full_name_ur { get; set; }
        public string employee_no { get; set; } = "";
        public string designation { get; set; } = "";
        public string? cnic { get; set; }
        public string? bank_name { get; set; }
        public string? account_no { get; set; }
        public DateOnly joined_on { get; set; }
    }

    /// <summary>
    /// Adds the run's status and month, so AdjustAsync can check the lock and the month's length.
    /// </summary>
    private sealed class SlipRunRow : SlipRow
    {
        public string status { get; set; } = "";
        public DateOnly month { get; set; }
    }

    /// <summary>
    /// approved_by holds the approver's name, not their id. can_approve reflects the current user.
    /// </summary>
    public sealed record RunPage(RunRow run, IReadOnlyList<SlipView> slips, DateOnly month, string? approved_by, bool can_approve);

    /// <summary>
    /// Decimals from a JSON object. InvariantCulture: Convert.ToDecimal reads
    /// text by the machine's locale, and under de-DE "1.5" is fifteen hundred — a saved
    /// record could then read back as a different number from what was typed.
    /// </summary>
    internal static decimal Conv(System.Text.Json.Nodes.JsonNode? n) =>
        n is null ? 0m : decimal.TryParse(n.ToJsonString().Trim('"'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;

    /// <summary>
    /// Names are trimmed and cut to 40 characters. A line is dropped when its name is blank or its
    /// amount is unreadable, zero or negative, so (" Transport ", "2500") is kept while ("", "100")
    /// and ("Fuel", "0") are not.
    /// </summary>
    internal static List<PayLine> Conv(IReadOnlyList<LineInput>? rows) => (rows ?? Array.Empty<LineInput>())
        .Select(r => (name: (r.Name ?? "").Trim(), amount: StaffText.Number(r.Amount)))
        .Where(r => r.name != "" && r.amount > 0).Select(r => new PayLine(StaffText.Cut(r.name, 40), Money.Text(Money.Of(r.amount!.Value)))).ToList();
}
