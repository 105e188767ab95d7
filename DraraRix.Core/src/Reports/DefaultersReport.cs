using System.Globalization;
using System.Text.Json.Serialization;
using Dapper;
using DraraRix.Core.Data;

namespace DraraRix.Core.Reports;

/// <summary>
/// The arrears picture: outstanding dues bucketed by how long ago they fell due — what the
/// fee committee looks at before the month-end meeting. Reports own their numbers: this is
/// raw SQL over <c>fee_due</c> + <c>student</c>, including the <b>advance</b> balances.
/// <para>
/// One shared headcount rule: <c>survivors = active rosters − status=No Dues − section
/// excluded</c> — the same population every staff dashboard counts as "enrolled". A student
/// with no live dues is a zero row.
/// </para>
/// <para>
/// Advance is shown beside arrears on purpose: <c>Net = Overdue − Advance</c>. A family with
/// 5000 owed and 6000 advance is <i>net 1000 to the good</i> while still owing 5000. Both
/// halves are returned unsigned.
/// </para>
/// </summary>
public sealed class DefaultersReport
{
    public static readonly IReadOnlyDictionary<string, string> Buckets = new Dictionary<string, string>
    {
        ["d1_30"] = "1–30 days", ["d31_60"] = "31–60 days", ["d61_90"] = "61–90 days", ["d90p"] = "Over 90 days",
    };

    private static readonly string[] Keys = ["d1_30", "d31_60", "d61_90", "d90p"];

    private readonly CampusSession db;

    public DefaultersReport(CampusSession db) => this.db = db;

    /// <summary>The outstanding candidate set, sorted worst first, with pre-aggregated
    /// bucket totals over the <b>whole</b> filtered set.</summary>
    public async Task<Result> RunAsync(DateOnly asOf, bool byFamily = false, Guid? sectionId = null, string? q = null, PageRequest? request = null)
    {
        // This filter is interpolated into both halves of the union. The headcount half and the
        // dues half must therefore use the same "st" and "s" aliases.
        var sectionFilter = sectionId != null ? "AND st.section_id = @section" : "";

        var asOfFilter = "AND fd.asof <= @asOf";
        // TimeOnly.MaxValue makes the cutoff the end of the asOf day, so dues dated any time on
        // that day still count.
        var asOfTime = asOf.ToDateTime(TimeOnly.MaxValue);
        var p = new { asOf = asOfTime, section = sectionId };

        // Advance = the paid portion of dues due after the asOf date (paid early) — so
        // future paid months count against the balance.

        var sql = $@"
SELECT st.id AS student_id, st.full_name, st.full_name_ur, st.section, st.admission_no,
       st.family_id, f.code AS family_code, f.name_en AS family_name, s.level_order,
       0.00::numeric AS balance,
       1 AS days, @asOf::date AS due_on, NULL::date AS period_month
FROM students st
LEFT JOIN family f ON f.id = st.family_id
LEFT JOIN section s ON s.id = st.section_id
WHERE st.is_active
  AND st.status <> 'No Dues'::fee_status
  AND COALESCE(s.exclude_from_billing, false) = false
  {sectionFilter}
UNION ALL
SELECT st.id AS student_id, st.full_name, st.full_name_ur, st.section, st.admission_no,
       st.family_id, f.code AS family_code, f.name_en AS family_name, s.level_order,
       sum(fd.remaining) AS balance, (@asOf::date - min(fd.asof)::date)::int AS days,
       min(fd.asof) AS due_on, min(fd.period_month) AS period_month
FROM fee_due fd JOIN student_fee_account sfa ON sfa.id = fd.account_id JOIN students st ON st.id = sfa.student_id
LEFT JOIN family f ON f.id = st.family_id
LEFT JOIN section s ON s.id = st.section_id
WHERE fd.remaining > 0.005 {asOfFilter} {sectionFilter}
GROUP BY st.id, st.full_name, st.full_name_ur, st.section, st.admission_no,
         st.family_id, f.code, f.name_en, s.level_order
ORDER BY due_on";
        // Results are grouped by `payer` — the student, or a linked family — never by a
        // (payer, due_date) pair: dues fall on differing dates, so that split one family's
        // debt across several rows.
        var dues = (await db.QueryAsync<Due>(sql, p)).ToList();

        // Advance per student is what each unvoided payment settled beyond the asOf month's dues
        // and later months' dues, keeping only leftovers above 0.005. Only active students are
        // summed, so an inactive student's advance never reaches a row.
        var advances = (await db.QueryAsync<(Guid Id, decimal Amount)>("""
            SELECT student_id, SUM(advance)
            FROM (SELECT sfa.student_id, fd.paid - COALESCE(SUM(fd2.amount) FILTER (
                    WHERE fd2.period_month = date_trunc('month', @asOf::date)), 0) AS advance
                  FROM fee_due fd
                  JOIN payment p ON p.id = fd.payment_id
                  JOIN student_fee_account sfa ON sfa.id = fd.account_id
                  JOIN fee_due fd2 ON fd2.account_id = fd.account_id
                    AND fd2.payment_id = fd.payment_id
                    AND fd2.period_month >= date_trunc('month', @asOf::date)
               WHERE fd.paid > 0.00 AND p.voided_at IS NULL AND fd.asof <= @asOf
                GROUP BY sfa.student_id, fd.paid, fd.payment_id
                HAVING fd.paid - COALESCE(SUM(fd2.amount) FILTER (WHERE fd2.period_month >= date_trunc('month', @asOf::date)), 0) > 0.005) s2
            JOIN students st ON st.id = s2.student_id
            WHERE st.is_active
            GROUP BY student_id
            """, new { asOf = asOfTime }))
            .ToDictionary(r => r.Id, r => r.Amount);

        // In family mode a student with no family_id is keyed "S:" plus their id, so that student
        // forms a row of their own rather than merging with other family-less students.
        var groups = dues.GroupBy(r => byFamily ? $"{(r.family_id is Guid fid ? fid.ToString() : null) ?? "S:" + r.student_id}" : r.student_id.ToString())
            .ToList();
        if (q is { Length: > 0 })
            groups = [.. groups.Where(g => g.SelectMany(r => new[] { r.full_name, r.full_name_ur, r.family_name })
                .Concat(g.SelectMany(r => new[] { r.admission_no, r.family_code }))
                .Any(s => s?.Contains(q, StringComparison.OrdinalIgnoreCase) == true))];

        var outRows = groups
            .Select(g =>
            {
                // The display fields come from the first row of the group, which follows the SQL
                // order by due_on. Level takes that row's level_order, with 0 used when it is
                // null.
                var pay = g.First();
                // For a family, each distinct student's advance is counted once, even though a
                // student can have both a headcount row and a dues row.
                var adv = byFamily ? g.Select(r => r.student_id)
                    .Distinct().Sum(id => Money.Of(advances.GetValueOrDefault(id)))
                    : Money.Of(advances.GetValueOrDefault(pay.student_id));
                // Only dues rows carry a period_month. The zero rows from the headcount half of
                // the union have a null period_month and are left out here, so they add nothing to
                // buckets, Overdue or Months.
                var overdue = g.Where(r => r.period_month != null).ToList();
                // Every bucket key is seeded with 0, so each row reports all four buckets even
                // when nothing falls into them.
                var buck = Buckets.Keys.ToDictionary(k => k, _ => 0m);
                foreach (var r in overdue)
                {
                    // Ages split at 30, 60 and 90 days inclusive. For example, 30 days goes to
                    // d1_30, 31 goes to d31_60 and 91 goes to d90p. Zero or negative ages fall
                    // into the first bucket.
                    var key = Keys[r.days <= 30 ? 0 : r.days <= 60 ? 1 : r.days <= 90 ? 2 : 3];
                    buck[key] += r.balance;
                }
                return new Row(
                    byFamily ? (pay.family_name ?? pay.family_code ?? pay.full_name) : pay.full_name,
                    byFamily ? (pay.family_code ?? pay.admission_no) : pay.admission_no,
                    g.Select(r => r.full_name).Distinct().ToList(),
                    byFamily ? string.Join(", ", g.Select(r => r.section).Distinct()) : pay.section,
                    pay.level_order ?? 0,
                    buck, overdue.Sum(r => r.balance), adv, overdue.Sum(r => r.balance) - adv, g.Max(r => r.days),
                    overdue.Select(r => r.period_month!.Value).Distinct()
                        .Select(m => m.ToString("MMM yyyy", CultureInfo.InvariantCulture)).ToList(),
                    byFamily ? null : pay.student_id);
            })
            .OrderByDescending(r => r.OldestDays)
            .ThenByDescending(r => r.Overdue)
            .ToList();
        // Totals span the whole filtered set before paging.
        var totals = Keys.ToDictionary(k => k, k => outRows.Sum(r => r.Buckets[k]));
        // The total is the sum of the four buckets. Because it is built from the buckets, it
        // always matches the per-row Overdue summed over every filtered row.
        totals["total"] = Keys.Sum(k => totals[k]);
        Row[] filtered = [.. outRows];
        // Only the first page is returned. PerPage defaults to 50, is raised to at least 1 and is
        // capped at the row count. The request's page number is not read, so the result is always
        // the leading slice of the sorted rows.
        var perPage = Math.Max(request?.PerPage ?? 50, 1);
        var list = new Paged<Row>(filtered[..Math.Min(perPage, filtered.Length)], filtered.Length, 1, perPage);

        var campus = await db.GetCampusNameAsync();
        return new Result(asOf, byFamily, list, filtered.Length, totals, Buckets, campus);
    }

    public sealed record Row(string Name, string? Ref, IReadOnlyList<string> Students, string? Section, int Level,
        IReadOnlyDictionary<string, decimal> Buckets, decimal Overdue, decimal Advance, decimal Net,
        int OldestDays, IReadOnlyList<string> Months, Guid? StudentId);

    public sealed record Result(DateOnly AsOf, bool ByFamily, Paged<Row> List, int Count,
        IReadOnlyDictionary<string, decimal> Totals, IReadOnlyDictionary<string, string> Buckets, string Campus)
    {
        /// <summary>
        /// Rows is kept out of the JSON output because List already serialises the same items.
        /// </summary>
        [JsonIgnore]
        public IReadOnlyList<Row> Rows => List.Items;
    }

    sealed class Due
    {
        public string full_name { get; set; } = "";
        public Guid student_id { get; set; }
        public string? full_name_ur { get; set; }
        public Guid? family_id { get; set; }
        public string? family_code { get; set; }
        public string? family_name { get; set; }
        public int? level_order { get; set; }
        public decimal balance { get; set; }
        public int days { get; set; }
        public DateOnly due_on { get; set; }
        public DateOnly? period_month { get; set; }
        public string admission_no { get; set; } = "";
        public string section { get; set; } = "";
    }
}
