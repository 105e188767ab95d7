/*
 * Builds, in one call, the screen shown after a student is admitted, for one student on the
 * current campus. It requires students.view, reads the student with the section and roll of their
 * active enrollment, then asks the same Ledger for their dues and summary, takes their newest
 * challan, and lists their unrevoked guardians. The rows are mapped onto public records, and the
 * page carries whether this person holds challans.issue. A student on another campus is reported
 * as not found.
 */
using DraraRix.Core.Access;
using DraraRix.Core.Fees;

namespace DraraRix.Core.Students;

public sealed partial class AdmissionService
{
    /// <summary>
    /// Everything the admitted screen reads, in one go: the student and where they stand, what
    /// they owe with the card-by-card arithmetic, the card itself, who is responsible for them,
    /// and what this person may do about it.
    /// </summary>
    public async Task<AdmittedPage> AdmittedAsync(Guid id)
    {
        // Only viewing is required here; the right to issue a challan is reported on the page, not
        // enforced.
        await Auth.RequireAsync("students.view");
        // The left joins keep a student who has no family or no active enrollment. Without an
        // enrollment the concatenated section is null, because Postgres concatenation with null
        // yields null.
        var r = await db.FirstOrDefaultAsync<AdmittedRow>(
            """
            SELECT s.id, s.admission_no, s.full_name, s.full_name_ur, s.father_name, s.gender, s.admitted_on, s.status, s.family_id, f.family_code, e.roll_no,
                   c.name || ' ' || sec.name AS section
            FROM students s LEFT JOIN families f ON f.id = s.family_id
            LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active'
            LEFT JOIN sections sec ON sec.id = e.section_id LEFT JOIN school_classes c ON c.id = sec.class_id
            WHERE s.id = @id AND s.campus_id = @c LIMIT 1
            """, new { id, c = db.Campus })
            ?? throw DomainError.NotFound("That student was not found on this campus.");

        var ledger = new Ledger(db);
        // The dues query takes a list of ids, so this student is passed as a one-element list.
        var dues = (await ledger.DuesAsync([id]))
            .Select(d => new AdmittedDue(d.id, d.head, d.period_month, d.due_on, d.amount, d.concession_amount, d.balance)).ToList();

        // When the student has no challan, the tuple keeps its default id of Guid.Empty, and the
        // page then carries no challan.
        var challan = await db.FirstOrDefaultAsync<(Guid id, string no, string status, decimal due, Guid? snapshotId)>(
            "SELECT id, challan_no, status, amount_due, snapshot_id FROM challans WHERE student_id = @id ORDER BY created_at DESC LIMIT 1",
            new { id });

        // The primary guardian comes first, then the others by when they were linked.
        var guardians = (await db.QueryAsync<(string name, string? phone, string? relation)>(
                "SELECT g.full_name, g.phone, gs.relation FROM guardian_student gs JOIN guardians g ON g.id = gs.guardian_id\n"
                + "WHERE gs.student_id = @id AND gs.revoked_at IS NULL ORDER BY gs.is_primary DESC, gs.created_at",
                new { id }))
            .Select(g => new AdmittedGuardian(g.name, g.phone, g.relation)).ToList();

        var student = new AdmittedStudent(r.id, r.admission_no, r.full_name, r.full_name_ur, r.father_name, r.gender, r.admitted_on, r.status, r.family_id, r.family_code, r.roll_no, r.section);
        // The summary is a second call on the same Ledger, separate from the dues list above.
        return new AdmittedPage(student, dues, await ledger.SummaryAsync(id), challan.id == Guid.Empty
            ? null : new AdmittedChallan(challan.id, challan.no, challan.status, challan.due, challan.snapshotId),
            guardians, await Auth.CanAsync("challans.issue"));
    }

    /// <summary>The columns <c>AdmittedAsync</c> selects, named as Dapper maps them.</summary>
    private sealed class AdmittedRow
    {
        public Guid id { get; set; }
        public string admission_no { get; set; } = "";
        public string full_name { get; set; } = "";
        public string? full_name_ur { get; set; }
        public string? father_name { get; set; }
        public string? gender { get; set; }
        public DateOnly admitted_on { get; set; }
        public Guid? family_id { get; set; }
        public string? family_code { get; set; }
        public string? roll_no { get; set; }
        public string status { get; set; } = "";
        /// <summary>
        /// Nullable because the section is null when there is no active enrollment.
        /// </summary>
        public string? section { get; set; }
    }

    public sealed record AdmittedStudent(Guid Id, string AdmissionNo, string FullName, string? FullNameUr, string? FatherName,
        string? Gender, DateOnly AdmittedOn, string Status, Guid? FamilyId, string? FamilyCode, string? RollNo, string? Section);

    public sealed record AdmittedDue(Guid Id, string Head, DateOnly? PeriodMonth, DateOnly DueOn,
        decimal Amount, decimal Concession, decimal Balance);

    public sealed record AdmittedChallan(Guid Id, string ChallanNo, string Status, decimal AmountDue, Guid? SnapshotId);

    public sealed record AdmittedGuardian(string FullName, string? Phone, string? Relation);

   public sealed record AdmittedPage(AdmittedStudent Student, IReadOnlyList<AdmittedDue> Dues,
        Ledger.Summary Summary, AdmittedChallan? Challan, IReadOnlyList<AdmittedGuardian> Guardians, bool CanChallan);
}
