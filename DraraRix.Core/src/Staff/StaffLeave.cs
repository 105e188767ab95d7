using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Academics;
using DraraRix.Core.Data;

namespace DraraRix.Core.Staff;

/// <summary>
/// Staff leave: a staff member asks for paid or unpaid days off; the office approves or
/// rejects. Approving stamps the working days on the register, where they pay at the next run.
///
/// A request cannot overlap another waiting or approved request of the same person. Approving never
/// overwrites a presence mark (present, late, half day); those days are kept and counted. Paid days past
/// the plan's days per year are counted and reported with the approval. And once a day's month is
/// approved in payroll, leave for that month can no longer be approved, so the run that paid it is never
/// silently changed. An approved request can be cancelled only before it starts.
///
/// Every write runs on the request's own campus session.
/// </summary>
public sealed class StaffLeave
{
    private readonly CampusSession db;

    private const string Columns = "id, campus_id, staff_id, from_date, to_date, kind, days, reason, status, requested_by, decided_by, decided_at, decision_note, created_at, updated_at";

    /// <summary>Request kinds, with the label screens and letters use.</summary>
    public static readonly IReadOnlyDictionary<string, string> Kinds =
        new Dictionary<string, string> { ["leave"] = "Paid leave", ["unpaid_leave"] = "Unpaid leave" };

    public StaffLeave(CampusSession db)
    {
        // The authorizer and the attendance helper share this same session, so their reads and
        // writes take part in whichever transaction is open on it.
        this.db = db;
        Auth = new Authorizer(db);
        Attendance = new StaffAttendance(db);
    }

    private Authorizer Auth { get; }
    private StaffAttendance Attendance { get; }

    public Task<Staff.Payroll.StaffRow?> MeAsync() => Attendance.MeAsync();

    /// <summary>The plan's paid days for a year and how many of them are used or waiting for a decision.</summary>
    public async Task<Balance> BalanceAsync(Guid staffId, int? year = null)
    {
        // When no year is given, the current year from the clock is used.
        var y = year ?? Clock.Today().Year;
        var allow = (await Attendance.PolicyAsync()).paid_leave_days;
        var from = SchoolDates.P(new DateOnly(y, 1, 1));
        var to = SchoolDates.P(new DateOnly(y, 12, 31));
        // Only register marks with status 'leave' count as used, so unpaid leave never reduces the
        // balance. The count covers all of the calendar year.
        var used = (int)await db.ScalarAsync<long>(
            "SELECT count(*) FROM staff_attendance WHERE staff_id = @s AND status = 'leave' AND date BETWEEN @f::date AND @t::date",
            new { s = staffId, f = from, t = to });
        // Waiting requests are placed in the year of their first day, even when they run into the
        // next year.
        var waiting = (int)await db.ScalarAsync<long>(
            "SELECT coalesce(sum(days), 0) FROM staff_leave_requests WHERE staff_id = @s AND status = 'pending' AND kind = 'leave' AND from_date BETWEEN @f::date AND @t::date",
            new { s = staffId, f = from, t = to });
        // left never goes below zero, even when used is more than the allowance.
        return new Balance(y, allow, used, waiting, Math.Max(0, allow - used));
    }

    /// <summary>Working days in a range, in order — holidays and Sundays are not leave days.</summary>
    public async Task<IReadOnlyList<DateOnly>> WorkingDaysAsync(DateOnly from, DateOnly to)
    {
        var days = new List<DateOnly>();
        // One off-day lookup runs per calendar day, one after another, and the result keeps the
        // days in date order.
        for (var d = from; d <= to; d = d.AddDays(1))
            if (await Attendance.OffDayAsync(d) is null) days.Add(d);
        return days;
    }

    // ----- staff side ------------------------------------------------------

    /// <summary>Ask for leave. The caller may be the staff member themselves, or an operator inside
    /// <c>staff.attendance</c> (the office applying leave someone phoned in).</summary>
    public async Task<Request> ApplyAsync(Guid staffId, string from, string to, string kind, string reason)
    {
        var me = await MeAsync();
        // A caller acting for their own record needs no permission. Anyone else, or a caller with
        // no staff record, needs staff.attendance.
        if (me is null || me.id != staffId) await Auth.RequireAsync("staff.attendance");
        var staff = await db.FirstOrDefaultAsync<(Guid id, Guid campus_id)?>(
            "SELECT id, campus_id FROM staff WHERE id = @id AND campus_id = @c AND status = 'active'",
            new { id = staffId, c = db.Campus });
        if (staff is null) throw new DomainError("not_found", "That person is not on staff on this campus.", 404);
        // A null reason is treated as empty and fails the rule of at least 3 characters below.
        var why = (reason ?? "").Trim();
        if (kind is null || !Kinds.ContainsKey(kind) || why.Length < 3)
            throw new DomainError("invalid", "Choose paid or unpaid leave and write the reason.");
        if (SchoolDates.TryParse(from) is not { } f || SchoolDates.TryParse(to) is not { } t)
            throw new DomainError("invalid", "Choose the first and last day of the leave.");
        var today = Clock.Today();
        // The check uses the gap in days, so a gap of at most 30 allows at most 31 calendar days
        // counted inclusively. For example, 1 to 31 March passes and 1 March to 1 April fails.
        if (t < f || t.DayNumber - f.DayNumber > 30)
            throw new DomainError("invalid", "The leave ends on or after its first day and lasts at most 31 days.");
        // Only the first day is limited to the window from 7 days back to 90 days ahead. The last
        // day can reach up to 30 days further.
        if (f < today.AddDays(-7) || f > today.AddDays(90))
            throw new DomainError("invalid", "Apply from 7 days back up to 90 days ahead.");
        // The range is at most 31 days here, so the loop below makes at most 31 off-day lookups.
        var days = await WorkingDaysAsync(f, t);
        if (days.Count == 0)
            throw new DomainError("no_working_days", "Those days are all Sundays or holidays — no leave is needed.");
        // Days already in another waiting or approved request of the same person cannot be asked for again.
        if (await db.ScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM staff_leave_requests WHERE staff_id = @s AND status IN ('pending', 'approved') AND from_date <= @t::date AND to_date >= @f::date)",
                new { s = staffId, f = SchoolDates.P(f), t = SchoolDates.P(t) }))
            throw new DomainError("overlap", "There is already a leave request for some of these days.");
        // The id is made before the transaction so the new row can be read back once it commits.
        var id = Guid.CreateVersion7();
        await db.InTransactionAsync(async () =>
        {
            await db.ExecuteAsync(
                @"INSERT INTO staff_leave_requests (id, tenant_id, campus_id, staff_id, from_date, to_date, kind, days, reason, status, requested_by, created_at, updated_at)
VALUES (@id, @tn, @c, @s, @f::date, @t::date, @k, @d, @r, 'pending', @u, now(), now())",
                new
                {
                    id, tn = db.Tenant, c = staff.Value.campus_id, s = staff.Value.id, f = SchoolDates.P(f), t = SchoolDates.P(t),
                    k = kind, d = (short)days.Count, r = StaffText.Cut(why, 300), u = db.UserId,
                });
            await new Audit(db).RecordAsync(
                "staff_leave.applied", "staff", staff.Value.id, why,
                new { id, from = SchoolDates.Ymd(f), to = SchoolDates.Ymd(t), kind });
        });
        // The read back is scoped to the session's campus. The staff lookup above already ensured
        // the row was written for that campus.
        return (await RequestAsync(id))!;
    }

    /// <summary>Approve a pending request: stamp its working days on the register as the request's kind
    /// (replacing any mark but a presence mark), count the paid days past the balance, and refuse when
    /// the month is already approved.</summary>
    public async Task<Approved> ApproveAsync(Guid requestId, string? note = null)
    {
        await Auth.RequireAsync("staff.attendance");
        return await db.InTransactionAsync(async () =>
        {
            var r = await LockAsync(requestId);
            // The status is checked after LockAsync has taken the row lock, so two approvers
            // acting at once cannot both approve the request or apply its marks twice.
            if (r.status != "pending") throw new DomainError("not_pending", "This request has already been decided.");
            // The one gate that no role replaces: someone else signs your leave off.
            if (r.staff_id == (await MeAsync())?.id)
                throw new DomainError("own_request", "Someone else approves your own leave.");
            // Working days are worked out again here from the holidays in force now, so they can
            // differ from the days count stored when the request was made.
            var days = await WorkingDaysAsync(r.from_date, r.to_date);
            // Each leave day is reduced to the first of its month and de-duplicated, so leave from
            // 30 Jan to 2 Feb checks the runs for both January and February.
            var months = days.Select(d => SchoolDates.P(new DateOnly(d.Year, d.Month, 1))).Distinct().ToArray();
            // Any payroll run for one of those months that has left draft refuses the whole
            // approval. The message names the first such month found, not all of them.
            if (await db.FirstOrDefaultAsync<DateOnly?>(
                    "SELECT month FROM payroll_runs WHERE campus_id = @c AND status <> 'draft' AND month = ANY(@m::date[]) LIMIT 1",
                    new { c = r.campus_id, m = months }) is { } locked)
                throw DomainError.Of("locked", ":month payroll is approved, so that month’s attendance is closed.",
                    ("month", StaffText.MonthYear(locked)));
            // Balance check: paid days past the plan are counted for the result.
            var balance = await BalanceAsync(r.staff_id, r.from_date.Year);
            var kept = 0;
            var marked = 0;
            // Only paid leave can go over. left is allowance minus days already on the register;
            // waiting requests, this one included, are not subtracted. For example, allowance 20,
            // used 18 and 4 working days give over = 2. The approval still goes ahead, and the
            // overage is only reported.
            var over = r.kind == "leave" ? Math.Max(0, days.Count - balance.left) : 0;
            // The existing marks for the leave days are locked FOR UPDATE so nothing else edits
            // them while they are stamped. ToDictionary throws if two rows share a date, so this
            // relies on one mark per person per day.
            var have = (await db.QueryAsync<(Guid id, DateOnly date, string status)>(
                    "SELECT id, date, status FROM staff_attendance WHERE staff_id = @s AND date = ANY(@d::date[]) FOR UPDATE",
                    new { s = r.staff_id, d = days.Select(SchoolDates.P).ToArray() }))
                .ToDictionary(m => m.date);
            var markNote = "Leave approved: " + StaffText.Cut(r.reason, 170);
            foreach (var d in days)
            {
                // Present, late and half-day marks are never replaced. Those days count under
                // kept, not marked.
                if (have.TryGetValue(d, out var existing)
                    && existing.status is "present" or "late" or "half_day")
                {
                    kept++; // a presence mark wins; the day is left to the operator to reconcile
                    continue;
                }
                // Any other existing mark on the day is overwritten with the request's kind. Its
                // check-in and check-out times are cleared and the mark is linked to the request
                // through leave_request_id.
                if (have.ContainsKey(d))
                    await db.ExecuteAsync(
                        @"UPDATE staff_attendance SET status = @k, check_in = NULL, check_out = NULL, source = 'office', note = @n, marked_by = @u, leave_request_id = @r, updated_at = now()
WHERE id = @id",
                        new { k = r.kind, n = markNote, u = db.UserId, r = r.id, id = existing.id });
                else
                    await db.ExecuteAsync(
                        @"INSERT INTO staff_attendance (id, tenant_id, campus_id, staff_id, date, status, source, note, marked_by, leave_request_id, created_at, updated_at)
VALUES (@id, @t, @c, @s, @d::date, @k, 'office', @n, @u, @r, now(), now())",
                        new
                        {
                            id = Guid.CreateVersion7(), t = db.Tenant, c = r.campus_id, s = r.staff_id, d = SchoolDates.P(d),
                            k = r.kind, n = markNote, u = db.UserId, r = r.id,
                        });
                // marked counts days that were updated and days that were inserted alike, so
                // marked + kept always equals the number of working days.
                marked++;
            }
            // A blank note is stored as null, while the audit entry gets the note exactly as it
            // was passed.
            var note2 = StaffText.NullIfBlank(note) is { } n2 ? StaffText.Cut(n2, 300) : null;
            await db.ExecuteAsync(
                "UPDATE staff_leave_requests SET status = 'approved', decided_by = @u, decided_at = now(), decision_note = @n, updated_at = now() WHERE id = @id",
                new { u = db.UserId, n = note2, id = r.id });
            var result = new Approved(marked, kept, over);
            await new Audit(db).RecordAsync(
                "staff_leave.approved", "staff", r.staff_id, note,
                new { id = r.id, result.marked, kept = result.kept, overAllowance = result.over_allowance });
            return result;
        }, System.Data.IsolationLevel.ReadCommitted); // month-lock check above must hold vs. payroll run approve
    }

    /// <summary>Reject a pending request, with the reason the staff member will read on their page.</summary>
    public async Task RejectAsync(Guid requestId, string note)
    {
        await Auth.RequireAsync("staff.attendance");
        var why = (note ?? "").Trim();
        // A reason of at least 3 characters is required before any lock is taken.
        if (why.Length < 3) throw new DomainError("reason_required", "Write why the leave is not approved, so the staff member knows.");
        await db.InTransactionAsync(async () =>
        {
            var r = await LockAsync(requestId);
            if (r.status != "pending") throw new DomainError("not_pending", "This request has already been decided.");
            await db.ExecuteAsync(
                "UPDATE staff_leave_requests SET status = 'rejected', decided_by = @u, decided_at = now(), decision_note = @n, updated_at = now() WHERE id = @id",
                new { u = db.UserId, n = StaffText.Cut(why, 300), id = r.id });
            await new Audit(db).RecordAsync(
                "staff_leave.rejected", "staff", r.staff_id, note, new { id = r.id });
        });
    }

    /// <summary>Withdraw a pending request (the staff member) or cancel an approved one before it starts
    /// (the office) — the stamped days leave the register along with it.</summary>
    public async Task CancelAsync(Guid requestId)
    {
        await db.InTransactionAsync(async () =>
        {
            var r = await LockAsync(requestId);
            // MeAsync is null for a caller who has no staff record, and then own is false.
            var own = r.staff_id == (await MeAsync())?.id;
            // Both a pending and an approved request are allowed through here. A pending one
            // passes for the person themselves or a holder of staff.attendance. An approved one
            // passes only for a holder of staff.attendance. Rejected and cancelled requests are
            // always refused.
            if ((r.status != "pending" || (!own && !await Auth.CanAsync("staff.attendance")))
                && !(r.status == "approved" && await Auth.CanAsync("staff.attendance")))
                throw new DomainError("forbidden", "Only a waiting request can be withdrawn; the office cancels approved leave.",
                    403);
            // Only approved leave is blocked once its first day is today or earlier. A pending
            // request can still be withdrawn after its dates have begun.
            if (r.status == "approved" && r.from_date <= Clock.Today())
                throw new DomainError("started", "This leave has started; correct the days in staff attendance instead.");
            // Every register row linked to this request is deleted. For a pending request this is
            // zero rows, since marks are only stamped on approval. The count goes to the audit
            // entry.
            var removed = await db.ExecuteAsync(
                "DELETE FROM staff_attendance WHERE leave_request_id = @r", new { r = r.id });
            await db.ExecuteAsync(
                "UPDATE staff_leave_requests SET status = 'cancelled', updated_at = now() WHERE id = @id",
                new { id = r.id });
            await new Audit(db).RecordAsync(
                "staff_leave.cancelled", "staff", r.staff_id, null,
                new { id = r.id, removed });
        });
    }

    /// <summary>The office inbox: pending requests by their first day with the requester's balance
    /// inline, and recent decisions.</summary>
    public Task<Inbox> InboxAsync(int recent = 30) =>
        InboxAsync(q: null, new PageRequest(1, Math.Clamp(recent, 1, 100)));

    /// <summary>The office inbox with the search and pagination contract: the pending
    /// queue stays whole — it is the action list, and paginating it would hide work from the office
    /// — while the decision history, which only grows, is the region paginated,
    /// newest first.</summary>
    public async Task<Inbox> InboxAsync(string? q, PageRequest decided)
    {
        await Auth.RequireAsync("staff.attendance");
        var pending = (await db.QueryAsync<InboxRow>(
            @"SELECT r.id, r.staff_id, r.from_date, r.to_date, r.kind, r.days, r.reason, r.status, r.requested_by, r.decided_by, r.decided_at, r.decision_note, r.created_at,
r.updated_at, s.full_name, s.designation, u.name AS decided_by_name FROM staff_leave_requests r JOIN staff s ON s.id = r.staff_id LEFT JOIN users u ON u.id = r.decided_by
WHERE r.campus_id = @c AND r.status = 'pending' ORDER BY r.from_date, r.id",
            new { c = db.Campus })).ToList();
        // One balance lookup runs per pending request, so the cost grows with the length of the
        // queue.
        foreach (var r in pending) r.balance = await BalanceAsync(r.staff_id, r.from_date.Year);
        var p = new DynamicParameters(new { c = db.Campus });
        // The search clause is joined on with AND, so it must yield a valid predicate even when q
        // is empty. The staff number is passed in the second list.
        var criteria = ListSearch.Parse(q).Sql(p, ["s.full_name", "s.full_name_ur", "s.designation", "r.reason", "u.name"],
            // The staff number is searched too, as in the staff people search.
            ["s.employee_no"]);
        var list = await Paging.OffsetAsync<InboxRow>(db,
            @"r.id, r.staff_id, r.from_date, r.to_date, r.kind, r.days, r.reason, r.status, r.requested_by, r.decided_by, r.decided_at, r.decision_note, r.created_at,
r.updated_at, s.full_name, s.designation, u.name AS decided_by_name",
            "FROM staff_leave_requests r JOIN staff s ON s.id = r.staff_id LEFT JOIN users u ON u.id = r.decided_by WHERE r.campus_id = @c AND r.status <> 'pending' AND " + criteria,
            "r.updated_at DESC, r.id DESC",
            p, decided);
        return new Inbox(pending, list);
    }

    /// <summary>The staff member's own recent requests.</summary>
    public async Task<IReadOnlyList<MineRow>> MineAsync(Guid staffId) =>
        (await db.QueryAsync<MineRow>(
            @"SELECT r.id, r.from_date, r.to_date, r.kind, r.days, r.reason, r.status, r.decided_at, r.decision_note, u.name AS decided_by_name, r.created_at
FROM staff_leave_requests r LEFT JOIN users u ON u.id = r.decided_by WHERE r.staff_id = @s ORDER BY r.from_date DESC, r.id DESC LIMIT 30",
            new { s = staffId })).ToList();

    /// <summary>
    /// This returns null when there is no request with that id on the session's campus.
    /// </summary>
    private Task<Request?> RequestAsync(Guid id) => db.FirstOrDefaultAsync<Request>(
        "SELECT id, campus_id, staff_id, from_date, to_date, kind, days, reason, status, requested_by, decided_by, decided_at, decision_note, created_at, updated_at FROM staff_leave_requests WHERE id = @id AND campus_id = @c",
        new { id, c = db.Campus });

    /// <summary>
    /// The lock holds until the surrounding transaction ends. A request on another campus is
    /// reported as not found, just like one that does not exist.
    /// </summary>
    private async Task<Request> LockAsync(Guid id) => await db.FirstOrDefaultAsync<Request>(
        "SELECT id, campus_id, staff_id, from_date, to_date, kind, days, reason, status, requested_by, decided_by, decided_at, decision_note, created_at, updated_at FROM staff_leave_requests WHERE id = @id AND campus_id = @c FOR UPDATE",
        new { id, c = db.Campus }) ?? throw new DomainError("not_found", "That leave request was not found.", 404);

    public sealed record Balance(int year, int allowance, int used, int waiting, int left);

    public sealed class Request
    {
        public Guid id { get; set; }
        public Guid campus_id { get; set; }
        public Guid staff_id { get; set; }
        public DateOnly from_date { get; set; }
        public DateOnly to_date { get; set; }
        public string kind { get; set; } = "";
        public int days { get; set; }
        public string reason { get; set; } = "";
        public string status { get; set; } = "";
        public Guid requested_by { get; set; }
        public Guid? decided_by { get; set; }
        public DateTime? decided_at { get; set; }
        public string? decision_note { get; set; }
        public DateTime? created_at { get; set; }
        public DateTime? updated_at { get; set; }
    }

    public sealed record Approved(int marked, int kept, int over_allowance);

    public sealed class InboxRow
    {
        public Guid id { get; set; }
        public Guid staff_id { get; set; }
        public DateOnly from_date { get; set; }
        public DateOnly to_date { get; set; }
        public string kind { get; set; } = "";
        public int days { get; set; }
        public string reason { get; set; } = "";
        public string status { get; set; } = "";
        public Guid requested_by { get; set; }
        public Guid? decided_by { get; set; }
        public DateTime? decided_at { get; set; }
        public string? decision_note { get; set; }
        public DateTime? created_at { get; set; }
        public DateTime? updated_at { get; set; }
        public string full_name { get; set; } = "";
        public string designation { get; set; } = "";
        public string? decided_by_name { get; set; }
        /// <summary>The requester's balance for the year, shown next to the request.</summary>
        public Balance? balance { get; set; }
        /// <summary>Paid days past the balance that is left.</summary>
        public int? over_allowance =>
            balance is null ? null : kind == "leave" ? Math.Max(0, days - balance.left) : 0;
    }

    /// <summary>The office inbox: the pending queue whole — the action list — with the
    /// decision history as the paginated region.</summary>
    public sealed record Inbox(IReadOnlyList<InboxRow> pending, Paged<InboxRow> list)
    {
        /// <summary>The page's records, for the overview count.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public IReadOnlyList<InboxRow> recent => list.Items;
    }

    public sealed class MineRow
    {
        public Guid id { get; set; }
        public DateOnly from_date { get; set; }
        public DateOnly to_date { get; set; }
        public string kind { get; set; } = "";
        public int days { get; set; }
        public string reason { get; set; } = "";
        public string status { get; set; } = "";
        public DateTime? decided_at { get; set; }
        public string? decision_note { get; set; }
        public string? decided_by_name { get; set; }
        public DateTime? created_at { get; set; }
    }
}
