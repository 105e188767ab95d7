using System.Text.Json;
using DraraRix.Core.Access;
using DraraRix.Core.Accounts;
using DraraRix.Core.Academics;
using DraraRix.Core.Data;
using DraraRix.Core.Onboarding;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Reports;

/// <summary>
/// The owner's morning page.
///
/// Every report under this one is a fixed grid: the user names the reading they want and the room
/// reads it back. This is the opposite shape. The school writes a plain sentence about what needs
/// the owner's attention today, a thirty-day fee trend is drawn beside it, and the strength of each
/// class and the latest activity follow.
///
/// What appears is decided by <see cref="Authorizer.CanAsync"/> against the SAME matrix the rest of
/// the product uses, so the briefing, the sidebar and the action's own guard cannot disagree.
/// <para>
/// An alert is a number and a route to the room that resolves it; the figures are computed in SQL
/// and only the count crosses into this assembly.
/// </para>
/// </summary>
public sealed partial class OwnerBriefing
{
    public sealed record Alert(string Tone, string Icon, string Title, string Detail, string? Route,
        Guid? RouteId, string Template, IReadOnlyDictionary<string, string> Args);

    public sealed record Day(DateOnly Date, decimal Net, bool Weekend);

    public sealed record TrendBlock(IReadOnlyList<Day> Points, decimal Total, int Receipts,
        decimal Previous, double? Change, Day Best, double Max);

    public sealed record ClassStrength(string Name, int N, int Girls);

    public sealed record Strength(IReadOnlyList<ClassStrength> Rows, int Max, int Total, int Girls);

    public sealed record Activity(string Icon, string Tone, string Title, string Detail, string? By,
        DateTime At, string Action, Guid? StudentId);

    public sealed record Briefing(DateTimeOffset Now, string Greeting, IReadOnlyList<Alert> Attention,
        TrendBlock? Trend, Strength Strength, IReadOnlyList<Activity> Activity);

    private sealed record OpenDrawer(string name, DateTime opened_at);
    private sealed record ExamRef(Guid id, string name);

    private sealed class AuditRow
    {
        public DateTime created_at { get; set; }
        public string? details { get; set; }
        public string? subject_type { get; set; }
        public Guid? subject_id { get; set; }
        public string? by { get; set; }
        public string action { get; set; } = "";
    }

    private static readonly System.Globalization.CultureInfo En =
        System.Globalization.CultureInfo.InvariantCulture;

    private readonly CampusSession db;

    public OwnerBriefing(CampusSession db)
    {
        this.db = db;
    }

    /// <summary>
    /// What attendance looks like TODAY. Injectable so the briefing can be proven without a
    /// database; when it is null the day is read from the attendance report.
    /// </summary>
    public IReadOnlyDictionary<string, int>? AttendanceToday { get; init; }

    /// <summary>
    /// The cloud-sync ledger, injectable like <see cref="AttendanceToday"/>; when it is null the
    /// summary is read from the sync status. Only ever read when the signed-in person may manage sync.
    /// </summary>
    public SyncStatus.Summary? Sync { get; init; }

    public async Task<Briefing> BuildAsync()
    {
        var now = Clock.KarachiNow();
        var canSee = new Authorizer(db);
        var finance = await canSee.CanAsync("reports.finance");
        var greeting = now.Hour < 12 ? "Good morning" : now.Hour < 17 ? "Good afternoon" : "Good evening";

        var attention = await AttentionAsync(now, finance);
        var trend = finance ? await TrendAsync(now) : null;
        var strength = await StrengthAsync();
        var activity = await ActivityAsync(finance);

        return new Briefing(now, greeting, attention, trend, strength, activity);
    }

    /// <summary>
    /// The sentences, most urgent first. Counts change by the hour, so they are read here at
    /// request time.
    /// </summary>
    private async Task<List<Alert>> AttentionAsync(DateTimeOffset now, bool finance)
    {
        var alerts = new List<Alert>();
        var canSee = new Authorizer(db);

        if (await canSee.CanAsync("reports.attendance"))
        {
            // The keys `missing`, `draft` and `due` are read by indexer. An injected dictionary
            // must hold all three, or a KeyNotFoundException is thrown.
            var today = AttendanceToday ?? (await new AttendanceReport(db).DayAsync(now.DateTime)).totals;
            // `draft` folds into the same ask: a register saved as draft has not been submitted yet.
            if (today["missing"] + today["draft"] > 0)
            {
                alerts.Add(Counted("amber", "ph-clipboard-text", "app.attendance.today",
                    today["missing"] + today["draft"],
                    ":n attendance register not submitted", ":n attendance registers not submitted",
                    $"{today["missing"]} not started · {today["draft"]} saved as draft · of {today["due"]} due so far"));
            }
        }

        if (await canSee.CanAsync("attendance.correct"))
        {
            var pending = await db.ScalarAsync<int>(
                "SELECT count(*)::int FROM attendance_corrections WHERE campus_id = @c AND status = 'pending'",
                new { c = db.Campus });
            if (pending > 0)
            {
                alerts.Add(Counted("brand", "ph-pencil-simple-line", "app.attendance.corrections", pending,
                    ":n attendance correction is waiting for you", ":n attendance corrections are waiting for you",
                    "Teachers asked to change a submitted register — approve or return with a note"));
            }
        }

        if (finance)
        {
            var dues = await new DefaultersReport(db).RunAsync(
                asOf: DateOnly.FromDateTime(now.DateTime));
            // Counts students with any amount in the over-90-day bucket. The amber line below is
            // used only when no student has one, so a school gets one defaulters alert, never two.
            var over90Days = dues.Rows.Count(r => r.Buckets["d90p"] > 0);
            if (over90Days > 0)
            {
                alerts.Add(Counted("red", "ph-warning-octagon", "app.reports.defaulters", over90Days,
                    ":n student owes fees older than 90 days", ":n students owe fees older than 90 days",
                    $"{Money.Format(dues.Totals["d90p"], true)} over 90 days · {Money.Format(dues.Totals["overdue"], true)} overdue in total"));
            }
            else if (dues.Count > 0)
            {
                alerts.Add(Counted("amber", "ph-hourglass-medium", "app.reports.defaulters", dues.Count,
                    ":n student has overdue fees", ":n students have overdue fees",
                    $"{Money.Format(dues.Totals["overdue"], true)} overdue, none older than 90 days"));
            }
        }

        // The table has to EXIST before it can be asked about: a school that has never opened
        // Accounts must not meet a question that only makes sense in a school that has.
        if (await canSee.CanAsync("accounts.view")
            && await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM account_budgets WHERE campus_id = @c AND fy = @fy)",
                new { c = db.Campus, fy = Budgets.FyOf(DateOnly.FromDateTime(now.DateTime)) })
            && (await new Budgets(db).OverBudgetAsync()) is { Count: > 0 } over)
        {
            alerts.Add(Counted("amber", "ph-target", "app.accounts.budget", over.Count,
                ":n expense head is over its budget for the year", ":n expense heads are over their budget for the year",
                string.Join(" · ", over.Take(3).Select(r => $"{r.name} {r.used?.ToString(En)}%"))));
        }

        // An open drawer carried from an earlier day is the one that needs a person. `opened_at` is
        // stored UTC; the campus clock is Asia/Karachi, so the comparison is made in those terms.
        if (await canSee.CanAsync("cashier.close") || finance)
        {
            // Start of today on the Karachi clock, converted to UTC so it compares directly with
            // the UTC `opened_at`. A drawer opened before this instant belongs to an earlier
            // campus day; one opened this morning is not listed.
            var sod = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(now.Date, DateTimeKind.Unspecified), Clock.Karachi);
            var open = (await db.QueryAsync<OpenDrawer>(
                @"SELECT u.name, c.opened_at FROM cashier_sessions c JOIN users u ON u.id = c.user_id
WHERE c.campus_id = @c AND c.status = 'open' AND c.opened_at < @sod ORDER BY c.opened_at",
                new { c = db.Campus, sod })).ToList();
            if (open.Count > 0)
            {
                alerts.Add(Counted("red", "ph-vault", "app.cashier", open.Count,
                    ":n cash drawer left open from an earlier day", ":n cash drawers left open from an earlier day",
                    string.Join(" · ", open.Select(o => o.name + " since " + TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(o.opened_at, DateTimeKind.Utc), Clock.Karachi).ToString("dd MMM", En)))));
            }
        }

        // One line for the whole queue, which is where both people look: the marks "to approve" and
        // the marks "to publish". A per-paper line would turn a school with a full unit test into a
        // wall; the count is the question, the queue answers it.
        if (await canSee.CanAsync("results.approve") || await canSee.CanAsync("results.publish"))
        {
            var submitted = await db.ScalarAsync<int>(
                "SELECT count(*)::int FROM exam_papers p JOIN exams x ON x.id = p.exam_id WHERE x.campus_id = @c AND p.status = 'submitted'",
                new { c = db.Campus });
            if (submitted > 0)
            {
                alerts.Add(Counted("brand", "ph-seal-check", "app.exams", submitted,
                    ":n marks paper is waiting for your approval", ":n marks papers are waiting for your approval",
                    "Submitted by teachers · approve or return with a note"));
            }

            // One line per unpublished exam whose every paper is approved.
            foreach (var x in await db.QueryAsync<ExamRef>(
                @"SELECT x.id, x.name FROM exams x WHERE x.campus_id = @c AND x.published_version = 0
  AND EXISTS (SELECT 1 FROM exam_papers p WHERE p.exam_id = x.id)
  AND NOT EXISTS (SELECT 1 FROM exam_papers p WHERE p.exam_id = x.id AND p.status <> 'approved')", new { c = db.Campus }))
            {
                alerts.Add(A("teal", "ph-megaphone", "app.exams.show", x.id,
                    "Every paper is approved · families see results only after you publish",
                    ":exam is ready to publish", ("exam", x.name)));
            }
        }

        if (await canSee.CanAsync("timetable.edit"))
        {
            var drafts = await db.ScalarAsync<int>(
                "SELECT count(*)::int FROM timetables WHERE campus_id = @c AND status = 'draft'", new { c = db.Campus });
            if (drafts > 0)
            {
                alerts.Add(Counted("ink", "ph-calendar-dots", "app.timetable", drafts,
                    ":n timetable draft not published", ":n timetable drafts not published",
                    "Nobody sees a draft until it is checked and published"));
            }
        }

        if (await canSee.CanAsync("students.edit"))
        {
            var orphans = await db.ScalarAsync<int>(
                @"SELECT count(*)::int FROM students s WHERE s.campus_id = @c AND s.status = 'active'
  AND NOT EXISTS (SELECT 1 FROM guardian_student gs WHERE gs.student_id = s.id AND gs.revoked_at IS NULL)", new { c = db.Campus });
            if (orphans > 0)
            {
                alerts.Add(Counted("ink", "ph-link-break", "app.students", orphans,
                    ":n active student with no linked guardian", ":n active students with no linked guardian",
                    "Families can only see a child after an explicit link"));
            }
        }

        if (await canSee.CanAsync("settings.manage"))
        {
            var state = await new SubscriptionStatus(db).StatusAsync();
            // Only the first invoice with status issued is reported, even when more than one is
            // outstanding.
            var due = state.Invoices.FirstOrDefault(i => i.Status == "issued");
            // Only one subscription alert is shown. An expired trial outranks a trial close to
            // ending, and both outrank an unpaid invoice.
            if (state.State == "trial_expired")
            {
                alerts.Add(A("red", "ph-crown-simple", "app.subscription", null,
                    "Fees and records keep working — choose a plan to admit new students",
                    "The free trial has ended"));
            }
            else if (state.State == "trial" && state.TrialDaysLeft is { } d and <= 5)
            {
                alerts.Add(Counted("amber", "ph-crown-simple", "app.subscription", d,
                    ":n day left in the free trial", ":n days left in the free trial",
                    "Choose a plan to keep admitting students"));
            }
            else if (due is not null)
            {
                alerts.Add(A("amber", "ph-receipt", "app.subscription", null,
                    "Rs " + Math.Round(due.Amount, 0, MidpointRounding.AwayFromZero).ToString("#,0", En)
                        + " by " + due.DueOn.ToString("dd MMM", En) + " — enter the bank reference when paid",
                    "DraraRix invoice :number is due", ("number", due.Number!)));
            }
        }

        // The reading is the same ledger the sync pages draw, so the sentence and the page point to
        // one fact. A campus that has never connected is listed as well as one that is retrying.
        if (await canSee.CanAsync("sync.manage"))
        {
            // An injected summary takes the place of the database read completely.
            var sy = Sync ?? await new SyncStatus(db).SummaryAsync();
            if (sy.State is "retrying" or "never_synced")
            {
                alerts.Add(A("amber", "ph-cloud-slash", "app.sync", null,
                    sy.Pending.ToString("#,0", En) + (sy.Pending == 1 ? " change safely held on campus · nothing is lost" : " changes safely held on campus · nothing is lost"),
                    sy.State == "retrying" ? "Cloud sync is waiting for internet" : "Campus not connected to the cloud yet"));
            }
        }

        var rank = new Dictionary<string, int> { ["red"] = 0, ["amber"] = 1, ["brand"] = 2, ["teal"] = 3, ["ink"] = 4 };
        // The rank dictionary throws KeyNotFoundException for any tone not listed, so every alert
        // added above must use red, amber, brand, teal or ink. OrderBy is stable, so alerts of one
        // tone keep the order they were added in.
        return [.. alerts.OrderBy(i => rank[i.Tone])];
    }

    private async Task<TrendBlock> TrendAsync(DateTimeOffset now)
    {
        var report = new CollectionReport(db);
        var today = DateOnly.FromDateTime(now.DateTime);
        // Today minus 29 days, counting both ends, gives thirty days. For example, a window ending
        // 30 June starts on 1 June.
        var from = today.AddDays(-29);
        var cur = Period.Resolve("custom", from.ToString("yyyy-MM-dd", En), today.ToString("yyyy-MM-dd", En));
        var totals = await report.TotalsAsync(cur);

        // Thirty days, one point per day; a day with no receipts counts as zero.
        var byDate = ((await report.TrendAsync(cur))?.Points ?? Array.Empty<CollectionReport.TrendPoint>())
            .ToDictionary(p => p.Bucket, p => p.Net);
        var points = new List<Day>();
        for (var d = from; d <= today; d = d.AddDays(1))
        {
            points.Add(new Day(d, byDate.GetValueOrDefault(d), d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday));
        }

        // The comparison window is the thirty days just before `from`, with `from` itself left
        // out. For example, when `from` is 1 June it runs 2 May to 31 May.
        var prev = await report.TotalsAsync(Period.Resolve("custom", from.AddDays(-30).ToString("yyyy-MM-dd", En), from.AddDays(-1).ToString("yyyy-MM-dd", En)));
        // If several days tie for the highest total, First returns the earliest of them. When all
        // thirty days are zero, the best day is the first day of the window. Points always holds
        // thirty entries, so First cannot throw.
        var best = points.First(p => p.Net == points.Max(x => x.Net));

        // Change is null when the previous thirty days total zero or less, because a percentage of
        // nothing has no meaning. The chart maximum is held at 1 or more, so a month with no
        // receipts still gives a nonzero scale.
        return new TrendBlock(points, totals.Net, totals.Receipts, prev.Net,
            prev.Net > 0 ? ReportMath.Pct(totals.Net - prev.Net, prev.Net) : null,
            best, Math.Max(1, (double)points.Max(p => p.Net)));
    }

    private async Task<Strength> StrengthAsync()
    {
        // All sections of a class pooled. The unit someone asks about is "Class 9", and a per-
        // section figure is a roll-list concept, not a strength one.
        var rows = (await db.QueryAsync<ClassStrength>(
            @"SELECT c.name, count(*)::int AS n, (count(*) FILTER (WHERE s.gender = 'F'))::int AS girls
FROM enrollments e JOIN sections sec ON sec.id = e.section_id JOIN school_classes c ON c.id = sec.class_id
JOIN academic_sessions a ON a.id = e.session_id JOIN students s ON s.id = e.student_id
WHERE e.campus_id = @c AND a.is_current AND e.status = 'active' AND s.status = 'active'
GROUP BY c.id, c.name, c.level_order ORDER BY c.level_order", new { c = db.Campus })).ToList();
        // The maximum is at least 1, so the bars still have a divisor when there are no rows.
        return new Strength(rows, Math.Max(1, rows.Count == 0 ? 0 : rows.Max(r => r.N)),
            rows.Sum(r => r.N), rows.Sum(r => r.Girls));
    }

    private async Task<List<Activity>> ActivityAsync(bool finance)
    {
        // The latest nine events, most recent first. Money actions are listed only for those who
        // may see finance; `guardian.linked` is account-admin noise and is left out.
        string[] hide =
        [
            "guardian.linked",
        ];
        // The action list comes from Map, so every action the query returns has an entry. This
        // means the First call below cannot throw.
        var actions = Map.Select(m => m.Action)
            .Where(a => (finance || !MoneyActions.Contains(a))
                && !hide.Contains(a, StringComparer.Ordinal))
            .ToArray();

        return (await db.QueryAsync<AuditRow>(
            @"SELECT a.action, a.created_at, a.details::text AS details, a.subject_type, a.subject_id, u.name AS by
FROM audit_log a LEFT JOIN users u ON u.id = a.user_id
WHERE (a.campus_id = @c OR a.campus_id IS NULL) AND a.action = ANY(@acts)
ORDER BY a.created_at DESC LIMIT 9", new { c = db.Campus, acts = actions })).Select(r =>
        {
            var (_, icon, tone, title) = Map.First(x => x.Action == r.action);
            // Null or empty details are read as an empty object, so every S lookup returns null
            // instead of throwing.
            using var doc = JsonDocument.Parse(string.IsNullOrEmpty(r.details) ? "{}" : r.details!);
            var d = doc.RootElement;
            // String values come back unquoted. Numbers and other values come back as raw JSON
            // text, so a numeric amount still reaches Money.Of.
            string? S(string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v)
                && v.ValueKind != JsonValueKind.Null
                    ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()
                    : null;

            var detail = r.action switch
            {
                "payment.posted" or "payment.refund" =>
                    string.Join(" · ", new[] { Money.Format(Money.Of(S("amount") ?? "0"), true), S("receipt_no") }.Where(x => !string.IsNullOrEmpty(x))),
                "results.published" => $"{S("students") ?? "?"} students · version {S("version") ?? "1"}",
                "students.imported" => (S("created") ?? S("count") ?? "") + " students",
                "id_card.issued" => (S("cards") ?? "?") + " cards",
                _ => "",
            };

            return new Activity(icon, tone, title, detail, r.by,
                DateTime.SpecifyKind(r.created_at, DateTimeKind.Utc),
                r.action, r.subject_type == "student" ? r.subject_id : null);
        }).ToList();
    }
}

public sealed partial class OwnerBriefing
{
    /// <summary>
    /// Only actions listed here are queried, so an action missing from this table never shows in
    /// the activity feed.
    /// </summary>
    private static readonly (string Action, string Icon, string Tone, string Title)[] Map =
    [
        ("payment.posted", "ph-receipt", "teal", "Fee received"),
        ("payment.refund", "ph-arrow-u-up-left", "amber", "Refund given"),
        ("student.admitted", "ph-user-plus", "brand", "New admission"),
        ("results.published", "ph-megaphone", "navy", "Results published"),
        ("attendance.submitted", "ph-user-check", "teal", "Attendance submitted"),
        ("challan.issued", "ph-bank", "ink", "Challan issued"),
        ("cashier.closed", "ph-vault", "ink", "Cash drawer closed"),
        ("cashier.opened", "ph-vault", "ink", "Cash drawer opened"),
        ("timetable.published", "ph-calendar-check", "navy", "Timetable published"),
        ("marks.approved", "ph-seal-check", "brand", "Marks approved"),
        ("students.imported", "ph-file-arrow-up", "brand", "Students imported"),
        ("id_card.issued", "ph-identification-card", "navy", "ID cards issued"),
        ("guardian.linked", "ph-link", "ink", "Guardian linked"),
    ];

    /// <summary>
    /// Every action in this list is hidden from users who lack `reports.finance`. A new money
    /// action has to be added here as well as to Map, or non-finance users will see it.
    /// </summary>
    private static readonly string[] MoneyActions =
    [
        "payment.posted", "payment.refund", "challan.issued", "cashier.closed", "cashier.opened",
    ];
}
