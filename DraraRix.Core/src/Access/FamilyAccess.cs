using DraraRix.Core.Data;

namespace DraraRix.Core.Access;

/// <summary>
/// What may a parent, or a student, see and do? By LINK, not by role:
/// granted to the guardian role, a parent would see every child in the school;
/// that is a directory, not a guardian's account. This narrows every read
/// to the guardian_student links the school has approved.
/// </summary>
public sealed class FamilyAccess(CampusSession db)
{
    /// <summary>A student id and what the link lets you see of it.</summary>
    public sealed class Link
    {
        public Guid student_id { get; set; }
        public string relation { get; set; } = "";
        public bool can_view_attendance { get; set; }
        public bool can_view_fees { get; set; }
        public bool can_view_results { get; set; }
        public bool can_pay { get; set; }
        public bool can_apply_leave { get; set; }

        /// <summary>How the link was reached.</summary>
        public string via { get; set; } = "guardian";

        /// <summary>
        /// Unknown right names are false, so a misspelt right denies rather than grants.
        /// </summary>
        public bool Has(string right) => (right switch
        {
            "can_view_attendance" => can_view_attendance,
            "can_view_fees" => can_view_fees,
            "can_view_results" => can_view_results,
            "can_pay" => can_pay,
            "can_apply_leave" => can_apply_leave,
            _ => false,
        });
    }

    /// <summary>The five rights a link carries.</summary>
    public static readonly string[] Rights =
        ["can_view_attendance", "can_view_fees", "can_view_results", "can_pay", "can_apply_leave"];

    /// <summary>Every child this account may see, a student sees their own. Active, approved, not revoked.</summary>
    public async Task<IReadOnlyList<Link>> ChildrenAsync(Guid? userId = null)
    {
        var user = userId ?? db.UserId;
        // No signed-in user and no explicit id gives an empty list, so every Require below answers
        // not found.
        if (user is null) return [];
        var rows = (await db.QueryAsync<Link>(
            """
            SELECT gs.student_id, gs.relation, gs.can_view_attendance, gs.can_view_fees, gs.can_view_results,
                   gs.can_pay, gs.can_apply_leave, 'guardian' AS via
            FROM guardian_student gs
            WHERE gs.guardian_id IN (SELECT m.guardian_id FROM memberships m WHERE m.user_id = @u AND m.kind = 'guardian' AND m.is_active AND m.guardian_id IS NOT NULL)
              AND gs.revoked_at IS NULL AND gs.approved_at IS NOT NULL
            ORDER BY gs.created_at, gs.id
            """, new { u = user })).ToList();

        // Each student once, through the first link found. Second door: the
        // account that IS a student sees their own record, unless that
        // student is already listed as a child here.
        var out_ = new List<Link>();
        // Rows come ordered by created_at then id, so the first, oldest link wins when a student
        // is linked twice.
        foreach (var l in rows)
            if (out_.All(a => a.student_id != l.student_id)) out_.Add(l);
        // Only a student with self_service_enabled sees their own record; LIMIT 1 keeps one even
        // with several memberships.
        var own = await db.ScalarAsync<Guid?>(
            """
            SELECT s.id FROM memberships m JOIN students s ON s.id = m.student_id
            WHERE m.user_id = @u AND m.kind = 'student' AND m.is_active AND s.self_service_enabled LIMIT 1
            """, new { u = user });
        // The self link gives attendance and results only; fees, payment and leave stay false.
        if (own is { } self && out_.All(x => x.student_id != self))
            out_.Add(new Link { student_id = self, relation = "self",
                can_view_attendance = true, can_view_results = true, via = "student" });
        return out_;
    }

    /// <summary>404 unless the caller links to that student AND has the right; without revealing whether the student exists.</summary>
    public async Task<Link> RequireAsync(Guid studentId, string right)
    {
        // The lookup reruns ChildrenAsync on every call; the list is never cached here.
        var link = (await ChildrenAsync()).FirstOrDefault(l => l.student_id == studentId);
        // Missing link and missing right give the same error, so a caller cannot tell an unlinked
        // student from a restricted one.
        if (link is null || !link.Has(right)) throw NotVisible();
        return link;
    }

    /// <summary>Link exists, for reads with no right attached.</summary>
    public async Task<Link> RequireLinkAsync(Guid studentId) =>
        (await ChildrenAsync()).FirstOrDefault(l => l.student_id == studentId) ?? throw NotVisible();

    /// <summary>
    /// 404 rather than 403, so the answer never confirms the student exists.
    /// </summary>
    private static DomainError NotVisible() => new("not_found", "That record was not found, or you cannot see it.", 404);
}
