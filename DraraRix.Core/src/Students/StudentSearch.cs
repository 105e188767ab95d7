using Dapper;
using DraraRix.Core.Data;

namespace DraraRix.Core.Students;

/// <summary>
/// Finds students by admission or roll number, name or phone number. Each result also shows the
/// student's outstanding dues and the amount still payable after any advance.
/// </summary>
/// <remarks>
/// Matching happens inside the database functions <c>eb_student_lookup</c> and
/// <c>eb_student_name_search</c>. C# sends the query strings and reads the matching ids back.
/// </remarks>
public sealed class StudentSearch
{
    private readonly CampusSession db;

    public StudentSearch(CampusSession db) => this.db = db;

    public async Task<List<Hit>> SearchAsync(string q, int limit = 20)
    {
        q = (q ?? "").Trim();
        if (q.Length == 0) return [];
        _ = db.Tenant;
        // Exact matches come first; the name search only fills the remaining slots.
        string digits = new(q.Where(char.IsDigit).ToArray());
        string lower = q.ToLowerInvariant();
        // Only when the query has 10 or more digits is a phone number sent, and then only its last
        // 10 digits, so "+92 300 1234567" is sent as "3001234567". With fewer digits the phone is
        // null.
        var exact = (await db.QueryAsync<Guid>("SELECT eb_student_lookup AS id FROM eb_student_lookup(@c, @q, @phone, @n)",
            new { c = db.Campus, q = lower, phone = digits.Length >= 10 ? digits[^10..] : null, n = limit })).ToList();
        var ids = new List<Guid>(exact);
        // Single-character queries skip the name search.
        if (ids.Count < limit && q.Length >= 2)
        {
            // Both the lowercased and the raw query are passed, escaped for LIKE; ids already
            // found are skipped.
            ids.AddRange(await db.QueryAsync<Guid>("SELECT eb_student_name_search AS id FROM eb_student_name_search(@c, @lower, @raw, @skip, @n)",
                new { c = db.Campus, lower = Like(lower), raw = Like(q), skip = ids.ToArray(), n = limit - ids.Count }));
        }
        // Returning here avoids three lookups with an empty id array.
        if (ids.Count == 0) return [];

        // Payments are summed per charge before the join, so a charge with several payments is
        // counted once. Students with no active charges get no entry and read as 0.
        var balances = (await db.QueryAsync<(Guid sid, decimal bal)>(
            @"SELECT fc.student_id, sum(fc.amount - fc.concession_amount - coalesce(pa.paid, 0)) AS balance
FROM fee_charges fc LEFT JOIN (SELECT fee_charge_id, sum(amount) AS paid FROM payment_allocations WHERE student_id = ANY(@ids) AND fee_charge_id IS NOT NULL GROUP BY 1) pa
  ON pa.fee_charge_id = fc.id
WHERE fc.student_id = ANY(@ids) AND fc.status = 'active' GROUP BY fc.student_id", new { ids = ids.ToArray() })).ToDictionary(r => r.sid, r => r.bal);
        // Allocations with no fee charge are treated as advance credit.
        var advances = (await db.QueryAsync<(Guid sid, decimal adv)>(
            @"SELECT student_id, sum(amount) FROM payment_allocations WHERE student_id = ANY(@ids) AND fee_charge_id IS NULL GROUP BY student_id", new { ids = ids.ToArray() })).ToDictionary(r => r.sid, r => r.adv);
        var rows = (await db.QueryAsync<Row>(
            @"SELECT s.id, s.admission_no, s.full_name, s.full_name_ur, s.father_name, s.status, s.photo_path, e.roll_no, c.name AS class_name, sec.name AS section_name,
       f.family_code, s.family_id
FROM students s LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active' LEFT JOIN sections sec ON sec.id = e.section_id
LEFT JOIN school_classes c ON c.id = sec.class_id LEFT JOIN families f ON f.id = s.family_id WHERE s.id = ANY(@ids)", new { ids = ids.ToArray() })).ToDictionary(r => r.id);

        var hits = new List<Hit>();
        // Looping over ids keeps the database order, with exact matches first.
        for (int i = 0; i < ids.Count; i++)
        {
            // Ids with no student row are dropped, so fewer hits than ids can come back.
            if (!rows.TryGetValue(ids[i], out var r)) continue;
            // Payable is the balance less the advance, never below zero. With a balance of 5000
            // and an advance of 1500, payable is 3500. With an advance of 6000, payable is 0.
            decimal bal = balances.GetValueOrDefault(r.id), adv = advances.GetValueOrDefault(r.id);
            hits.Add(new Hit(r.id, r.admission_no, r.full_name, r.full_name_ur, r.father_name,
                (r.class_name + " " + r.section_name).Trim(), r.roll_no, r.family_code, r.family_id, r.status,
                r.photo_path != null, bal, bal > adv ? bal - adv : 0, i < exact.Count ? "exact" : "name"));
        }
        return hits;
    }

    /// <summary>
    /// Backslashes are escaped first. Otherwise the backslashes added for % and _ would be doubled
    /// again.
    /// </summary>
    private static string Like(string v) => v.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    public sealed record Hit(Guid Id, string AdmissionNo, string Name, string? NameUr, string? FatherName,
        string Class, string? RollNo, string? FamilyCode, Guid? FamilyId, string Status, bool HasPhoto,
        decimal Outstanding, decimal Payable, string Match);
    private sealed record Row(Guid id, string admission_no, string full_name, string? full_name_ur, string? father_name,
        string status, string? photo_path, string? roll_no, string? class_name, string? section_name, string? family_code, Guid? family_id);
}
