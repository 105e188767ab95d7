/*
 * Checks that the caller may manage settings or roles, then looks up the campus's current academic
 * session and runs one query of nine scalar subqueries, returning the counts with the session's
 * name.
 */
namespace DraraRix.Core.Settings;

using DraraRix.Core.Access;
using DraraRix.Core.Data;

/// <summary>The school-setup desk. <see cref="CountsAsync"/> gathers the counts
/// nine cards show. <c>settings.manage</c> is the gate, with
/// <c>roles.manage</c> accepted too.</summary>
public sealed class SettingsHub(CampusSession db)
{
    private readonly CampusSession db = db;

    public async Task<Counts> CountsAsync()
    {
        var auth = new Authorizer(db);
        // Either permission is enough; Forbidden is thrown, naming settings.manage, only when both
        // checks fail.
        if (!await auth.CanAsync("settings.manage") && !await auth.CanAsync("roles.manage"))
            throw DomainError.Forbidden("settings.manage");

        var session = await db.FirstOrDefaultAsync<(Guid Id, string Name)>(
            "SELECT id, name FROM academic_sessions WHERE campus_id = @c AND is_current",
            new { c = db.Campus });
        var now = Clock.Today();
        // Sections are counted only for the current session and holidays only from today on; the
        // tuple items follow the SELECT order, which the constructor maps by position.
        var r = await db.FirstOrDefaultAsync<(int, int, int, int, int, int, int, int, int)>("""
            SELECT (SELECT count(*)::int FROM memberships WHERE kind = 'staff' AND is_active),
                   (SELECT count(*)::int FROM roles),
                   (SELECT count(*)::int FROM school_classes),
                   (SELECT count(*)::int FROM sections WHERE session_id = @s),
                   (SELECT count(*)::int FROM subjects),
                   (SELECT count(*)::int FROM fee_heads WHERE is_active),
                   (SELECT count(*)::int FROM bank_accounts),
                   (SELECT count(*)::int FROM calendar_days WHERE kind = 'holiday' AND date >= @today),
                   (SELECT count(*)::int FROM campuses WHERE is_active)
            """, new { s = session.Id, today = now });
        // A Guid.Empty id means no current session was found, so Session is null.
        return new(r.Item1, r.Item2, r.Item3, r.Item4, r.Item5, r.Item6, r.Item7,
            r.Item8, r.Item9, session.Id == Guid.Empty ? null : session.Name);
    }

    public sealed record Counts(
        int Users, int Roles, int Classes, int Sections, int Subjects,
        int Heads, int Banks, int Holidays, int Campuses, string? Session);
}
