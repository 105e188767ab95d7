using System.Text.Json.Serialization;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Licensing;

namespace DraraRix.Core.Fees;

/// <summary>Monthly dues and the monthly billing run.
///
/// Assessment lives in FeeAssessment; this page wraps it so the school is not
/// left typing the period by hand. "Raise dues" inserts the month's charges for
/// the current session; "Issue challans" builds one challan per student in a
/// section who has dues due, leaving out dues already on an open challan and
/// balances too small to be worth a bank visit.</summary>
public sealed class MonthlyBilling
{
    private readonly CampusSession db;

    private const string ChallanListSql =
        @"SELECT c.id, c.challan_no, c.issued_on, c.due_on, c.valid_until, c.amount_due, c.late_fee, c.status, c.closed_reason, c.snapshot_id, c.family_id,
       s.id AS student_id, s.full_name, s.admission_no, s.full_name_ur, fam.family_code, p.receipt_no, p.amount AS paid, p.posting_date
FROM challans c JOIN students s ON s.id = c.student_id LEFT JOIN families fam ON fam.id = s.family_id
LEFT JOIN LATERAL (SELECT receipt_no, amount, posting_date FROM payments WHERE challan_id = c.id AND kind = 'payment' ORDER BY posted_at LIMIT 1) p ON true";

    public MonthlyBilling(CampusSession db) => this.db = db;

    /// <summary>The run's view of a month, as typed. HTML month inputs are
    /// "yyyy-MM"; anything else falls back to the current month rather than
    /// erroring, so a bookmarked URL still loads.</summary>
    public static DateOnly Month(string? ym)
    {
        // The length check and the pattern both allow only four digits, a dash and months 01 to
        // 12, so the int.Parse calls below cannot fail.
        if (ym is not null && ym.Length == 7
            && System.Text.RegularExpressions.Regex.IsMatch(ym, @"^\d{4}-(0[1-9]|1[0-2])$"))
        {
            return new DateOnly(int.Parse(ym[..4], System.Globalization.CultureInfo.InvariantCulture),
                int.Parse(ym[5..], System.Globalization.CultureInfo.InvariantCulture), 1);
        }

        // The fallback takes the first of the current month, so the result is always a month's
        // first day.
        var t = Clock.Today();
        return new DateOnly(t.Year, t.Month, 1);
    }

    public sealed record SectionRow(Guid Id, string Class, string Section,
        int Students, decimal PerStudent, decimal Expected,
        int RaisedStudents, decimal Raised, decimal Concession,
        int OnChallan, decimal Paid, int ToIssue);

    public sealed record Totals(int Students, decimal Expected, decimal Raised,
        decimal Concession, int RaisedStudents, int OnChallan, decimal Paid);

    public sealed record Overview(
        DateOnly Month, IReadOnlyList<SectionRow> Rows, Totals Totals,
        bool CanRaise, bool CanIssue,
        IReadOnlyList<DateOnly> Months, DateOnly DefaultDue, DateOnly DefaultValid,
        decimal DefaultLate);

    public async Task<Overview> OverviewAsync(DateOnly month)
    {
        var auth = new Authorizer(db);
        await auth.RequireAsync("fees.view");
        var campus = db.Campus;
        var m = month.ToDateTime(TimeOnly.MinValue);
        // end is the month's last day. Enrollment is counted up to it, so a student joining
        // mid-month is counted.
        var end = month.AddMonths(1).AddDays(-1).ToDateTime(TimeOnly.MinValue);

        var sections = await db.QueryAsync<SectionDb>(
            @"SELECT s.id, s.name, s.class_id, s.session_id, c.name AS class_name FROM sections s
JOIN school_classes c ON c.id = s.class_id JOIN academic_sessions a ON a.id = s.session_id AND a.is_current = true
WHERE s.campus_id = @c ORDER BY c.level_order, s.name", new { c = campus });

        // Who is enrolled by the end of the month.
        var students = (await db.QueryAsync<Count>(
                @"SELECT section_id, count(*) AS n FROM enrollments WHERE campus_id = @c AND status = 'active' AND starts_on <= @end::date GROUP BY section_id", new { c = campus, end }))
            .ToDictionary(r => r.section_id, r => (int)r.n);

        // What the plan says each student should pay, per session and class.
        var plans = (await db.QueryAsync<PlanTotal>(
                @"SELECT session_id, class_id, sum(amount) AS total FROM fee_plans
WHERE campus_id = @c AND frequency = 'monthly' AND effective_from <= @m::date AND (effective_to IS NULL OR effective_to >= @m::date)
GROUP BY session_id, class_id", new { c = campus, m }))
            .ToDictionary(r => (r.session_id, r.class_id), r => r.total);

        // Net is the amount after concession. Only assessment-sourced active charges count as
        // raised, so manual charges are not in Raised.
        var raised = (await db.QueryAsync<RaisedDb>(
                @"SELECT e.section_id, count(DISTINCT fc.student_id) AS students, sum(fc.amount - fc.concession_amount) AS net, sum(fc.concession_amount) AS concession
FROM fee_charges fc JOIN enrollments e ON e.student_id = fc.student_id AND e.status = 'active'
WHERE fc.campus_id = @c AND fc.period_month = @m::date AND fc.status = 'active' AND fc.source = 'assessment'
GROUP BY e.section_id", new { c = campus, m }))
            .ToDictionary(r => r.section_id);

        // Challans that are superseded, expired or confirmed still count as on challan. Only
        // cancelled ones are excluded.
        var onChallan = (await db.QueryAsync<Count>(
                @"SELECT e.section_id, count(DISTINCT fc.student_id) AS n
FROM challan_lines cl JOIN challans ch ON ch.id = cl.challan_id JOIN fee_charges fc ON fc.id = cl.fee_charge_id
JOIN enrollments e ON e.student_id = fc.student_id AND e.status = 'active'
WHERE fc.campus_id = @c AND fc.period_month = @m::date AND ch.status <> 'cancelled'
GROUP BY e.section_id", new { c = campus, m }))
            .ToDictionary(r => r.section_id, r => (int)r.n);

        // Paid sums the allocations against every active charge of the month, whatever its source.
        // It can therefore include charges that Raised leaves out.
        var paid = (await db.QueryAsync<PaidDb>(
                @"SELECT e.section_id, coalesce(sum(pa.amt), 0) AS paid
FROM fee_charges fc JOIN enrollments e ON e.student_id = fc.student_id AND e.status = 'active'
LEFT JOIN (SELECT fee_charge_id, sum(amount) AS amt FROM payment_allocations GROUP BY fee_charge_id) pa ON pa.fee_charge_id = fc.id
WHERE fc.campus_id = @c AND fc.period_month = @m::date AND fc.status = 'active'
GROUP BY e.section_id", new { c = campus, m }))
            .ToDictionary(r => r.section_id, r => r.paid);

        // How many students each section's issue run would bill (IssueForSectionAsync's
        // own selection, so the number shown is what pressing the button does).
        var members = await SectionStudentsAsync(sections.Select(s => s.id).ToArray());
        // A student with more than one active enrollment in these sections is counted once, under
        // the first section returned, so the issue count is not doubled.
        var sectionOf = members.GroupBy(e => e.student_id).ToDictionary(g => g.Key, g => g.First().section_id);
        // This runs the same PlanAsync selection as IssueForSectionAsync, so ToIssue matches what
        // the button would issue on the same day.
        var toIssue = (await PlanAsync(sectionOf.Keys.ToList()))
            .Where(p => p.Outcome == Outcome.Issue)
            .GroupBy(p => sectionOf[p.StudentId])
            .ToDictionary(g => g.Key, g => g.Count());

        var rows = sections.Select(s =>
        {
            var n = students.GetValueOrDefault(s.id);
            var perStudent = Money.Of(plans.GetValueOrDefault((s.session_id, s.class_id)));
            var r = raised.GetValueOrDefault(s.id);
            return new SectionRow(s.id, s.class_name, s.name, n, perStudent, Money.Of(perStudent * n),
                (int)(r?.students ?? 0), Money.Of(r?.net ?? 0), Money.Of(r?.concession ?? 0),
                onChallan.GetValueOrDefault(s.id), Money.Of(paid.GetValueOrDefault(s.id)), toIssue.GetValueOrDefault(s.id));
        }).Where(r => r.Students > 0).ToList();

        var totals = new Totals(rows.Sum(r => r.Students), rows.Sum(r => r.Expected),
            rows.Sum(r => r.Raised), rows.Sum(r => r.Concession),
            rows.Sum(r => r.RaisedStudents), rows.Sum(r => r.OnChallan), rows.Sum(r => r.Paid));

        // The plan's due day in the month; a week from today if that has passed.
        var today = Clock.Today();
        var thisMonth = new DateOnly(today.Year, today.Month, 1);
        // With no monthly plan, or a null due_day, the due day defaults to the 10th. Only one plan
        // row is read, so campuses whose plans differ get one of them.
        var dueDay = await db.ScalarAsync<int?>(
            @"SELECT due_day FROM fee_plans WHERE campus_id = @c AND frequency = 'monthly' LIMIT 1", new { c = campus }) ?? 10;
        // The due day is clamped to the month's length. For example, a due day of 31 gives 28
        // February in 2025, not a date in March.
        var due = month.AddDays(Math.Min(dueDay, DateTime.DaysInMonth(month.Year, month.Month)) - 1);
        // A computed due date already in the past would make a challan late on issue, so it moves
        // to a week from today.
        if (due < today) due = today.AddDays(7);

        return new Overview(
            month, rows, totals,
            await auth.CanAsync("fees.assess"), await auth.CanAsync("challans.issue"),
            // Three months back through next month.
            Enumerable.Range(-3, 5).Select(i => thisMonth.AddMonths(i)).ToList(),
            due, due.AddDays(10), await new LateFees(db).ChallanLateFeeAsync());
    }

    private sealed record SectionDb(Guid id, string name, Guid class_id, Guid session_id, string class_name);
    private sealed record Count(Guid section_id, long n);
    private sealed record PlanTotal(Guid session_id, Guid class_id, decimal total);
    private sealed record RaisedDb(Guid section_id, long students, decimal net, decimal concession);
    private sealed record PaidDb(Guid section_id, decimal paid);

    /// <summary>Assess every monthly class-based charge for the month, in the
    /// current session. A month more than one ahead, or outside the current
    /// session's dates, is refused.</summary>
    public async Task<int> RaiseAsync(DateOnly month)
    {
        await new Authorizer(db).RequireAsync("fees.assess");
        await LicenceGuard.RequireWritableAsync(db, "fees.raise");
        // The month is normalised to its first day. Both the session check and the assessment use
        // that day.
        month = new DateOnly(month.Year, month.Month, 1);
        var today = Clock.Today();
        // Only the current or the next calendar month may be raised. Past months are allowed here,
        // but they are still bound by the session range below.
        if (month > new DateOnly(today.Year, today.Month, 1).AddMonths(1))
            throw new DomainError("too_early",
                "Dues can be raised for this month or next month, not further ahead.");

        var s = await db.FirstOrDefaultAsync<(DateOnly, DateOnly)?>(
            @"SELECT starts_on, ends_on FROM academic_sessions WHERE campus_id = @c AND is_current = true LIMIT 1",
            new { c = db.Campus });
        // Month is the first day of the month. A session that starts mid-month therefore refuses
        // that month, while a session ending mid-month still allows it.
        if (s is null || month < s.Value.Item1 || month > s.Value.Item2)
            throw new DomainError("outside_session", "That month is outside the current academic session.");

        var n = await new FeeAssessment(db).MonthAsync(month);
        // The audit record is written in its own transaction after assessment has finished. It is
        // not part of the assessment's writes.
        await db.InTransactionAsync(() =>
            new Audit(db).RecordAsync("fees.month_raised", "campus", db.Campus,
                null, new { month = month.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture), n }));
        return n;
    }

    public sealed record Batch(IReadOnlyList<Guid> Issued, IReadOnlyList<Guid> Snapshots,
        int SkippedOpen, int NothingDue, int TooSmall, decimal Total);

    private sealed record Member(Guid section_id, Guid student_id);

    private sealed record Planned(Guid StudentId, Outcome Outcome, List<Guid> Dues);

    /// <summary>Issue one challan per student in the section who has dues due.
    ///
    /// Selection is by roll number order, one challan per student. A student
    /// whose unbilled dues come to less than <see cref="MinChallan"/> is left
    /// off, and so is a student whose dues are all on an open challan already.</summary>
    public async Task<Batch> IssueForSectionAsync(Guid sectionId,
        DateOnly? dueOn, DateOnly? validUntil, decimal lateFee = 0m)
    {
        await new Authorizer(db).RequireAsync("challans.issue");
        await LicenceGuard.RequireWritableAsync(db, "challan.batch");

        // Both dates are required even though they are nullable in the signature. A missing one is
        // reported as invalid, not defaulted.
        if (dueOn is not { } dueDate || validUntil is not { } validDate)
            throw new DomainError("invalid", "Choose the due date and the last date the bank may accept the challan.");
        if (validDate < dueDate || lateFee < 0m)
            throw new DomainError("invalid", "The challan must stay valid until at least its due date, and the late fee cannot be negative.");
        // The section must belong to this campus. Otherwise another campus's section id is
        // reported as not found.
        var sec = await db.ScalarAsync<Guid?>(
            "SELECT id FROM sections WHERE campus_id = @c AND id = @id", new { c = db.Campus, id = sectionId });
        if (sec is null) throw DomainError.NotFound("That section was not found.");

        var studentIds = (await SectionStudentsAsync([sec.Value])).Select(e => e.student_id).ToList();
        var issued = new List<Guid>();
        var snaps = new List<Guid>();
        decimal total = 0m;
        var chSvc = new ChallanService(db);
        var planned = await PlanAsync(studentIds);
        foreach (var p in planned.Where(p => p.Outcome == Outcome.Issue))
        {
            // Challans are issued one by one in roll-number order. A failure partway leaves the
            // earlier challans issued, and no Batch is returned for them.
            var c = await chSvc.IssueAsync(p.StudentId, dueDate, validDate, p.Dues, lateFee: Money.Of(lateFee));
            issued.Add(c.id);
            if (c.snapshot_id is { } sid) snaps.Add(sid);
            // Total is the sum of the amounts the issued challans report, not of the planned
            // balances.
            total += c.amount_due;
        }
        return new Batch(issued, snaps,
            planned.Count(p => p.Outcome == Outcome.SkippedOpen),
            planned.Count(p => p.Outcome == Outcome.NothingDue),
            planned.Count(p => p.Outcome == Outcome.TooSmall),
            total);
    }

    private enum Outcome { Issue, NothingDue, SkippedOpen, TooSmall }

    /// <summary>The smallest balance worth a challan.</summary>
    /// <remarks>MinChallan is Pakistani paper-and-printing economics: a Re. 1
    /// challan is not worth a branch visit, so small balances wait.</remarks>
    public const decimal MinChallan = 100m;

    private async Task<List<Member>> SectionStudentsAsync(Guid[] sectionIds)
    {
        // An empty array would otherwise send an ANY query with no ids, so it returns early.
        if (sectionIds.Length == 0) return [];
        return (await db.QueryAsync<Member>(
            @"SELECT e.section_id, e.student_id FROM enrollments e JOIN students s ON s.id = e.student_id
WHERE e.section_id = ANY(@secs) AND e.status = 'active' ORDER BY e.roll_no, s.full_name", new { secs = sectionIds })).ToList();
    }

    /// <summary>Each student's dues and whether we may issue, with no
    /// per-student round trip — a class can be two hundred students.</summary>
    private async Task<List<Planned>> PlanAsync(List<Guid> studentIds)
    {
        // An empty student list returns early and skips the ledger and challan queries.
        if (studentIds.Count == 0) return [];
        var dues = (await new Ledger(db).DuesAsync(studentIds, true))
            .GroupBy(d => d.student_id).ToDictionary(g => g.Key, g => g.ToList());

        // A due already on an issued challan whose valid window has not closed
        // is not billed again. An expired challan stops blocking — its bank
        // counter is shut, so the family needs a fresh one.
        var onOpen = (await db.QueryAsync<Guid>(
                @"SELECT cl.fee_charge_id FROM challan_lines cl JOIN challans ch ON ch.id = cl.challan_id JOIN fee_charges fc ON fc.id = cl.fee_charge_id
WHERE ch.status = 'issued' AND ch.valid_until >= @today::date AND fc.student_id = ANY(@ids)",
                new { today = Clock.Today().ToDateTime(TimeOnly.MinValue), ids = studentIds.ToArray() }))
            .ToHashSet();

        return studentIds.Select(sid =>
        {
            var all = dues.GetValueOrDefault(sid) ?? [];
            var clean = all.Where(d => !onOpen.Contains(d.id)).ToList();
            // The order of the checks matters. No dues at all is NothingDue. Dues that all sit on
            // open challans are SkippedOpen. Only the leftover balance is measured against
            // MinChallan. For example, 60 plus 30 unbilled comes to 90, which is TooSmall, even if
            // a further 500 is already on an open challan.
            var outcome = all.Count == 0 ? Outcome.NothingDue
                : clean.Count == 0 ? Outcome.SkippedOpen
                : clean.Sum(d => d.balance) < MinChallan ? Outcome.TooSmall
                : Outcome.Issue;
            // Only an Issue outcome carries due ids, so the issue loop never bills a due that is
            // on an open challan or was judged too small.
            return new Planned(sid, outcome, outcome == Outcome.Issue ? clean.Select(d => d.id).ToList() : []);
        }).ToList();
    }

    /// <summary>The frozen snapshots of every live challan the section holds for
    /// that month — the print run. A second issue therefore returns both bills.</summary>
    public async Task<IReadOnlyList<Guid>> SectionSnapshotsAsync(Guid sectionId, DateOnly month)
    {
        await new Authorizer(db).RequireAsync("fees.view");
        // Only challans with a snapshot are returned. A challan with any line in the month
        // qualifies, even if it also carries other months' dues.
        return (await db.QueryAsync<Guid>(
            @"SELECT ch.snapshot_id FROM challans ch JOIN enrollments e ON e.student_id = ch.student_id AND e.status = 'active'
WHERE e.section_id = @sec AND ch.campus_id = @c AND ch.status <> 'cancelled' AND ch.snapshot_id IS NOT NULL
  AND EXISTS (SELECT 1 FROM challan_lines cl JOIN fee_charges fc ON fc.id = cl.fee_charge_id WHERE cl.challan_id = ch.id AND fc.period_month = @m::date)
ORDER BY e.roll_no, ch.challan_no",
            new { sec = sectionId, c = db.Campus, m = new DateOnly(month.Year, month.Month, 1).ToDateTime(TimeOnly.MinValue) })).ToList();
    }

    /// <summary>A challan's state as the accounts desk reads it: confirmed,
    /// cancelled, replaced (superseded by a later issue), expired (its valid
    /// window has closed), or open.</summary>
    private static string State(ChallanListRow r, DateOnly today) => r.status switch
    {
        "confirmed" => "confirmed",
        "cancelled" => "cancelled",
        "superseded" => "replaced",
        _ => r.valid_until < today ? "expired" : "open",
    };

    /// <summary>Challans dated within [from, to] — the accounts office finds
    /// "the challans issued in May" without knowing which month it was raised
    /// against, which is not always the month it was printed in.
    ///
    /// <c>q</c> narrows within the period (<see cref="ListSearch"/>): challan
    /// number, student, admission number, family code, receipt number.</summary>
    public async Task<ChallanReport> ChallansAsync(DateOnly from, DateOnly to, string? q = null,
        PageRequest? request = null)
    {
        await new Authorizer(db).RequireAsync("reports.finance");
        // Equal from and to are allowed and cover a single day, because BETWEEN includes both
        // ends.
        if (to < from) throw new DomainError("bad_range", "The end date is before the start date.");
        var today = Clock.Today();
        var rows = (await db.QueryAsync<ChallanListRow>(
                ChallanListSql + " WHERE c.campus_id = @c AND c.issued_on BETWEEN @f::date AND @t::date ORDER BY c.issued_on, c.challan_no",
                new { c = db.Campus, f = from.ToDateTime(TimeOnly.MinValue), t = to.ToDateTime(TimeOnly.MinValue) })).ToList();

        foreach (var r in rows) r.state = State(r, today);

        // Every state gets an entry, even at zero, so the page can read each key without a
        // missing-key check. Totals and the summary figures use the whole period, not the searched
        // page.
        var totals = new[] { "confirmed", "open", "expired", "cancelled", "replaced" }.ToDictionary(k => k, k =>
        {
            var x = rows.Where(r => r.state == k).ToList();
            return new StateTotal(x.Count, x.Sum(r => r.amount_due));
        });
        // "Days to clear": from the day a challan was issued to the bank's
        // posting date, over the challans that were paid.
        var cleared = rows.Where(r => r.paid is not null).ToList();
        // When nothing has cleared, the average is null rather than zero. For example, clearing
        // times of 3 and 4 days average to 3.5.
        var avgDays = cleared.Count > 0
            ? Math.Round(cleared.Average(r => (double)r.posting_date!.Value.DayNumber - r.issued_on.DayNumber), 1, MidpointRounding.AwayFromZero)
            : (double?)null;
        var search = ListSearch.Parse(q);
        var searched = rows.Where(r => search.Matches([r.full_name, r.full_name_ur],
            [r.challan_no, r.admission_no, r.family_code, r.receipt_no]));

        var list = searched.Slice(request ?? PageRequest.All);

        return new ChallanReport(from, to, list, totals,
            new StateTotal(rows.Count, rows.Sum(r => r.amount_due)), rows.Sum(r => r.paid ?? 0),
            avgDays, rows.Count(r => r.posting_date is { } d && d <= r.due_on));
    }

    /// <summary>Every challan a student holds, open ones first, then newest first —
    /// including a family join challan, which names them by a fee line rather than the header.</summary>
    public async Task<IReadOnlyList<ChallanListRow>> StudentChallansAsync(Guid studentId)
    {
        await new Authorizer(db).RequireAsync("fees.view");
        // This check turns another campus's student into a not-found error instead of an empty
        // list.
        if (!await db.ScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM students WHERE id = @id AND campus_id = @c)",
                new { id = studentId, c = db.Campus }))
            throw DomainError.NotFound("That student is not on this campus.");
        var today = Clock.Today();
        var rows = (await db.QueryAsync<ChallanListRow>(
                ChallanListSql + " WHERE (c.student_id = @student OR EXISTS (SELECT 1 FROM challan_lines cl JOIN fee_charges fc ON fc.id = cl.fee_charge_id WHERE cl.challan_id = c.id AND fc.student_id = @student)) AND c.campus_id = @c ORDER BY c.status = 'issued' DESC, c.issued_on DESC, c.challan_no DESC",
                new { student = studentId, c = db.Campus })).ToList();
        foreach (var r in rows) r.state = State(r, today);
        return rows;
    }

    public sealed class ChallanListRow
    {
        public Guid id { get; set; }
        public string challan_no { get; set; } = "";
        public string status { get; set; } = "";
        public DateOnly issued_on { get; set; }
        public DateOnly due_on { get; set; }
        public DateOnly valid_until { get; set; }
        public decimal amount_due { get; set; }
        public decimal late_fee { get; set; }
        public string? closed_reason { get; set; }
        public Guid? snapshot_id { get; set; }
        public Guid? family_id { get; set; }
        public Guid student_id { get; set; }
        public string full_name { get; set; } = "";
        public string? full_name_ur { get; set; }
        public string admission_no { get; set; } = "";
        public string? family_code { get; set; }
        public string? receipt_no { get; set; }
        public decimal? paid { get; set; }
        public DateOnly? posting_date { get; set; }
        public string state { get; set; } = "";
    }

    public sealed record StateTotal(int N, decimal Amount);

    /// <remarks><c>List</c> is the searched page that is shown and <c>Rows</c>
    /// its items; the figures cover the whole period.</remarks>
    public sealed record ChallanReport(DateOnly From, DateOnly To, Paged<ChallanListRow> List,
        IReadOnlyDictionary<string, StateTotal> Totals, StateTotal Issued, decimal Paid,
        double? AvgDays, int OnTime)
    {
        /// <summary>
        /// Rows only mirrors List.Items, so it is kept out of the JSON to avoid sending the page
        /// twice.
        /// </summary>
        [JsonIgnore]
        public IReadOnlyList<ChallanListRow> Rows => List.Items;
    }
}
