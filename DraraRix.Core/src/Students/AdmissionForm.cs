/*
 * Builds a JSON record of one student's admission and freezes it as a snapshot. IssueAsync first
 * checks the students.view permission, then calls DataAsync, then stores the result through
 * Snapshots inside a transaction. DataAsync runs three queries on the shared session: the student
 * with their active enrollment, the non-revoked guardian links, and the opening fee charges. It
 * then adds the payable total from the ledger summary. Dates and amounts are written with the
 * invariant culture, so the frozen text does not depend on the server's locale.
 */
using System.Data;
using System.Text.Json.Nodes;
using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Documents;
using DraraRix.Core.Fees;

namespace DraraRix.Core.Students;

/// <summary>The admission form — one printable, filled in Urdu and English — issued once and *frozen*.
/// It is the school's and the family's record of the admission. Needs *students.view* (the issuing register).</summary>
public sealed class AdmissionForm
{
    /// <summary>The kind stamped on the frozen record.</summary>
    public const string Kind = "admission_form";

    /// <summary>
    /// Every query, the authorizer, the ledger and the snapshot store all use this one session.
    /// </summary>
    private readonly CampusSession _db;

    /// <summary>Binds the open client.</summary>
    public AdmissionForm(CampusSession db)
    {
        _db = db;
    }

    /// <summary>
    /// Gives null for a missing date and an ISO day otherwise, e.g. 5 March 2024 becomes
    /// "2024-03-05".
    /// </summary>
    private static string? Day(DateTime? d)
    {
        return d?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Always gives two decimals with a dot, e.g. 1500 becomes "1500.00".
    /// </summary>
    private static string Rs(decimal v)
    {
        return v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Property names match the SQL column aliases so Dapper can map them by name. The class,
    /// section, session and roll number stay null when the student has no active enrollment.
    /// </summary>
    private sealed class StudentRow
    {
        public string admission_no { get; set; } = "";
        public string full_name { get; set; } = "";
        public string? full_name_ur { get; set; }
        public string? father_name { get; set; }
        public string? gender { get; set; }
        public DateTime? date_of_birth { get; set; }
        public string? b_form_no { get; set; }
        public string? previous_school { get; set; }
        public DateTime? admitted_on { get; set; }
        public string? family_code { get; set; }
        public string? roll_no { get; set; }
        public string? class_name { get; set; }
        public string? section { get; set; }
        public string? session { get; set; }
        public string campus { get; set; } = "";
    }

    /// <summary>
    /// The five can_* flags are turned into the guardian's "rights" list and are not emitted as
    /// separate fields.
    /// </summary>
    private sealed class GuardianRow
    {
        public string full_name { get; set; } = "";
        public string? full_name_ur { get; set; }
        public string relation { get; set; } = "";
        public string? cnic { get; set; }
        public string? phone { get; set; }
        public string? email { get; set; }
        public bool is_primary { get; set; }
        public bool can_view_attendance { get; set; }
        public bool can_view_fees { get; set; }
        public bool can_view_results { get; set; }
        public bool can_pay { get; set; }
        public bool can_apply_leave { get; set; }
    }

    /// <summary>
    /// A null period_month means the charge is not tied to a month, and its "month" is then written
    /// as null.
    /// </summary>
    private sealed class FeeRow
    {
        public string head { get; set; } = "";
        public DateTime? period_month { get; set; }
        public DateTime due_on { get; set; }
        public decimal amount { get; set; }
        public decimal concession_amount { get; set; }
    }

    /// <summary>The form's data — identity, family linkage, guardians, and the initial fee table.</summary>
    public async Task<JsonObject> DataAsync(Guid studentId)
    {
        // The LEFT JOINs keep the student even without a family or an active enrollment. The inner
        // join on campuses means a student whose campus row is missing yields no row at all.
        var s = await _db.FirstOrDefaultAsync<StudentRow>(
            "SELECT s.admission_no, s.full_name, s.full_name_ur, s.father_name, s.gender, s.date_of_birth, s.b_form_no, s.previous_school, s.admitted_on,\n       f.family_code, e.roll_no, c.name AS class_name, sec.name AS section, ses.name AS session, cp.name AS campus\nFROM students s\nLEFT JOIN families f ON f.id = s.family_id\nLEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active'\nLEFT JOIN sections sec ON sec.id = e.section_id\nLEFT JOIN school_classes c ON c.id = sec.class_id\nLEFT JOIN academic_sessions ses ON ses.id = e.session_id\nJOIN campuses cp ON cp.id = s.campus_id\nWHERE s.id = @id", new { id = studentId });
        // A missing student and one the session cannot see produce the same error.
        var st = s ?? throw DomainError.NotFound("That record was not found, or you cannot see it.");

        // Revoked links are left out. The primary guardian comes first, and the rest follow by
        // name.
        var guardians = await _db.QueryAsync<GuardianRow>(
            "SELECT g.full_name, g.full_name_ur, g.cnic, g.phone, g.email, gs.relation, gs.is_primary, gs.can_view_attendance, gs.can_view_fees,\n       gs.can_view_results, gs.can_pay, gs.can_apply_leave\nFROM guardian_student gs JOIN guardians g ON g.id = gs.guardian_id\nWHERE gs.student_id = @id AND gs.revoked_at IS NULL\nORDER BY gs.is_primary DESC, g.full_name",
            new { id = studentId });

        // The opening plan — the active charges made within a day of the student's first charge.
        var fees = await _db.QueryAsync<FeeRow>(
            "WITH first AS (SELECT min(created_at) AS at FROM fee_charges WHERE student_id = @id AND status = 'active')\nSELECT fh.name AS head, fc.period_month, fc.due_on, fc.amount, fc.concession_amount\nFROM fee_charges fc JOIN fee_heads fh ON fh.id = fc.fee_head_id, first\nWHERE fc.student_id = @id AND fc.status = 'active' AND first.at IS NOT NULL AND fc.created_at <= first.at + interval '1 day'\nORDER BY fc.due_on, fh.sort_order",
            new { id = studentId });
        // The form's "payable" comes from the ledger, not from summing the fee rows, so the two
        // can differ.
        var ledgerSummary = await new Ledger(_db).SummaryAsync(studentId);

        return new JsonObject
        {
            ["admission_no"] = st.admission_no,
            ["admitted_on"] = Day(st.admitted_on),
            ["name"] = st.full_name,
            ["name_ur"] = st.full_name_ur,
            ["father_name"] = st.father_name,
            ["gender"] = st.gender,
            ["dob"] = Day(st.date_of_birth),
            ["b_form"] = st.b_form_no,
            ["previous_school"] = st.previous_school,
            ["class"] = st.class_name,
            ["section"] = st.section,
            ["roll_no"] = st.roll_no,
            ["session"] = st.session,
            ["family_code"] = st.family_code,
            ["campus"] = st.campus,
            ["guardians"] = new JsonArray(guardians.Select(g => (JsonNode)new JsonObject
            {
                // The "rights" list holds only the flags that are true, in a fixed order. For
                // example, fees and pay set gives ["fees","pay"].
                ["name"] = g.full_name,
                ["name_ur"] = g.full_name_ur,
                ["relation"] = g.relation,
                ["cnic"] = g.cnic,
                ["phone"] = g.phone,
                ["email"] = g.email,
                ["primary"] = g.is_primary,
                ["rights"] = new JsonArray(new (string, bool)[]
                {
                    ("attendance", g.can_view_attendance), ("fees", g.can_view_fees), ("results", g.can_view_results),
                    ("pay", g.can_pay), ("leave", g.can_apply_leave),
                }.Where(r => r.Item2).Select(r => (JsonNode)JsonValue.Create(r.Item1)!).ToArray()),
            }).ToArray()),
            ["fees"] = new JsonObject
            {
                ["rows"] = new JsonArray(fees.Select(f => (JsonNode)new JsonObject
                {
                    // The amount shown is net of concession, e.g. 2000 minus a 500 concession
                    // gives "1500.00".
                    ["head"] = f.head,
                    ["month"] = f.period_month?.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
                    ["due_on"] = Day(f.due_on),
                    ["amount"] = Rs(f.amount - f.concession_amount),
                }).ToArray()),
                ["payable"] = Rs(ledgerSummary.Payable),
            },
        };
    }

    /// <summary>Issues the admission form: reads the file, then freezes the snapshot.</summary>
    public async Task<Snapshots.Frozen> IssueAsync(Guid studentId)
    {
        // Permission is checked before any student data is read.
        await new Authorizer(_db).RequireAsync("students.view");
        // A not-found error here stops issuing before any transaction starts.
        var data = await DataAsync(studentId);
        // The frozen record is stamped with Kind and tied to the student's id, so the stored copy
        // is the data exactly as gathered above.
        return await _db.InTransactionAsync(() => new Snapshots(_db).FreezeAsync(Kind, "student", studentId, data));
    }
}
