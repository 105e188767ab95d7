using DraraRix.Core.Access;
using DraraRix.Core.Data;

namespace DraraRix.Core.Settings;

// How staff take attendance at this campus.
//
// daily    — the long-standing answer: a class-teacher roster and one mark a day.
//            This is the default, so a school that never opens this setting keeps
//            exactly the behaviour it has always had.
// period   — mark each period as it happens, against the timetable. It needs the
//            timetable module, because there is nowhere else to get the periods from.
public sealed class AttendanceMode
{
    private readonly CampusSession _db;

    public AttendanceMode(CampusSession db) => _db = db;

    public const string Default = "daily";

    public static readonly string[] Modes = [Default, "period"];

    // The choice as it stands, which a period-by-period school with the timetable
    // switched off does not actually get.
    public async Task<string> GetAsync()
    {
        var raw = await _db.ScalarAsync<string>(
            "SELECT settings->>'attendance_mode' FROM campuses WHERE id = @c", new { c = _db.Campus });
        // An unset value, a null from a campus with no settings, or any string outside Modes all
        // read as daily, so a stored typo never reaches callers.
        var mode = Modes.Contains(raw) ? raw! : Default;

        // Period marking rests on timetabled periods. Switch the timetable off and a
        // period to mark no longer exists, so staff are put back on the daily roster
        // rather than handed a screen that has nothing to offer them.
        if (mode == "period" && !await new SchoolModules(_db).OnAsync("timetable"))
            return Default;

        return mode;
    }

    // What the school chose, even where the timetable is switched off and the
    // effective mode is daily.
    public async Task<string> ChosenAsync()
    {
        // Same read as GetAsync without the timetable check, so the settings screen can show a
        // stored period choice even while it is not in effect.
        var raw = await _db.ScalarAsync<string>(
            "SELECT settings->>'attendance_mode' FROM campuses WHERE id = @c", new { c = _db.Campus });
        return Modes.Contains(raw) ? raw! : Default;
    }

    public async Task SaveAsync(string mode)
    {
        await new Authorizer(_db).RequireAsync("settings.manage");

        if (!Modes.Contains(mode))
            throw new DomainError("invalid", "Choose once a day or period by period.", 422);

        // The timetable is checked here and again on every read, because it can be switched off
        // after period is saved; GetAsync then falls back to daily.
        if (mode == "period" && !await new SchoolModules(_db).OnAsync("timetable"))
            throw new DomainError("needs_timetable",
                "Period-by-period attendance needs the timetable. Switch on “Timetable & substitutions” in Settings → Modules first.", 422);

        await _db.InTransactionAsync(async () =>
        {
            var was = await ChosenAsync();
            // Returning early skips the row lock, the update and the audit entry, so a repeated
            // save leaves updated_at untouched.
            if (was == mode) return;                       // saving what is already there is not an edit

            // Row lock on the campus so two concurrent saves queue behind each other for the rest
            // of this transaction.
            await _db.ExecuteAsync("SELECT id FROM campuses WHERE id = @c FOR UPDATE", new { c = _db.Campus });

            // coalesce lets jsonb_set work on a campus whose settings column is still null, and
            // the final true creates the key if it is missing.
            await _db.ExecuteAsync(
                "UPDATE campuses SET settings = jsonb_set(coalesce(settings, '{}'::jsonb), '{attendance_mode}', to_jsonb(@m::text), true), "
                + "updated_at = now() WHERE id = @c", new { c = _db.Campus, m = mode });

            // The previous value travels inside after, alongside the new one, and before stays
            // null.
            await new Audit(_db).RecordAsync("settings.attendance_mode", "campus", _db.Campus,
                before: null, after: new { was, mode });
        });
    }
}
