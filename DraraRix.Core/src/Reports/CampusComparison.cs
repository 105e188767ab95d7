namespace DraraRix.Core.Reports;

using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Onboarding;

/// <summary>
/// Every campus a person can see, compared side by side on collection,
/// outstanding, attendance, admissions and results, with a network row built
/// from the same numbers so the network adds up by construction.
///
/// The comparison is withheld (402) when the subscription does not include the
/// multi-campus feature.
///
/// Nothing crosses a campus: each column is a query pinned to one campus id,
/// and the network row is the sum of the columns.
/// </summary>
public sealed class CampusComparison(CampusSession db)
{
    /// <summary>
    /// Queries run one campus at a time and in sequence on the same session; the column order
    /// follows campus creation order, then code.
    /// </summary>
    public async Task<Result> BuildAsync(Period period)
    {
        // Permission is checked before the plan, so a user without finance access gets the access
        // error even on a school without the feature.
        await new Authorizer(db).RequireAsync("reports.finance");

        // Gate before data: a caller without the feature is told the plan, not
        // shown a matrix they are not allowed to have.
        if (!await new SubscriptionStatus(db).HasAsync("multi_campus"))
        {
            throw new DomainError("plan_feature", "Collection, outstanding, attendance and results for every campus with a network total — available on the Network plan (up to three campuses) and Enterprise. Everything else in your plan keeps working.", 402);
        }

        // "All my campuses": every head-office assignment, or an assignment to
        // the campus itself.
        var campuses = (await db.QueryAsync<CampusInfo>(
            """
            SELECT id, name, code FROM campuses WHERE is_active
              AND (EXISTS (SELECT 1 FROM role_assignments WHERE user_id = @u AND campus_id IS NULL)
                   OR id IN (SELECT campus_id FROM role_assignments WHERE user_id = @u AND campus_id IS NOT NULL))
            ORDER BY created_at, code
            """,
            new { u = db.UserId })).ToList();

        // Both bounds become midnight and are cast back to dates in SQL, so BETWEEN includes every
        // row dated on the last day of the period.
        var fromDt = period.From.ToDateTime(TimeOnly.MinValue);
        var toDt = period.To.ToDateTime(TimeOnly.MinValue);
        var today = Clock.Today();
        var money = new CollectionReport(db);

        var cols = new List<Column>();
        foreach (var c in campuses)
        {
            // Each money call gets a one-element id list, which keeps the totals pinned to this
            // campus; the network row is built later from these per-campus figures.
            var ids = new[] { c.Id };
            var totals = await money.TotalsAsync(period, ids);
            // Students counts active students now, not as of the period, so per-student collection
            // divides period money by the present roll.
            var students = await db.ScalarAsync<int>("SELECT count(*)::int FROM students WHERE campus_id = @c AND status = 'active'", new { c = c.Id });

            // Billed is what falls due in the period inside this campus, net of
            // concessions, counting active charges only.
            var billed = Money.Of(await db.ScalarAsync<decimal>(
                "SELECT coalesce(sum(amount - concession_amount), 0) FROM fee_charges WHERE campus_id = @c AND status = 'active' AND due_on BETWEEN @f::date AND @t::date",
                new { c = c.Id, f = fromDt, t = toDt }));
            // Outstanding is taken at today's date, not at the period end, so it does not move
            // when the period changes and is summed as it stands into the network row.
            var outstanding = await money.OutstandingAtAsync(today, ids);

            // Attendance: student-days not marked absent or on leave over all
            // student-days in submitted registers, a student-day counted once
            // even when it was marked more than once.
            var att = await db.FirstOrDefaultAsync<AttRow>(
                """
                SELECT count(*)::int AS days, (count(*) FILTER (WHERE NOT away))::int AS present FROM (
                    SELECT bool_or(m.status IN ('absent', 'leave')) AS away
                    FROM attendance_marks m JOIN attendance_registers r ON r.id = m.register_id
                    WHERE r.campus_id = @c AND r.status = 'submitted' AND r.date BETWEEN @f::date AND @t::date
                    GROUP BY m.student_id, r.date) d
                """,
                new { c = c.Id, f = fromDt, t = toDt });

            // Results: result cards of the current session at each exam's
            // published version — pass rate and average percentage, campus-pinned.
            var res = await db.FirstOrDefaultAsync<ResRow>(
                """
                SELECT count(*)::int AS n, (count(*) FILTER (WHERE d.data->>'result' = 'pass'))::int AS passed,
                       avg((d.data->>'percentage')::numeric) AS avg
                FROM document_snapshots d JOIN exams x ON x.id = (d.data->>'exam_id')::uuid JOIN academic_sessions a ON a.id = x.session_id
                WHERE a.is_current AND d.campus_id = @c AND d.kind = 'result_card' AND (d.data->>'version')::int = x.published_version
                  AND d.data->>'percentage' IS NOT NULL
                """,
                new { c = c.Id });

            // Admissions in the period — a campus operating and a campus
            // growing are not the same condition.
            var admissions = await db.ScalarAsync<int>(
                "SELECT count(*)::int FROM students WHERE campus_id = @c AND admitted_on BETWEEN @f::date AND @t::date",
                new { c = c.Id, f = fromDt, t = toDt });

            // Collection rate is null when nothing was billed, so a campus with no charges shows
            // no rate instead of a division by zero; per-student collection falls back to 0 when
            // there are no active students. Example: 45,000 collected over 150 students is 300.00.
            cols.Add(new Column(c, students, admissions, totals.Net, totals.Receipts, billed,
                billed > 0 ? ReportMath.Pct(totals.Net, billed) : null, outstanding,
                // Per-student collection is the network-comparable number: a
                // 600-child branch totalling above a 300-child one says nothing
                // about how they are doing.
                students > 0 ? Math.Round(totals.Net / students, 2, MidpointRounding.AwayFromZero) : 0,
                att.days > 0 ? ReportMath.Pct(att.present, att.days) : null, att.days,
                res.n > 0 ? ReportMath.Pct(res.passed, res.n) : null, res.n,
                res.n > 0 && res.avg is { } a ? ReportMath.Round1(a) : null));
        }

        // The network row sums the columns; rates are not averaged (a small
        // branch would be weighted like a large one) but recomputed from the
        // summed numbers.
        var network = new Network(
            cols.Sum(c => c.Students),
            cols.Sum(c => c.Admissions),
            cols.Sum(c => c.Collected),
            cols.Sum(c => c.Billed),
            cols.Sum(c => c.Outstanding),
            cols.Sum(c => c.Receipts),
            cols.Sum(c => c.Billed) > 0 ? ReportMath.Pct(cols.Sum(c => c.Collected), cols.Sum(c => c.Billed)) : null,
            cols.Sum(c => c.Students) > 0 ? Math.Round(cols.Sum(c => c.Collected) / cols.Sum(c => c.Students), 2, MidpointRounding.AwayFromZero) : 0);

        // Freshness per column — a campus's numbers only mean something beside
        // the date they are current to.
        var freshness = (await db.QueryAsync<(Guid campus_id, DateTime? data_current_as_of)>(
            "SELECT campus_id, data_current_as_of FROM campus_freshness WHERE campus_id = ANY(@ids)",
            new { ids = campuses.Select(c => c.Id).ToArray() })).ToDictionary(r => r.campus_id, r => r.data_current_as_of);

        // Freshness holds only campuses that have a campus_freshness row; a campus without one is
        // absent from the dictionary, not present with a null.
        return new Result(period, cols, network, "campus", freshness);
    }

    public sealed record CampusInfo(Guid Id, string Name, string Code);
    public sealed record Column(
        CampusInfo Campus, int Students, int Admissions,
        decimal Collected, int Receipts, decimal Billed, double? CollectionRate,
        decimal Outstanding, decimal PerStudent,
        double? Attendance, int AttendanceDays,
        double? PassRate, int Results, double? AvgPercentage);
    /// <summary>
    /// The network row has no attendance or results figures, since those rates are only computed
    /// per campus.
    /// </summary>
    public sealed record Network(
        int Students, int Admissions, decimal Collected, decimal Billed, decimal Outstanding,
        int Receipts, double? CollectionRate, decimal PerStudent);
    public sealed record Result(
        Period Period, IReadOnlyList<Column> Campuses, Network Network,
        string Edition, IReadOnlyDictionary<Guid, DateTime?> Freshness);
    /// <summary>
    /// Column names match the SQL aliases (days, present, n, passed, avg) so Dapper can map them;
    /// renaming either side breaks the mapping.
    /// </summary>
    private sealed record AttRow(int days, int present);
    private sealed class ResRow { public int n { get; set; } public int passed { get; set; } public decimal? avg { get; set; } }
}
