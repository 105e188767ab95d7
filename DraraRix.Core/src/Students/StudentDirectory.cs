/*
 * Builds one page of a campus's student list, filtered by status, section or class, search words
 * and optionally unpaid overdue fees, then fills each row's fee balances, attendance percentage
 * and guardian with one batch query per figure for the whole page. ListAsync checks the
 * students.view permission before querying; fee figures and the owes filter apply only when the
 * caller also holds fees.view. The result bundles the page with the current session's section
 * choices and per-status headcounts for the campus, exposing paging shortcuts that stay out of
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using DraraRix.Core.Access;
using DraraRix.Core.Data;

namespace DraraRix.Core.Students;

/// <summary>Paged student list for a campus, with fee, attendance and guardian figures per row.</summary>
public sealed class StudentDirectory(CampusSession db)
{
    /// <summary>General list/browse criteria.</summary>
    public sealed record Filters(string? Q = null, Guid? Section = null, Guid? Class = null, string? Status = null,
        bool Owes = false, string? Sort = null)
    {
        /// <summary>
        /// Any value outside Statuses, null included, falls back to "active"; "expelled" gives
        /// "active".
        /// </summary>
        public string StatusOrDefault => Statuses.Contains(Status) ? Status! : "active";
        /// <summary>
        /// Unknown or missing sorts fall back to class order.
        /// </summary>
        public string SortOrDefault => Sorts.Contains(Sort) ? Sort! : "class";
    }

    /// <summary>
    /// "all" is handled by dropping the status condition, not by matching a stored value.
    /// </summary>
    public static readonly string[] Statuses = ["active", "withdrawn", "transferred", "graduated", "all"];
    public static readonly string[] Sorts = ["class", "name", "admission", "newest"];
    public const int PerPage = 20;

    /// <summary>
    /// Wraps page number and size into a PageRequest for the main overload.
    /// </summary>
    public async Task<Result> ListAsync(Filters f, int page = 1, int perPage = PerPage)
        => await ListAsync(f, new PageRequest(page, perPage));

    public async Task<Result> ListAsync(Filters f, PageRequest request)
    {
        var auth = new Authorizer(db);
        await auth.RequireAsync("students.view");
        var canFees = await auth.CanAsync("fees.view");
        var campus = db.Campus;
        // Midnight of today as a DateTime; the SQL casts it back with @today::date for due-date
        // comparisons.
        var today = Clock.Today().ToDateTime(TimeOnly.MinValue);

        // WHERE shared by the page and the total.
        var wh = new List<string> { "s.campus_id = @campus" };
        var status = f.StatusOrDefault;
        if (status != "all") wh.Add("s.status = @status");
        // Section wins: when both are given, Class is ignored.
        if (f.Section is not null) wh.Add("e.section_id = @section");
        else if (f.Class is not null) wh.Add("sec.class_id = @class");
        var search = ListSearch.Parse(f.Q);
        // An empty search adds no condition; otherwise matching students come from the database
        // function eb_student_find.
        if (!search.IsEmpty) wh.Add("s.id IN (SELECT eb_student_find(@campus, @words))");
        // Without fees.view the Owes flag is ignored. A student qualifies when any active charge
        // past due has amount minus concession above what is allocated to it: 5000 less 500
        // concession with 4000 paid leaves 500, so it matches.
        if (f.Owes && canFees)
            wh.Add("EXISTS (SELECT 1 FROM fee_charges fc WHERE fc.student_id = s.id AND fc.status = 'active' AND fc.due_on < @today::date\n" +
                "    AND fc.amount - fc.concession_amount > coalesce((SELECT sum(pa.amount) FROM payment_allocations pa WHERE pa.fee_charge_id = fc.id AND pa.tenant_id = fc.tenant_id), 0))");
        // Left joins keep students with no active enrollment or family; their class column comes
        // out as an empty string.
        var from = "FROM students s\nLEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active'\n" +
            "LEFT JOIN sections sec ON sec.id = e.section_id LEFT JOIN school_classes c ON c.id = sec.class_id\n" +
            "LEFT JOIN families f ON f.id = s.family_id\n" +
            "WHERE " + string.Join(" AND ", wh);
        // Every parameter is passed even when its condition was not added to the WHERE.
        var p = new { campus, status, section = f.Section, @class = f.Class, words = search.Words.ToArray(), today };
        // Class order pads roll numbers to 12 characters with zeros so "9" sorts before "10"; s.id
        // ends every order so rows with equal keys keep a fixed place across pages.
        string order = f.SortOrDefault switch
        {
            "name" => "s.full_name, s.id",
            "admission" => "s.admission_no, s.id",
            "newest" => "s.admitted_on DESC, s.admission_no DESC, s.id",
            _ => "c.level_order, sec.name, lpad(coalesce(e.roll_no, ''), 12, '0'), s.full_name, s.id",
        };
        var list = await Paging.OffsetAsync<Row>(db,
            "s.id, s.admission_no, s.full_name, s.full_name_ur, s.father_name, s.gender, s.status, s.photo_path, s.admitted_on,\n" +
            "e.roll_no, f.family_code, coalesce(c.name || ' ' || sec.name, '') AS class",
            from, order, p, request);
        var rows = list.Items;

        // Fees (only with that permission) and the attendance aggregate, one query per figure for the whole page.
        var ids = rows.Select(r => r.id).ToArray();
        // An empty page skips all three per-row queries.
        if (ids.Length > 0)
        {
            if (canFees)
            {
                // Each charge's balance is clamped at zero before summing, so an overpaid charge
                // cannot cancel another: one charge of 1000 paid 1200 and another of 500 unpaid
                // give outstanding 500, not 300. Allocations with no fee charge are left out.
                var fees = (await db.QueryAsync<(Guid student_id, decimal? outstanding, decimal? overdue)>(
                    "SELECT fc.student_id,\n" +
                    "       sum(greatest(fc.amount - fc.concession_amount - coalesce(x.paid, 0), 0)) AS outstanding,\n" +
                    "       sum(greatest(fc.amount - fc.concession_amount - coalesce(x.paid, 0), 0)) FILTER (WHERE fc.due_on < @today::date) AS overdue\n" +
                    "FROM fee_charges fc\n" +
                    "LEFT JOIN (SELECT fee_charge_id, sum(amount) AS paid FROM payment_allocations WHERE student_id = ANY(@ids) AND fee_charge_id IS NOT NULL GROUP BY fee_charge_id) x\n" +
                    "  ON x.fee_charge_id = fc.id\n" +
                    "WHERE fc.student_id = ANY(@ids) AND fc.status = 'active' GROUP BY fc.student_id",
                    new { ids, today })).ToDictionary(r => r.student_id);
                foreach (var r in rows)
                {
                    // Students with no active charges keep the default 0.
                    if (fees.TryGetValue(r.id, out var fee))
                    {
                        r.outstanding = Money.Of(fee.outstanding ?? 0);
                        r.overdue = Money.Of(fee.overdue ?? 0);
                    }
                }
            }

            var attendance = await AttendanceAsync(ids);

            // Primary links sort first and GroupBy keeps that order inside each group, so First
            // takes the primary guardian when one exists.
            var guardians = (await db.QueryAsync<(Guid student_id, string full_name, string? phone)>(
                "SELECT gs.student_id, g.full_name, g.phone FROM guardian_student gs JOIN guardians g ON g.id = gs.guardian_id\n" +
                "WHERE gs.student_id = ANY(@ids) AND gs.revoked_at IS NULL ORDER BY gs.is_primary DESC", new { ids })).GroupBy(p => p.student_id)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var r in rows)
            {
                // Students with no submitted register since the start date get null, not 0.
                r.attendance = attendance.TryGetValue(r.id, out var pct) ? pct : null;
                if (guardians.TryGetValue(r.id, out var gu)) { r.guardian = gu.full_name; r.phone = gu.phone; }
            }
        }

        // Uses the unchecked query because students.view was already required above.
        var sections = await SectionsQueryAsync();

        // Headcounts cover the whole campus regardless of filters; a status with no students is
        // absent from the dictionary.
        var counts = (await db.QueryAsync<(string status, int n)>(
            "SELECT status, count(*)::int AS n FROM students WHERE campus_id = @campus GROUP BY status",
            new { campus })).ToDictionary(c => c.status, c => c.n);

        return new Result(list, canFees, sections, counts);
    }

    /// <summary>The dropdown choices: sections of the current session with the level prepended (class-then-section reading order).</summary>
    public async Task<IReadOnlyList<SectionChoice>> SectionsAsync()
    {
        await new Authorizer(db).RequireAsync("students.view");
        return await SectionsQueryAsync();
    }

    private async Task<List<SectionChoice>> SectionsQueryAsync() => (await db.QueryAsync<(Guid id, Guid class_id, string label)>(
        "SELECT s.id, s.class_id, c.name || ' ' || s.name AS label FROM sections s JOIN school_classes c ON c.id = s.class_id\n" +
        "JOIN academic_sessions a ON a.id = s.session_id WHERE s.campus_id = @campus AND a.is_current ORDER BY c.level_order, s.name",
        new { campus = db.Campus })).Select(s => new SectionChoice(s.id, s.class_id, s.label)).ToList();

    /// <summary>Share of days with a submitted register that the student was not marked absent on, this session. Leave counts with absence.</summary>
    private async Task<Dictionary<Guid, double>> AttendanceAsync(Guid[] ids)
    {
        // Counts from the current session's start, or from one year before today (UTC) when the
        // campus has no current session.
        var start = await db.ScalarAsync<DateOnly?>(
            "SELECT starts_on FROM academic_sessions WHERE campus_id = @c AND is_current LIMIT 1", new { c = db.Campus })
            ?? DateOnly.FromDateTime(Clock.UtcNow.UtcDateTime).AddYears(-1);
        // The inner query reduces marks to one verdict per student per date, absent if any mark
        // that day is absent or leave. With 40 such days and 37 attended the figure is 92.5,
        // rounded to one decimal with halves away from zero.
        return (await db.QueryAsync<(Guid student_id, long days, long attended)>(
            "SELECT student_id, count(*) AS days, count(*) FILTER (WHERE NOT absent) AS attended FROM (\n" +
            "    SELECT m.student_id, r.date, bool_or(m.status IN ('absent', 'leave')) AS absent\n" +
            "    FROM attendance_marks m JOIN attendance_registers r ON r.id = m.register_id\n" +
            "    WHERE m.student_id = ANY(@ids) AND r.status = 'submitted' AND r.date >= @from::date\n" +
            "    GROUP BY m.student_id, r.date) d\n" +
            "GROUP BY student_id",
            new { ids, from = start.ToDateTime(TimeOnly.MinValue) }))
            .ToDictionary(r => r.student_id, r => Math.Round(r.attended * 100.0 / Math.Max(1, r.days), 1, MidpointRounding.AwayFromZero));
    }

    public sealed record SectionChoice(Guid Id, Guid ClassId, string Label);

    public sealed record Result(
        Paged<Row> List,
        bool CanFees,
        IReadOnlyList<SectionChoice> Sections,
        IReadOnlyDictionary<string, int> Counts)
    {
        /// <summary>
        /// These shortcuts are left out of JSON; the same data is serialized once under List.
        /// </summary>
        [JsonIgnore]
        public int Total => List.Total;
        [JsonIgnore]
        public int Page => List.Page;
        [JsonIgnore]
        public int Pages => List.Pages;
        [JsonIgnore]
        public IReadOnlyList<Row> Rows => List.Items;
    }

    /// <summary>
    /// Property names match the selected column aliases; outstanding, overdue, attendance, guardian
    /// and phone are filled after the page query.
    /// </summary>
    public sealed class Row
    {
        public Guid id { get; set; }
        public string admission_no { get; set; } = "";
        public string full_name { get; set; } = "";
        public string? full_name_ur { get; set; }
        public string? father_name { get; set; }
        public string? gender { get; set; }
        public string status { get; set; } = "";
        public string? photo_path { get; set; }
        public DateOnly admitted_on { get; set; }
        public string? roll_no { get; set; }
        public string? family_code { get; set; }
        public string @class { get; set; } = "";
        /// <summary>
        /// Stays 0 when the caller lacks fees.view, the same as owing nothing; Result.CanFees tells
        /// the two apart.
        /// </summary>
        public decimal outstanding { get; set; }
        public decimal overdue { get; set; }
        public double? attendance { get; set; }
        public string? guardian { get; set; }
        public string? phone { get; set; }
    }
}
