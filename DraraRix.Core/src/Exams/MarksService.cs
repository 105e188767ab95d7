/*
 * Runs the marks workflow for a single exam paper: it loads the paper within the session's campus,
 * builds its roster and moves its sheet from draft to submitted to approved, or back to draft.
 * SaveAsync checks the licence, the caller's rights and the paper's state. It then locks the paper
 * row in one transaction, compares the caller's lock version, upserts or deletes each row, raises
 * the version and audits corrections. SubmitAsync refuses while a roster student has no row.
 * ApproveAsync and ReturnToTeacherAsync need the approve right and change only the paper's status.
 * A caller reads the paper's lock_version, for example from SheetAsync, and passes it back to
 * SaveAsync, which returns the next version to use.
 */
using System.Text.Json;
using DraraRix.Core.Access;
using DraraRix.Core.Data;

namespace DraraRix.Core.Exams;

/// <summary>
/// Marks entry for one paper (a subject within a section and exam). The teacher assigned to the
/// paper enters, the exam controller checks and approves, and a mark stays editable until then.
///
/// A student missing from the marks table is NOT absent and NOT failed. Absence, exemption and
/// withholding are explicit statuses a teacher records; silence is neither.
///
/// A sheet saves as a whole under one concurrency version and one transaction: a stale write is
/// rejected whole, never merged, because two entries for one student are an error, not a choice.
/// </summary>
public sealed partial class MarksService
{
    /// <summary>
    /// The one session behind every query here; tenant, campus and user id all come from it.
    /// </summary>
    private CampusSession db;

    public MarksService(CampusSession db)
    {
        this.db = db;
        // Built over the same session, so rights checks apply to the same user whose id is written
        // into the marks.
        Auth = new Authorizer(this.db);
    }

    private Authorizer Auth { get; }

    /// <summary>Save a whole sheet of marks for one paper and return the new lock version.</summary>
    public async Task<int> SaveAsync(
        Guid paperId,
        int lockVersion,
        IReadOnlyDictionary<Guid, Entry> rows,
        string? correctionReason = null)
    {
        // Throws not-found for a paper outside the session's campus, so no later step sees another
        // campus's paper.
        var paper = await PaperAsync(paperId);

        // The licence gate is first: a licence that cannot write blocks any attempt to change marks.
        await Licensing.LicenceGuard.RequireWritableAsync(db, "marks.save");

        await AuthorizeAsync(paper);

        // With published_version 2, a save needs the approve right and a non-blank reason. With
        // published_version 0 and status "submitted", the same pair is needed, but the error tells
        // the teacher to ask the controller instead.
        if (paper.published_version > 0 || paper.status != "draft")
        {
            var canCorrect = await Auth.CanAsync("results.approve");
            if (!canCorrect || string.IsNullOrWhiteSpace(correctionReason))
                throw paper.published_version > 0
                    ? new DomainError("results_published",
                        "Results are published. A correction needs the approve right and a reason, " +
                        "and families see it only after republishing.", 422)
                    : new DomainError("paper_submitted",
                        "This paper was submitted. Ask the exam controller to return it for changes.", 422);
        }

        // Only ids are kept; the roster is read before the transaction opens.
        var roster = (await RosterAsync(paper)).Select(r => r.id).ToHashSet();

        return await db.InTransactionAsync(async () =>
        {
            // Lock the paper so a stale write cannot interleave with this one.
            var current = await db.ScalarAsync<int>(
                "SELECT lock_version FROM exam_papers WHERE id = @id FOR UPDATE", new { id = paper.id });
            // The version check comes before any row is written. Example: the sheet was opened at
            // version 4 and another save made it 5, so this call fails with 409.
            if (current != lockVersion)
                throw new DomainError("stale_marks",
                    "Someone else saved marks for this paper after you opened it. Reload to see their " +
                    "changes; nothing was overwritten.", 409);

            // Rows are keyed by student id, so a sheet cannot name one student twice. Roster
            // students left out of rows keep whatever is already stored.
            foreach (var (studentId, entry) in rows)
            {
                if (!roster.Contains(studentId))
                    throw new DomainError("not_on_roster",
                        "A student in the sheet is not on this paper’s roster.", 422);

                var status = entry.status;
                // An empty string counts as no mark.
                var obtained = string.IsNullOrEmpty(entry.obtained) ? null : entry.obtained;
                // A filled mark with no status means entered; a blanked mark with no status means
                // "take the mark away".
                if (string.IsNullOrEmpty(status))
                    status = obtained is null ? null : "entered";

                // Both status and mark are empty, so any stored row is deleted and the student
                // goes back to having no entry, not to absent.
                if (status is null)
                {
                    await db.ExecuteAsync(
                        "DELETE FROM marks WHERE paper_id = @p AND student_id = @s",
                        new { p = paper.id, s = studentId });
                    continue;
                }

                // The match is exact and case-sensitive: "Absent" with a capital letter is
                // rejected, while "absent" is accepted.
                if (!Statuses.Contains(status))
                    throw new DomainError("bad_status", "Use marks, Absent, Exempt or Withheld.", 422);

                if (status == "entered")
                {
                    // The pattern allows one to three whole digits and at most two decimals, so
                    // "85.5" passes and "-3" or "85.555" fails. A matching value is still rejected
                    // when its comparison with max_marks comes out above zero.
                    if (obtained is null || !MarksPattern().IsMatch(obtained) ||
                        Bc.Cmp(obtained, paper.max_marks) > 0)
                        throw DomainError.Of("bad_marks",
                                "Marks must be between 0 and :max.", ("max", paper.max_marks))
                            .WithDetails(new { student_id = studentId });
                }
                else
                {
                    // Absent, exempt and withheld rows store no number, even if the sheet sent
                    // one.
                    obtained = null;
                }

                // The new id is used only on insert, and created_at is not in the SET list, so an
                // update keeps both. The same reason goes on every row, and a null reason clears
                // an earlier one.
                await db.ExecuteAsync(
                    "INSERT INTO marks (id, tenant_id, paper_id, student_id, status, obtained, updated_by, "
                    + "correction_reason, created_at, updated_at)\n"
                    + "VALUES (@id, @t, @p, @s, @st, @o::numeric, @u, @r, now(), now())\n"
                    + "ON CONFLICT (tenant_id, paper_id, student_id) DO UPDATE\n"
                    + "SET status = EXCLUDED.status, obtained = EXCLUDED.obtained, updated_by = EXCLUDED.updated_by, "
                    + "correction_reason = EXCLUDED.correction_reason,\n"
                    + "    updated_at = EXCLUDED.updated_at",
                    new
                    {
                        id = Guid.CreateVersion7(), t = db.Tenant, p = paper.id, s = studentId,
                        st = status, o = obtained,
                        u = db.UserId,
                        r = correctionReason,
                    });
            }

            // The version goes up on every successful save, even when rows is empty.
            await db.ExecuteAsync(
                "UPDATE exam_papers SET lock_version = @lv, updated_at = now() WHERE id = @id",
                new { id = paper.id, lv = lockVersion + 1 });

            // A correction records WHO changed WHAT and WHY.
            if (!string.IsNullOrEmpty(correctionReason))
            {
                // The audit keeps the reason and the number of rows sent, not the individual
                // marks.
                await new Audit(db).RecordAsync("marks.corrected", "exam_paper", paper.id,
                    correctionReason, new { rows = rows.Count });
            }
            // The caller must send this value on its next save, or the save fails as stale.
            return lockVersion + 1;
        });
    }

    /// <summary>Teacher submits: from here only the exam controller can change the sheet.</summary>
    public async Task SubmitAsync(Guid paperId)
    {
        var paper = await PaperAsync(paperId);
        await AuthorizeAsync(paper);

        var roster = (await RosterAsync(paper)).Select(r => r.id).ToHashSet();
        // The conflict key allows one row per student, so this counts roster students who have any
        // status. Rows for students no longer on the roster are not counted.
        var entered = (await db.QueryAsync<Guid>(
            "SELECT student_id FROM marks WHERE paper_id = @p", new { p = paperId })).Count(roster.Contains);
        // Example: a roster of 30 with 28 matching rows leaves 2 missing, and submission fails.
        var missing = roster.Count - entered;
        if (missing > 0)
            throw DomainError.Of("marks_incomplete",
                ":n student(s) have no entry. Enter marks, or mark them Absent, Exempt or Withheld.",
                ("n", missing));

        // The status condition makes this a silent no-op when the paper has already left draft.
        await db.InTransactionAsync(() => db.ExecuteAsync(
            "UPDATE exam_papers SET status = 'submitted', submitted_at = now(), updated_at = now() "
            + "WHERE id = @id AND status = 'draft'", new { id = paperId }));
    }

    /// <summary>Exam controller checks marks against source and approves them.</summary>
    public async Task ApproveAsync(Guid paperId)
    {
        // Only the right is checked here; being the paper's teacher does not matter.
        await Auth.RequireAsync("results.approve");
        var paper = await PaperAsync(paperId);
        // The status is read before the transaction and not locked.
        if (paper.status != "submitted")
            throw new DomainError("not_submitted", "Only a submitted paper can be approved.", 422);

        await db.InTransactionAsync(async () =>
        {
            await db.ExecuteAsync(
                "UPDATE exam_papers SET status = 'approved', approved_by = @u, approved_at = now(), "
                + "updated_at = now() WHERE id = @id",
                new { id = paperId, u = db.UserId });
            await new Audit(db).RecordAsync("marks.approved", "exam_paper", paperId);
        });
    }

    /// <summary>Return a submitted paper to the teacher for correction.</summary>
    public async Task ReturnToTeacherAsync(Guid paperId, string reason)
    {
        await Auth.RequireAsync("results.approve");
        var paper = await PaperAsync(paperId);
        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainError("validation_failed", "Say why the paper goes back to the teacher.", 422);

        await db.InTransactionAsync(async () =>
        {
            // Approval fields are cleared so a returned paper must be approved again. A paper in
            // any other status is left unchanged by the WHERE clause.
            await db.ExecuteAsync(
                "UPDATE exam_papers SET status = 'draft', approved_by = NULL, approved_at = NULL, "
                + "updated_at = now() WHERE id = @id AND status IN ('submitted', 'approved')",
                new { id = paperId });
            await new Audit(db).RecordAsync("marks.returned", "exam_paper", paperId, reason);
        });
    }

    /// <summary>The sheet a teacher or controller sees: roster plus the marks already saved.</summary>
    public async Task<Sheet> SheetAsync(Guid paperId)
    {
        var paper = await PaperAsync(paperId);
        await AuthorizeAsync(paper);

        // The mark is read as text, so it reaches the client as the database prints it rather than
        // as a floating-point number.
        var marks = (await db.QueryAsync<(Guid student_id, string status, string? obtained, string? correction_reason, DateTime? updated_at)>(
            "SELECT student_id, status, obtained::text AS obtained, correction_reason, updated_at "
            + "FROM marks WHERE paper_id = @p", new { p = paperId }))
            .ToDictionary(m => m.student_id, m => new SavedMark(m.status, m.obtained, m.correction_reason, m.updated_at));

        // The roster and the marks are separate, so a mark for a student who left the roster still
        // appears in marks.
        return new Sheet(paper, await RosterAsync(paper), marks,
            await Auth.CanAsync("results.approve"));   // controllers may correct published marks
    }

    /// <summary>
    /// Row shape from PaperAsync. Marks are held as strings, and names from joined tables arrive
    /// flattened.
    /// </summary>
    public sealed class Paper
    {
        public Guid id { get; set; }
        public Guid exam_id { get; set; }
        public Guid section_id { get; set; }
        public Guid subject_id { get; set; }
        public string component { get; set; } = "total";
        public string? group_key { get; set; }
        public string max_marks { get; set; } = "0";
        public string pass_marks { get; set; } = "0";
        public Guid? teacher_id { get; set; }
        public string status { get; set; } = "draft";
        public int lock_version { get; set; }
        public DateTime? submitted_at { get; set; }
        public Guid? approved_by { get; set; }
        public DateTime? approved_at { get; set; }
        public int published_version { get; set; }
        public string exam { get; set; } = "";
        public string exam_status { get; set; } = "";
        public string subject { get; set; } = "";
        public string class_name { get; set; } = "";
        public string section_name { get; set; } = "";
        public string? teacher { get; set; }
    }

    /// <summary>
    /// Inner joins mean a paper with a missing exam, subject, section or class counts as not found.
    /// The teacher is a left join, so an unassigned paper still loads with teacher null.
    /// </summary>
    public async Task<Paper> PaperAsync(Guid paperId) =>
        await db.FirstOrDefaultAsync<Paper>(
            "SELECT p.id, p.exam_id, p.section_id, p.subject_id, p.component, p.group_key, p.teacher_id, "
            + "p.max_marks::text AS max_marks, p.pass_marks::text AS pass_marks,\n"
            + "       p.status, p.lock_version, p.submitted_at, p.approved_by, p.approved_at,\n"
            + "       e.name AS exam, e.status AS exam_status, e.published_version, s.name AS subject, "
            + "c.name AS class_name, sec.name AS section_name, u.name AS teacher\n"
            + "FROM exam_papers p JOIN exams e ON e.id = p.exam_id JOIN subjects s ON s.id = p.subject_id\n"
            + "JOIN sections sec ON sec.id = p.section_id JOIN school_classes c ON c.id = sec.class_id "
            + "LEFT JOIN users u ON u.id = p.teacher_id\n"
            + "WHERE p.id = @id AND e.campus_id = @c", new { id = paperId, c = db.Campus })
        ?? throw DomainError.NotFound("That paper was not found on this campus.");

    /// <summary>
    /// Enrolled students taking this section. A group paper lists only the enrolled members of
    /// the group; an everyone paper lists everyone enrolled.
    /// </summary>
    public async Task<IReadOnlyList<RosterStudent>> RosterAsync(Guid sectionId, string? groupKey) =>
        (await db.QueryAsync<RosterStudent>(
            "SELECT s.id, s.full_name, s.full_name_ur, s.admission_no, e.roll_no FROM enrollments e "
            + "JOIN students s ON s.id = e.student_id\n"
            + "WHERE e.section_id = @sec AND e.status = 'active' "
            + "AND (@g::text IS NULL OR e.subject_groups @> jsonb_build_array(@g::text))\n"
            + "ORDER BY e.roll_no NULLS LAST, s.full_name",
            new { sec = sectionId, g = groupKey })).ToList();

    /// <summary>
    /// The paper's group_key decides whether the roster is filtered to a subject group.
    /// </summary>
    public Task<IReadOnlyList<RosterStudent>> RosterAsync(Paper paper) =>
        RosterAsync(paper.section_id, paper.group_key);

    /// <summary>
    /// Entering marks needs the marks.enter right in every case. A user who is not the assigned
    /// teacher also needs the approve right. A paper with no teacher can be entered only by someone
    /// holding the approve right.
    /// </summary>
    public async Task AuthorizeAsync(Paper paper)
    {
        await Auth.RequireAsync("marks.enter");
        var isAssignedTeacher = paper.teacher_id == db.UserId;
        if (!isAssignedTeacher && !await Auth.CanAsync("results.approve"))
            throw new DomainError("not_your_paper",
                "Only the teacher assigned to this paper (or the exam controller) can enter its marks.", 403);
    }

    /// <summary>
    /// The generated regex is compiled at build time and shared by all calls.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\d{1,3}(\.\d{1,2})?$")]
    private static partial System.Text.RegularExpressions.Regex MarksPattern();

    /// <summary>
    /// Serializes with the default System.Text.Json options.
    /// </summary>
    internal static string Json(object o) => JsonSerializer.Serialize(o);

    /// <summary>
    /// The stored status values: "entered" carries a number, and the other three never do.
    /// </summary>
    public static readonly string[] Statuses = ["entered", "absent", "exempt", "withheld"];

    /// <summary>
    /// roll_no is text, and the roster query sorts students without one last, then by name.
    /// </summary>
    public sealed record RosterStudent(Guid id, string full_name, string? full_name_ur,
        string? admission_no, string? roll_no);
    /// <summary>
    /// One sheet row as sent by the client; either part may be empty.
    /// </summary>
    public sealed record Entry(string? status, string? obtained);
    /// <summary>
    /// obtained is null for every status except "entered".
    /// </summary>
    public sealed record SavedMark(string status, string? obtained, string? correction_reason, DateTime? updated_at);
    /// <summary>
    /// can_correct reflects the approve right, which SaveAsync requires before changing submitted
    /// or published marks.
    /// </summary>
    public sealed record Sheet(Paper paper, IReadOnlyList<RosterStudent> students,
        IReadOnlyDictionary<Guid, SavedMark> marks, bool can_correct);
}
