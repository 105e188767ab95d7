using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using DraraRix.Core.Access;
using DraraRix.Core.Academics;
using DraraRix.Core.Data;

namespace DraraRix.Core.Staff;

/// <summary>
/// Day-by-day attendance for the hired people — the teaching staff and the ordinary staff together, because once they are paid by the same
/// salary run their days belong in the same place.
///
/// A register with six states (present, late, half day, absent, paid leave, unpaid leave); the late rule, which
/// is the office's own — arrive later than the school day starts, plus a grace the office can change, and the day is late; a set number of
/// lates costs one day of pay; self check-in where the time is the server's and may only move forward; and a register that a closed payroll month keeps shut.
/// </summary>
public sealed class StaffAttendance
{
    private CampusSession db;

    /// <summary>
    /// The list of columns a MarkRow is read from. Times come back as "HH24:MI" text so they
    /// compare with the strings this class builds.
    /// </summary>
    private const string MarkColumns = "id, staff_id, date, status, to_char(check_in, 'HH24:MI') AS check_in, to_char(check_out, 'HH24:MI') AS check_out, source, note, marked_by, leave_request_id";

    public StaffAttendance(CampusSession db) { this.db = db; Auth = new Authorizer(db); }

    private Authorizer Auth { get; }

    // ─── what the office sets ─────────────────────────────────────────────

    /// <summary>What the office has set for the whole campus's staff.</summary>
    public async Task<Policy> PolicyAsync()
    {
        var s = await StaffText.CampusSettingAsync(db, "staff_policy");
        return new Policy(
            s["starts_at"]?.ToString() is { Length: > 0 } at ? at : DefaultPolicy.starts_at,
            Int(s, "grace_minutes", DefaultPolicy.grace_minutes),
            Int(s, "lates_per_day", DefaultPolicy.lates_per_day),
            Int(s, "paid_leave_days", DefaultPolicy.paid_leave_days));
    }

    public async Task SavePolicyAsync(string? startsAt, int? graceMinutes, int? latesPerDay, int? paidLeaveDays)
    {
        await Auth.RequireAsync("settings.manage");
        var at = startsAt ?? "";
        // Saved times must have two-digit hours, so starts_at always parses with the "HH:mm"
        // format that LateAfter uses.
        if (!System.Text.RegularExpressions.Regex.IsMatch(at, @"^([01]\d|2[0-3]):[0-5]\d$")) throw new DomainError("invalid", "Give the time school starts for staff, like 08:00.");
        var p = new Policy(at, graceMinutes ?? 0, latesPerDay ?? 0, paidLeaveDays ?? 0);
        // Out-of-range values are refused whole; nothing is clamped. Null inputs become 0, which
        // for lates per day turns the late cut off.
        if (p.grace_minutes is < 0 or > 120 || p.lates_per_day is < 0 or > 31 || p.paid_leave_days is < 0 or > 60) throw new DomainError("invalid", "Grace is 0–120 minutes, lates per day 0–31 (0 = lates cost nothing), paid leave 0–60 days a year.");
        await db.InTransactionAsync(async () =>
        {
            await StaffText.SaveCampusSettingAsync(db, "staff_policy", p);
            await new Audit(db).RecordAsync("staff_attendance.policy", "campus", db.Campus, null, p);
        });
    }

    // ─── is this a working day for staff? ─────────────────────────────────

    /// <summary>Why staff do not work on this day, to say to a person's face — "Sunday", a named holiday, or null when they are expected. It is the school calendar's own, and only its own.</summary>
    public async Task<string?> OffDayAsync(DateOnly day)
    {
        if (day.DayOfWeek == DayOfWeek.Sunday) return "Sunday";
        var label = await db.FirstOrDefaultAsync<string?>(
            "SELECT label FROM calendar_days WHERE campus_id = @c AND date = @d::date AND kind = 'holiday' LIMIT 1",
            new { c = db.Campus, d = SchoolDates.P(day) });
        // An empty label still marks the day off; it is shown as "Holiday".
        return label is null ? null : label == "" ? "Holiday" : label;
    }

    /// <summary>The month's holidays and Sundays, in one query, by day.</summary>
    internal async Task<Dictionary<DateOnly, string>> OffDaysAsync(DateOnly month)
    {
        var end = month.AddMonths(1).AddDays(-1);
        var rows = await db.QueryAsync<(DateOnly d, string label)>(
            "SELECT date, label FROM calendar_days WHERE campus_id = @c AND kind = 'holiday' AND date BETWEEN @f::date AND @t::date",
            new { c = db.Campus, f = SchoolDates.P(month), t = SchoolDates.P(end) });
        // If a date has more than one holiday row, the last label wins. A blank label shows as
        // "Holiday".
        var off = rows.GroupBy(r => r.d).ToDictionary(g => g.Key, g => g.Last().Item2 is { Length: > 0 } l ? l : "Holiday");
        // A Sunday keeps the label "Sunday" even when a holiday also falls on it.
        for (var d = month; d <= end; d = d.AddDays(1)) if (d.DayOfWeek == DayOfWeek.Sunday) off[d] = "Sunday";
        return off;
    }

    /// <summary>Everyone on the books during any day of the span, whether they are working, away unmarked, or marked away. Those who left before
    /// the span began are out; those still to come are out too.</summary>
    private async Task<List<StaffRef>> OnStaffAsync(DateOnly from, DateOnly to) =>
        (await db.QueryAsync<StaffRef>(
            """
            SELECT id, employee_no, full_name, designation, department, phone, joined_on, left_on FROM staff
            WHERE campus_id = @c AND joined_on <= @t::date AND (left_on IS NULL OR left_on >= @f::date) ORDER BY designation, full_name
            """,
            new { c = db.Campus, f = SchoolDates.P(from), t = SchoolDates.P(to) })).ToList();

    /// <summary>Whether the payroll month this day falls in has been approved — a register that has been paid against cannot
    /// be opened. No run at all does not lock a month.</summary>
    private Task<bool> LockedAsync(DateOnly day) =>
        db.ScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM payroll_runs WHERE campus_id = @c AND month = @m::date AND status <> 'draft')",
            new { c = db.Campus, m = SchoolDates.P(new DateOnly(day.Year, day.Month, 1)) });

    // ─── a day's register ─────────────────────────────────────────────────

    public sealed class StaffRef
    {
        public Guid id { get; set; }
        public string employee_no { get; set; } = "";
        public string full_name { get; set; } = "";
        public string designation { get; set; } = "";
        public string? department { get; set; }
        public string? phone { get; set; }
        [JsonIgnore] public DateOnly joined_on { get; set; }
        [JsonIgnore] public DateOnly? left_on { get; set; }
    }

    public sealed class MarkRow
    {
        public Guid id { get; set; }
        public Guid staff_id { get; set; }
        public DateOnly date { get; set; }
        public string status { get; set; } = "";
        public string? check_in { get; set; }
        public string? check_out { get; set; }
        public string source { get; set; } = "office";
        public string? note { get; set; }
        public Guid? marked_by { get; set; }
        public Guid? leave_request_id { get; set; }
    }

    /// <summary>One person and their mark at one day — the mark is null when nobody has marked them yet.</summary>
    public sealed class DayStaff
    {
        public Guid id { get; set; }
        public string employee_no { get; set; } = "";
        public string full_name { get; set; } = "";
        public string designation { get; set; } = "";
        public string? department { get; set; }
        public string? phone { get; set; }
        public MarkRow? mark { get; set; }
    }

    public sealed record DayCounts(int @in, int late, int absent, int leave, int unmarked);

    public sealed record DayPage(
        DateOnly date,
        IReadOnlyList<DayStaff> staff,
        string? off,
        bool locked,
        Policy policy,
        DayCounts counts);

    public async Task<DayPage> DayAsync(DateOnly day)
    {
        await Auth.RequireAsync("staff.attendance");
        var marks = (await db.QueryAsync<MarkRow>(
            "SELECT id, staff_id, date, status, to_char(check_in, 'HH24:MI') AS check_in, to_char(check_out, 'HH24:MI') AS check_out, source, note, marked_by, leave_request_id FROM staff_attendance WHERE campus_id = @c AND date = @d::date",
            new { c = db.Campus, d = SchoolDates.P(day) })).ToDictionary(m => m.staff_id);
        // Only people on the books on this day are listed. A mark for anyone else is not shown on
        // the page.
        var staff = (await OnStaffAsync(day, day)).Select(s => new DayStaff
        {
            id = s.id, employee_no = s.employee_no, full_name = s.full_name, designation = s.designation, department = s.department, phone = s.phone,
            mark = marks.GetValueOrDefault(s.id),
        }).ToList();
        // The "in" count includes late and half-day marks, so late people are counted both there
        // and under late.
        int Count(params string[] st) => staff.Count(s => s.mark is not null && st.Contains(s.mark.status));
        return new DayPage(day, staff, await OffDayAsync(day), await LockedAsync(day), await PolicyAsync(),
            new DayCounts(Count("present", "late", "half_day"), Count("late"), Count("absent"), Count("leave", "unpaid_leave"), staff.Count(s => s.mark is null)));
    }

    // ─── marking ──────────────────────────────────────────────────────────

    public sealed record Mark(string Status, string? CheckIn = null, string? CheckOut = null, string? Note = null);

    /// <summary>The six states.</summary>
    public static readonly IReadOnlyDictionary<string, string> Statuses = new Dictionary<string, string>
    {
        ["present"] = "Present",
        ["late"] = "Late",
        ["half_day"] = "Half day",
        ["absent"] = "Absent",
        ["leave"] = "Paid leave",
        ["unpaid_leave"] = "Unpaid leave",
    };

    /// <summary>The short codes the month grid uses for each state.</summary>
    public static readonly IReadOnlyDictionary<string, string> Codes = new Dictionary<string, string>
    {
        ["present"] = "P",
        ["late"] = "L",
        ["half_day"] = "H",
        ["absent"] = "A",
        ["leave"] = "CL",
        ["unpaid_leave"] = "UL",
    };

    private static readonly string[] Away = ["absent", "leave", "unpaid_leave"];

    private static int Int(JsonObject o, string k, int d) =>
        o[k] is { } n && int.TryParse(n.ToJsonString().Trim('"'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v
        : o[k] is { } f && decimal.TryParse(f.ToJsonString().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var w) ? (int)w
        : d;

    /// <summary>The rule used until the office sets its own.</summary>
    public static readonly Policy DefaultPolicy = new("08:00", 10, 3, 12);

    public sealed record Policy(string starts_at, int grace_minutes, int lates_per_day, int paid_leave_days)
    {
        /// <summary>The latest arrival that counts as on time — the doorstep plus the office's grace.</summary>
        [JsonIgnore]
        public string LateAfter
        {
            get
            {
                // TimeOnly.AddMinutes wraps at midnight, so a late start plus grace can come out
                // as an early-morning time.
                var t = TimeOnly.ParseExact(starts_at, "HH:mm", CultureInfo.InvariantCulture).AddMinutes(grace_minutes);
                return t.ToString("HH:mm", CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>A "present" with a check-in past the doorstep plus grace becomes "late"; any other choice stands as given.</summary>
    private static string StatusFor(string? checkIn, string chosen, Policy p)
    {
        // Only a chosen "present" with a check-in time is judged. A present mark with no time, and
        // every other status, passes through unchanged.
        if (checkIn is null || chosen != "present") return chosen;
        // Time() always yields a zero-padded 24-hour "HH:mm", so comparing the strings by ordinal
        // gives the same order as comparing the times. With starts_at 08:00 and a 10-minute grace,
        // LateAfter is 08:10: a check-in at 08:10 stays present and 08:11 becomes late.
        return string.CompareOrdinal(checkIn.Substring(0, 5), p.LateAfter) <= 0 ? "present" : "late";
    }

    /// <summary>A typed time as HH:mm, or null when nothing was typed.</summary>
    private static string? Time(string? v)
    {
        v = (v ?? "").Trim();
        if (v == "") return null;
        var m = System.Text.RegularExpressions.Regex.Match(v, @"^([01]?\d|2[0-3]):([0-5]\d)$");
        if (!m.Success) throw DomainError.Of("invalid", "“:value” is not a time — use 24-hour time like 08:05 or 14:30.", ("value", v));
        return int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture).ToString("00", CultureInfo.InvariantCulture) + ":" + m.Groups[2].Value;
    }

    /// <summary>The row the office marked for each person. Anyone left out of <paramref name="entries"/> is not touched — a marker filling in the rest can go one at a time.</summary>
    public async Task<int> MarkAsync(DateOnly day, IReadOnlyDictionary<Guid, Mark> entries, string source = "office")
    {
        await Auth.RequireAsync("staff.attendance");
        // Past days can still be marked, but only until their payroll month is approved (checked
        // below).
        if (day > Clock.Today()) throw new DomainError("too_early", "Attendance cannot be marked for a day that has not come yet.");
        var why = await OffDayAsync(day);
        if (why is not null) throw DomainError.Of("off_day", ":date is not a working day (:why).", ("date", StaffText.Jmy(day)), ("why", why));
        if (await LockedAsync(day)) throw DomainError.Of("locked", ":month payroll is approved, so that month’s staff attendance is closed.", ("month", StaffText.MonthYear(day)));
        var policy = await PolicyAsync();
        var onStaff = (await OnStaffAsync(day, day)).Select(s => s.id).ToHashSet();

        return await db.InTransactionAsync(async () =>
        {
            var saved = 0;
            foreach (var (staffId, entry) in entries)
            {
                var status = entry.Status ?? "";
                // An empty status means "leave this person alone", not a mark to clear.
                if (status == "") continue;
                if (!Statuses.ContainsKey(status)) throw new DomainError("invalid", "Choose present, late, half day, absent, paid leave or unpaid leave.");
                // Only people on the books on this day can be marked. Anyone else fails the whole
                // batch with a 404, and the transaction rolls back the rows already saved.
                if (!onStaff.Contains(staffId)) throw new DomainError("not_found", "That person is not on staff on this day.", 404);
                var cin = Time(entry.CheckIn);
                var cout = Time(entry.CheckOut);
                // Absent and both kinds of leave drop any typed times. This runs before the
                // check-out/check-in order check, so times sent with an away status are never
                // rejected.
                if (Away.Contains(status)) { cin = null; cout = null; }   // a day away has no times
                // An equal check-in and check-out is rejected too. Both values are zero-padded
                // HH:mm here, so the ordinal comparison is safe.
                if (cin is not null && cout is not null && string.CompareOrdinal(cout, cin) <= 0) throw new DomainError("invalid", "Check-out must be after check-in.");
                var chosen = StatusFor(cin, status, policy);
                var n = (entry.Note ?? "").Trim();
                var note = n == "" ? null : StaffText.Cut(n, 200);

                // FOR UPDATE holds this person's row for the day until the transaction ends, so
                // two markers cannot both read the old row and then both write.
                var have = await db.FirstOrDefaultAsync<MarkRow>(
                    "SELECT id, staff_id, date, status, to_char(check_in, 'HH24:MI') AS check_in, to_char(check_out, 'HH24:MI') AS check_out, source, note, marked_by, leave_request_id FROM staff_attendance WHERE staff_id = @s AND date = @d::date FOR UPDATE",
                    new { s = staffId, d = SchoolDates.P(day) });
                // An entry identical to the stored row is skipped. It is not written, not audited,
                // does not change marked_by or source, and is not counted in the returned total.
                if (have is not null && have.status == chosen && (have.check_in ?? "") == (cin ?? "") && (have.check_out ?? "") == (cout ?? "") && have.note == note) continue;
                if (have is not null)
                {
                    await db.ExecuteAsync(
                        "UPDATE staff_attendance SET status = @st, check_in = @i::time, check_out = @o::time, note = @n, source = @src, marked_by = @u, updated_at = now() WHERE id = @id",
                        new { st = chosen, i = cin, o = cout, n = note, src = source, u = db.UserId, id = have.id });
                    await new Audit(db).RecordAsync("staff_attendance.changed", "staff", staffId, null, new { date = SchoolDates.Ymd(day), from = have.status, to = chosen });
                }
                else
                {
                    await db.ExecuteAsync(
                        """
                        INSERT INTO staff_attendance (id, tenant_id, campus_id, staff_id, date, status, check_in, check_out, note, source, marked_by, created_at, updated_at)
                        VALUES (@id, @t, @c, @s, @d::date, @st, @i::time, @o::time, @n, @src, @u, now(), now())
                        """,
                        new { id = Guid.CreateVersion7(), t = db.Tenant, c = db.Campus, s = staffId, d = SchoolDates.P(day), st = chosen, i = cin, o = cout, n = note, src = source, u = db.UserId });
                }
                saved++;
            }
            return saved;
        }, System.Data.IsolationLevel.ReadCommitted);
    }

    /// <summary>Everyone not yet marked on the day, marked present — the office's one-press "the rest were here"; anyone already marked is left as they are.</summary>
    public async Task<int> MarkRestPresentAsync(DateOnly day)
    {
        await Auth.RequireAsync("staff.attendance");
        var marked = (await db.QueryAsync<Guid>("SELECT staff_id FROM staff_attendance WHERE campus_id = @c AND date = @d::date",
            new { c = db.Campus, d = SchoolDates.P(day) })).ToHashSet();
        var rest = (await OnStaffAsync(day, day)).Where(s => !marked.Contains(s.id)).ToDictionary(s => s.id, _ => new Mark("present"));
        // MarkAsync checks the permission, the off day and the lock again. When everyone is
        // already marked, the dictionary is empty and the result is 0.
        return await MarkAsync(day, rest);
    }

    /// <summary>A staff member checking themselves: arriving marks them present (late past the doorstep + grace), leaving closes the day. It trusts nobody's word — the
    /// time is the server's, and the second press must come later than the first. A day off, a closed month, or a day already
    /// marked away leaves no way in (the office corrects those). There is no going back a step to fix a mis-tap: the office can.</summary>
    public async Task<SelfChecked> SelfCheckAsync()
    {
        var me = await MeAsync() ?? throw new DomainError("not_staff", "Your login is not linked to a staff record on this campus. Ask the office to link it.", 403);
        var now = Clock.KarachiNow();
        // The day is taken from the Karachi clock, so the date used for self check-in follows that
        // time zone.
        var today = DateOnly.FromDateTime(now.DateTime);
        // These checks run before the transaction. Their failure messages tell the person why they
        // cannot check in.
        if (await OffDayAsync(today) is { } why) throw DomainError.Of("off_day", "Today is not a working day (:why).", ("why", why));
        if (await LockedAsync(today)) throw new DomainError("locked", "This month’s payroll is approved; attendance is closed.");
        var at = now.ToString("HH:mm", CultureInfo.InvariantCulture);

        return await db.InTransactionAsync(async () =>
        {
            var have = await db.FirstOrDefaultAsync<MarkRow>(
                "SELECT id, staff_id, date, status, to_char(check_in, 'HH24:MI') AS check_in, to_char(check_out, 'HH24:MI') AS check_out, source, note, marked_by, leave_request_id FROM staff_attendance WHERE staff_id = @s AND date = @d::date FOR UPDATE",
                new { s = me.id, d = SchoolDates.P(today) });
            if (have is null)
            {
                var status = StatusFor(at, "present", await PolicyAsync());
                await db.ExecuteAsync(
                    "INSERT INTO staff_attendance (id, tenant_id, campus_id, staff_id, date, status, check_in, source, marked_by, created_at, updated_at) VALUES (@id, @tn, @c, @s, @d::date, @st, @i::time, 'self', @u, now(), now())",
                    new { id = Guid.CreateVersion7(), tn = db.Tenant, c = db.Campus, s = me.id, d = SchoolDates.P(today), st = status, i = at, u = db.UserId });
                return new SelfChecked("in", at, status);
            }
            // An away mark from the office blocks self check-in; only the office can change it.
            if (Away.Contains(have.status)) throw DomainError.Of("on_leave", "The office has marked you :status today. Ask them to change it.", ("status", Statuses[have.status].ToLowerInvariant()));
            // When the office marked the day without a time, the first press only fills in
            // check-in. The status the office chose stays as it is, even past the grace.
            if (have.check_in is null)
            {
                await db.ExecuteAsync("UPDATE staff_attendance SET check_in = @i::time, updated_at = now() WHERE id = @id", new { i = at, id = have.id });
                return new SelfChecked("in", at, have.status);
            }
            // Only one check-out per day is allowed; a second press gets an error instead of
            // moving the time.
            if (have.check_out is not null) throw DomainError.Of("done", "You have already checked out today at :time.", ("time", have.check_out));
            // A check-out in the same minute as the check-in is refused, because the times have
            // minute precision and must strictly increase.
            if (string.CompareOrdinal(at, have.check_in) <= 0) throw DomainError.Of("too_soon", "You checked in at :time; check out later.", ("time", have.check_in));
            await db.ExecuteAsync("UPDATE staff_attendance SET check_out = @o::time, updated_at = now() WHERE id = @id", new { o = at, id = have.id });
            return new SelfChecked("out", at, have.status);
        }, System.Data.IsolationLevel.ReadCommitted);
    }

    public sealed record SelfChecked(string action, string time, string status);

    /// <summary>The active staff row this login is linked to on this campus — null when not a staff login.</summary>
    public async Task<Payroll.StaffRow?> MeAsync() => !db.UserId.HasValue ? null : await db.FirstOrDefaultAsync<Payroll.StaffRow>(
            """
            SELECT id, campus_id, user_id, employee_no, full_name, full_name_ur, father_name, cnic, phone, designation, department, joined_on, left_on, status,
            bank_name, account_no, basic_salary, allowances::text AS allowances, deductions::text AS deductions, deduct_tax, pf_member, ntn, biometric_pin, created_at, updated_at FROM staff WHERE campus_id = @c AND user_id = @u AND status = 'active' LIMIT 1
            """,
            new { c = db.Campus, u = db.UserId });

    /// <summary>This login's own day: the staff row, today's mark, and why today is off, if it is. Null when this login is not a staff account.</summary>
    public async Task<MyToday?> MyTodayAsync()
    {
        if (await MeAsync() is not { } me) return null;
        var today = Clock.Today();
        var mark = await db.FirstOrDefaultAsync<MarkRow>(
            "SELECT id, staff_id, date, status, to_char(check_in, 'HH24:MI') AS check_in, to_char(check_out, 'HH24:MI') AS check_out, source, note, marked_by, leave_request_id FROM staff_attendance WHERE staff_id = @s AND date = @d::date",
            new { s = me.id, d = SchoolDates.P(today) });
        var off = await OffDayAsync(today);
        return new MyToday(me, mark, off);
    }

    public sealed record MyToday(Payroll.StaffRow staff, MarkRow? mark, string? off);

    // ─── a month: the grid and the pay days ───────────────────────────────

    /// <summary>What one person's month adds up to: days by status, working days, unmarked working days, and the unpaid days the month costs,
    /// so the payroll number can be checked before anyone pays it. <c>why</c> names each
    /// cut, e.g. "3 absent", so the number does not appear out of nowhere.</summary>
    public sealed record PersonMonth(
        IReadOnlyDictionary<string, int> counts,
        int working,
        int unmarked,
        string unpaid,
        IReadOnlyList<string> why,
        int leave_left);

    /// <summary>Each person's totals for the month, for everyone on staff during it.</summary>
    public async Task<Dictionary<Guid, PersonMonth>> SummaryAsync(DateOnly month)
    {
        // Any day given is moved to the first of its month, so the span is always the whole
        // calendar month.
        month = new DateOnly(month.Year, month.Month, 1);
        var to = month.AddMonths(1).AddDays(-1);
        var policy = await PolicyAsync();
        var off = await OffDaysAsync(month);
        var today = Clock.Today();

        var marks = (await db.QueryAsync<(Guid staff_id, DateOnly date, string status)>(
            "SELECT staff_id, date, status FROM staff_attendance WHERE campus_id = @c AND date BETWEEN @f::date AND @t::date",
            new { c = db.Campus, f = SchoolDates.P(month), t = SchoolDates.P(to) })).ToLookup(m => m.staff_id);

        // Paid leave taken before this month in this year — the paid allowance is shared out in order, so a
        // person's first days of leave this month are paid, and only the spill after the allowance runs out is cut.
        var usedBefore = (await db.QueryAsync<(Guid staff_id, long n)>(
            "SELECT staff_id, count(*) AS n FROM staff_attendance WHERE campus_id = @c AND status = 'leave' AND date BETWEEN @f::date AND @t::date GROUP BY staff_id",
            new { c = db.Campus, f = SchoolDates.P(new DateOnly(month.Year, 1, 1)), t = SchoolDates.P(month.AddDays(-1)) }))
            .ToDictionary(r => r.staff_id, r => (int)r.n);

        var result = new Dictionary<Guid, PersonMonth>();
        // Each person's own join and leave dates narrow the month below.
        foreach (var s in await OnStaffAsync(month, to))
        {
            // Days they were on the books and working on — not before they joined, not after they left, not in the future.
            var from = s.joined_on > month ? s.joined_on : month;
            // Counting stops at the month end, the leaving day or today, whichever is first.
            // Someone joining after today has from later than endAt, which gives 0 working days.
            var endAt = new[] { to, s.left_on ?? to, today }.Min();
            var working = 0;
            for (var d = from; d <= endAt; d = d.AddDays(1)) if (!off.ContainsKey(d)) working++;

            var counts = Statuses.Keys.ToDictionary(k => k, _ => 0);
            // Marks on Sundays or holidays are not counted, and neither is any status outside the
            // six.
            foreach (var m in marks[s.id]) if (!off.ContainsKey(m.date) && counts.ContainsKey(m.status)) counts[m.status]++;
            var why = new List<string>();
            decimal unpaid = 0;
            if (counts["absent"] > 0) { unpaid += counts["absent"]; why.Add($"{counts["absent"]} absent"); }
            if (counts["unpaid_leave"] > 0) { unpaid += counts["unpaid_leave"]; why.Add($"{counts["unpaid_leave"]} unpaid leave"); }
            if (counts["half_day"] > 0) { unpaid += (decimal)counts["half_day"] / 2; why.Add($"{counts["half_day"]} half {(counts["half_day"] == 1 ? "day" : "days")}"); }
            // A lates_per_day of 0 switches the late cut off. The check also keeps the division
            // from dividing by zero.
            if (policy.lates_per_day > 0 && counts["late"] >= policy.lates_per_day)
            {
                // Integer division, so a remainder of lates costs nothing. 7 lates at 3 per day
                // cost 2 days, and the seventh is free.
                var whole = counts["late"] / policy.lates_per_day;
                unpaid += whole;
                why.Add($"{counts["late"]} late = {whole} {(whole == 1 ? "day" : "days")}");
            }
            // The yearly allowance minus paid leave already taken from January up to this month,
            // never below zero. With 12 allowed and 10 used before, 2 remain; 3 leave days this
            // month then cut 1, and leave_left is 0.
            var allowed = Math.Max(0, policy.paid_leave_days - usedBefore.GetValueOrDefault(s.id));
            if (counts["leave"] > allowed)
            {
                var over = counts["leave"] - allowed;
                unpaid += over;
                why.Add($"{over} leave over the yearly allowance");
            }
            var markedDays = counts.Values.Sum();
            // The figure is rounded to one decimal and loses a trailing ".0". 2 absent plus 1 half
            // day gives 2.5, shown "2.5"; 3 absent gives "3.0", shown "3".
            var u = Math.Round(unpaid, 1, MidpointRounding.AwayFromZero).ToString("0.0", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
            // markedDays covers every mark in the month, including days beyond endAt, so unmarked
            // is held at zero rather than allowed to go negative.
            result[s.id] = new PersonMonth(counts, working, Math.Max(0, working - markedDays), u == "" ? "0" : u, why, Math.Max(0, allowed - counts["leave"]));
        }
        return result;
    }

    public sealed record MonthPage(
        DateOnly month,
        IReadOnlyDictionary<string, string> off,
        IReadOnlyDictionary<Guid, Dictionary<int, string>> grid,
        IReadOnlyDictionary<Guid, PersonMonth> summary,
        Policy policy,
        bool locked,
        IReadOnlyList<StaffRef> staff);

    public async Task<MonthPage> MonthAsync(DateOnly month)
    {
        await Auth.RequireAsync("staff.attendance");
        month = new DateOnly(month.Year, month.Month, 1);
        var to = month.AddMonths(1).AddDays(-1);

        var grid = new Dictionary<Guid, Dictionary<int, string>>();
        foreach (var m in await db.QueryAsync<(Guid staff_id, DateOnly date, string status)>(
            "SELECT staff_id, date, status FROM staff_attendance WHERE campus_id = @c AND date BETWEEN @f::date AND @t::date",
            new { c = db.Campus, f = SchoolDates.P(month), t = SchoolDates.P(to) }))
        {
            // Grid rows are keyed by day of month. People with no marks have no row at all.
            if (!grid.TryGetValue(m.staff_id, out var row)) grid[m.staff_id] = row = new Dictionary<int, string>();
            row[m.date.Day] = m.status;
        }
        var summary = await SummaryAsync(month);
        return new MonthPage(month,
            (await OffDaysAsync(month)).OrderBy(o => o.Key).ToDictionary(o => SchoolDates.Ymd(o.Key), o => o.Value),
            grid, summary, await PolicyAsync(), await LockedAsync(month), await OnStaffAsync(month, to));
    }
}
