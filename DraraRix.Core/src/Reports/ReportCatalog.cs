/*
 * Lists the reports a person may open, grouped into families, from one fixed in-code table. Each
 * report entry carries its required permission string, home-page route, drilldown endpoint,
 * availability flag and filter presets. The static For method filters the table against a set of
 * permission strings, and ForMeAsync first looks up the signed-in user's permissions on the
 * session's campus and then hands them to For. Families and reports come back in the order the
 * table lists them.
 */
using DraraRix.Core.Access;
using DraraRix.Core.Data;

namespace DraraRix.Core.Reports;

/// <summary>
/// What reports exist, in what families, and which one a signed-in person may open.
/// Kept in one place so new reports add an entry rather than invent a second list
/// of what exists.
/// </summary>
public sealed class ReportCatalog
{
    /// <summary>
    /// The session is used only by ForMeAsync, to read the current user and campus and to build the
    /// Authorizer. The static For method needs no instance.
    /// </summary>
    private readonly CampusSession db;
    public ReportCatalog(CampusSession db) { this.db = db; }

    /// <summary>A named set of filters written out. The key is what the page reads;
    /// the label is what the person sees.</summary>
    public sealed record Preset(string Key, string Label);

    /// <param name="Permission">Who may open it.</param>
    /// <param name="Endpoint">The path a drilldown calls.</param>
    /// <param name="Route">The route name the Reports home links to.</param>
    /// <param name="Available">Whether the report has been built.</param>
    public sealed record Report(string Key, string Name, string Description,
        string Permission, string Route, string Endpoint, bool Available,
        IReadOnlyList<Preset> Presets);

    /// <summary>
    /// In lists returned by For, Reports is never empty, because families whose filtered list has
    /// no entries are dropped.
    /// </summary>
    public sealed record Family(string Name, IReadOnlyList<Report> Reports);

    /// <summary>
    /// Turns (key, label) pairs into Preset records, keeping their order, so each table entry can
    /// list its presets inline. Calling it with no pairs gives an empty array.
    /// </summary>
    private static Preset[] P(params (string Key, string Label)[] p)
        => p.Select(x => new Preset(x.Key, x.Label)).ToArray();

    /// <summary>
    /// The single source For reads from. A report is shown only when its Permission string is found
    /// in the caller's permission set, so each string here must match the stored permission name
    /// exactly. For example, a role holding only "reports.finance.counter" gets just the Finance
    /// family with "entries" and "cashier_closing". The Academics and Attendance families vanish
    /// for that role. For does not check Available, so an entry marked false would still be listed.
    /// </summary>
    private static readonly (string Family, Report[] Reports)[] AllReports = new[]
    {
        // ---- money: the finance module, its permissions, its existing endpoints ----
        ("Finance", new[]
        {
            new Report("compare", "Campus comparison",
                "Every campus side by side with a network total: students, admissions, billed, collected, collection rate, outstanding, attendance and pass rate — same definitions everywhere.",
                "reports.finance", "app.reports.compare", "reports/compare", true,
                P(("this_month","This month"), ("session","Session"))),

            new Report("collection", "Fee collection",
                "Gross, refunds, reversals and net by payment method, fee head and cashier. Drill down to every receipt.",
                "reports.finance", "app.reports.collection", "reports/collection", true,
                P(("today","Today"), ("yesterday","Yesterday"), ("this_week","This week"),
                  ("this_month","This month"), ("previous_month","Previous month"),
                  ("this_year","This year"), ("session","Session"))),

            new Report("dues", "Fees due & arrears",
                "Dues falling due, concessions, collection rate with its denominator, opening and closing arrears.",
                "reports.finance", "app.reports.dues", "reports/dues", true,
                P(("this_month","This month"), ("previous_month","Previous month"), ("session","Session"))),

            new Report("entries", "Receipt & refund register",
                "Every posted receipt, refund and approved reversal with its cashier and linked original.",
                "reports.finance.counter", "app.reports.entries", "reports/collection/entries", true,
                P(("today","Today"), ("this_month","This month"))),

            new Report("defaulters", "Defaulters & overdue aging",
                "Overdue balances by 1–30, 31–60, 61–90 and over 90 days, per student or family, exact as of any date.",
                "reports.finance", "app.reports.defaulters", "reports/defaulters", true,
                P(("today","As of today"), ("family","By family"))),

            new Report("cashier_closing", "Cashier closing",
                "Expected vs counted cash, difference and handover per cashier session.",
                "reports.finance.counter", "app.reports.cashier", "reports/cashier", true,
                P(("today","Today"), ("yesterday","Yesterday"), ("this_month","This month"))),

            new Report("challans", "Challans issued vs confirmed",
                "Bank challans outstanding, confirmed and reconciliation differences.",
                "reports.finance", "app.reports.challans", "reports/challans", true,
                P(("this_month","This month"), ("previous_month","Previous month"))),
        }),

        // ---- academics: exams and results ----
        ("Academics", new[]
        {
            new Report("exam_summary", "Exam summary",
                "Average of student percentages and combined percentage, each with its denominator; absent / exempt / withheld listed separately; pass rate of those who appeared.",
                "reports.academic", "app.exams", "exams", true,
                P(("latest","Choose exam"))),

            new Report("subject_analysis", "Subject analysis & grade distribution",
                "Pass rate, failures and distinctions by subject and section.",
                "reports.academic", "app.reports.subjects", "reports/subjects", true,
                P(("latest","Latest published exam"))),
        }),

        ("Attendance & timetable", new[]
        {
            new Report("attendance_daily", "Daily attendance & missing registers",
                "Present, absent, late, leave — and registers not yet marked, counted separately; cancelled periods and holidays excluded.",
                "reports.attendance", "app.attendance.today", "attendance/today", true,
                P(("today","Today"))),

            new Report("attendance_session", "Attendance over the session",
                "Per class and per student: marked days, present, late, absent, leave and percentage, lowest first; students below the board’s 75% flagged; CSV.",
                "reports.attendance", "app.reports.attendance", "reports/attendance", true,
                P(("session","Session to date"))),

            new Report("teacher_load", "Teacher load & substitutions",
                "Periods per teacher, free periods, substitutions and cancelled periods.",
                "reports.attendance", "app.reports.teachers", "reports/teachers", true,
                P(("this_week","This week"))),
        }),
    };

    /// <summary>Every family, with only the reports this person may see — so a family
    /// a role cannot see at all simply does not appear.</summary>
    public static IReadOnlyList<Family> For(IReadOnlyCollection<string> perms)
        => AllReports
            .Select(f => new Family(f.Family,
                f.Reports.Where(r => perms.Contains(r.Permission)).ToList()))
            .Where(f => f.Reports.Count > 0)
            .ToList();

    /// <summary>
    /// Builds the family list for whoever the session says is signed in, with permissions scoped to
    /// the session's current campus. The same person may therefore see different reports on
    /// different campuses.
    /// </summary>
    public async Task<IReadOnlyList<Family>> ForMeAsync()
    {
        // Permissions are fetched fresh on every call, with no caching here. Changing a role
        // therefore takes effect on the next call.
        IReadOnlyCollection<string> perms = await new Authorizer(db).PermissionsForAsync(db.CurrentUserId, db.CampusId);
        return For(perms);
    }
}
