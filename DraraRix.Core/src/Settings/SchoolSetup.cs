/*
 * Reads and edits a school's setup data in SQL through the CampusSession. That data covers
 * calendar sessions and holidays, campuses under a plan limit, classes and their sections,
 * subjects and rooms, fee heads, per-class fee plans and bank accounts. Most public methods start
 * with GuardAsync, which checks the settings.manage permission and yields the campus the session
 * is on. Queries and writes are then scoped to that campus or, for subjects and fee heads, to the
 * whole school. Input is validated and normalised before any write, and bad input, duplicates and
 * missing rows raise DomainError with a code and an HTTP status. Most saves run inside
 * InTransactionAsync, queue changed sessions, classes, sections and fee heads on the Outbox inside
 * it, and record an Audit entry once it returns.
 */
using System.Text.RegularExpressions;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Licensing;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Settings;

/// <summary>
/// School Setup — the campuses, sessions, holidays, classes, sections, fees, bank accounts,
/// subjects and rooms a school runs on.
///
/// Every method requires the settings.manage permission and works on the current campus.
/// Creating a campus is limited by the plan's campus allowance; a new campus is seeded with
/// the current session and the current campus's classes.
/// </summary>
public sealed partial class SchoolSetup(CampusSession db)
{
    /// <summary>
    /// Accepts a whole string of 7 to 15 uppercase letters, digits or dashes. SaveCampusAsync
    /// strips whitespace and upper-cases the input before testing it, so lowercase letters never
    /// reach this check.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Z0-9\-]{7,15}$")]
    private static partial System.Text.RegularExpressions.Regex NtnPattern();

    /// <summary>The session dates and the days off — what the principal sees and adds to.</summary>
    public sealed record CalendarPage(
            IReadOnlyList<CalendarSession> Sessions,
            IReadOnlyList<HolidayRow> Holidays);

    /// <summary>
    /// One row of academic_sessions for the calendar page. The snake_case property names match the
    /// column names the query selects.
    /// </summary>
    public sealed class CalendarSession
    {
        public Guid id { get; set; }
        public string name { get; set; } = "";
        public DateOnly starts_on { get; set; }
        public DateOnly ends_on { get; set; }
        public bool is_current { get; set; }
    }

    /// <summary>
    /// A day off read from calendar_days; only rows of kind 'holiday' are read into it.
    /// </summary>
    public sealed class HolidayRow
    {
        public Guid id { get; set; }
        public DateOnly date { get; set; }
        public string label { get; set; } = "";
    }

    /// <summary>Every settings page needs settings.manage; returns the current campus.</summary>
    private async Task<Guid> GuardAsync()
    {
        // The permission check is awaited before the campus id is handed back. Callers scope their
        // queries with the returned value.
        await new Authorizer(db).RequireAsync("settings.manage");
        return db.Campus;
    }

    /// <summary>The current campus's sessions and its holidays from two months back on.</summary>
    public async Task<CalendarPage> CalendarAsync()
    {
        var campus = await GuardAsync();
        // Sessions come newest first by start date, with id breaking ties between sessions that
        // start on the same day.
        var sessions = (await db.QueryAsync<CalendarSession>(
            "SELECT id, name, starts_on, ends_on, is_current FROM academic_sessions " +
            "WHERE campus_id = @c ORDER BY starts_on DESC, id",
            new { c = campus })).ToList();
        // Holidays dated earlier than today minus two months are left out, so older days off drop
        // off the page while recent and future ones remain. id orders rows that share a date.
        var holidays = (await db.QueryAsync<HolidayRow>(
            "SELECT id, date, label FROM calendar_days " +
            "WHERE campus_id = @c AND kind = 'holiday' AND date >= @from ORDER BY date, id",
            new { c = campus, from = Clock.Today().AddMonths(-2) })).ToList();
        return new(sessions, holidays);
    }

    /// <summary>
    /// Parses an invariant-culture date from at most the first 10 characters of the trimmed text,
    /// so a timestamp such as yyyy-MM-ddTHH:mm:ss is cut to its date part first. Null, blank or
    /// unparsable text yields null, which callers treat as invalid.
    /// </summary>
    private static DateOnly? ParseDate(string? s) =>
            string.IsNullOrWhiteSpace(s) || !DateOnly.TryParse(
                    s.Trim().Length >= 10 ? s.Trim()[..10] : s.Trim(),
                    System.Globalization.CultureInfo.InvariantCulture, out var d) ? null : d;

    /// <summary>Adds every weekday of the date range as a holiday; Saturdays and Sundays are skipped.
    /// ON CONFLICT makes adding a day twice a no-op, and only days that are new are counted.</summary>
    public async Task<int> AddHolidayAsync(string? from, string? to, string? label)
    {
        var campus = await GuardAsync();
        // An empty end date makes the range a single day, because b takes a's value. When an end
        // date is given but cannot be parsed, b is null and the check below rejects it.
        var a = ParseDate(from); var b = string.IsNullOrWhiteSpace(to) ? a : ParseDate(to);
        var name = (label ?? "").Trim();
        // The DayNumber difference caps the span: an end 120 days after the start passes, which is
        // 121 calendar days inclusive, and an end 121 days after fails. A reversed range or a
        // blank label is rejected as well.
        if (a is null || b is null || a > b || b.Value.DayNumber - a.Value.DayNumber > 120 || name.Length == 0)
            throw new DomainError("invalid", "Give a name and a date range of at most 120 days.", 422);
        // An overlong label is cut to 80 characters rather than rejected.
        if (name.Length > 80) name = name[..80];
        var first = a.Value; var last = b.Value;
        // All inserts of the range share one transaction. The count it returns is both audited and
        // returned to the caller.
        var added = await db.InTransactionAsync(async () =>
        {
            var n = 0;
            // Trace: a Monday to the following Monday spans 8 days. The two weekend days are
            // skipped, so six inserts are attempted, and n ends at six when none of them conflicts
            // with an existing row.
            for (var d = first; d <= last; d = d.AddDays(1))
                if (d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
                    n += await db.ExecuteAsync(
                        "INSERT INTO calendar_days (id, tenant_id, campus_id, date, kind, label, created_at, updated_at)\n" +
                        "VALUES (@id, @t, @c, @d, 'holiday', @l, now(), now()) ON CONFLICT DO NOTHING",
                        new { id = Guid.CreateVersion7(), t = db.Tenant, c = campus, d, l = name });
            return n;
        });
        // Written after the transaction returns. It stores the range in yyyy-MM-dd form and the
        // number actually added, which is zero when every weekday was already present.
        await new Audit(db).RecordAsync("settings.holiday_added", "campus", campus, name,
            data: new
            {
                from = first.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                to = last.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                added
            });
        return added;
    }

    /// <summary>
    /// Deletes the given calendar_days ids of the current campus in one statement and returns how
    /// many rows went. Duplicate ids are collapsed first, and an empty list matches nothing and
    /// removes zero rows.
    /// </summary>
    public async Task<int> RemoveHolidaysAsync(IEnumerable<Guid> ids)
    {
        var campus = await GuardAsync();
        var list = ids.Distinct().ToArray();
        // Only holiday rows are removed.
        var removed = await db.InTransactionAsync(() => db.ExecuteAsync(
                "DELETE FROM calendar_days WHERE campus_id = @c AND id = ANY(@ids) AND kind = 'holiday'",
                new { c = campus, ids = list }));
        // Nothing is audited when no row matched, for example for ids of another campus or of days
        // that are not holidays.
        if (removed > 0)
            await new Audit(db).RecordAsync("settings.holiday_removed", "campus", campus,
                data: new { removed });
        return removed;
    }

    /// <summary>
    /// Single-id form of RemoveHolidaysAsync; through this Task return type its callers do not see
    /// the count.
    /// </summary>
    public Task RemoveHolidayAsync(Guid id) => RemoveHolidaysAsync([id]);

    /// <summary>Creates or edits a session of the current campus. The campus's first session
    /// becomes its current one.</summary>
    public async Task<Guid> SaveSessionAsync(Guid? id, string? name, string? startsOn, string? endsOn)
    {
        var campus = await GuardAsync();
        var n = (name ?? "").Trim();
        var s = ParseDate(startsOn); var e = ParseDate(endsOn);
        // The end must be strictly after the start, so a session that starts and ends on the same
        // day is rejected. A blank name or an unreadable date is rejected the same way.
        if (n.Length == 0 || s is null || e is null || e <= s)
            throw new DomainError("invalid", "Give the session a name and an end date after its start.", 422);
        if (n.Length > 40)
            throw new DomainError("invalid", "A session name has at most 40 characters.", 422);
        var saved = await db.InTransactionAsync(async () =>
        {
            // When id is null, the @id::uuid IS NULL test makes every session of the campus count.
            // When editing, the session's own row is excluded, so saving it under its current name
            // is allowed. Names compare exactly, so a difference in case counts as a different
            // name.
            if (await db.ScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM academic_sessions WHERE campus_id = @c AND name = @n AND (@id::uuid IS NULL OR id <> @id::uuid))",
                    new { c = campus, n, id }))
                throw DomainError.Of("duplicate", "There is already a session called :name.", ("name", n));
            Guid session;
            if (id is { } existing)
            {
                // The update is scoped to the current campus. An id that exists only on another
                // campus updates zero rows and is reported as not found.
                if (await db.ExecuteAsync(
                        "UPDATE academic_sessions SET name = @n, starts_on = @s, ends_on = @e, updated_at = now() WHERE id = @id AND campus_id = @c",
                        new { id = existing, c = campus, n, s, e }) == 0)
                    throw new DomainError("not_found", "Session not found.", 404);
                session = existing;
            }
            else
            {
                // The campus's first session becomes its current one.
                var current = !await db.ScalarAsync<bool>(
                        "SELECT EXISTS (SELECT 1 FROM academic_sessions WHERE campus_id = @c)", new { c = campus });
                session = Guid.CreateVersion7();
                await db.ExecuteAsync(
                    "INSERT INTO academic_sessions (id, tenant_id, campus_id, name, starts_on, ends_on, is_current, created_at, updated_at)\n" +
                    "VALUES (@id, @t, @c, @n, @s, @e, @cur, now(), now())",
                    new { id = session, t = db.Tenant, c = campus, n, s, e, cur = current });
            }
            // New and edited sessions alike are queued on the outbox, inside the same transaction
            // as the write.
            await new Outbox(db).UpsertAsync("academic_sessions", session);
            return session;
        });
        // Keyed by the session id returned from the transaction; only the trimmed name is
        // recorded.
        await new Audit(db).RecordAsync("settings.session_saved", "academic_session", saved, data: new { name = n });
        return saved;
    }

    // ── Campuses ─────────────────────────────────────────────────────────────────────────

    public sealed class CampusRow
    {
        public Guid id { get; set; }
        /// <summary>
        /// As SaveCampusAsync writes it: upper-case letters and digits only, at most 12, and unique
        /// among campuses.
        /// </summary>
        public string code { get; set; } = "";
        public string name { get; set; } = "";
        public string? name_ur { get; set; }
        public string? city { get; set; }
        public string? address { get; set; }
        public string? phone { get; set; }
        /// <summary>The campus's National Tax Number; null when none was entered.</summary>
        public string? ntn { get; set; }
        /// <summary>
        /// Receipt series prefix, set on creation; the update in SaveCampusAsync never writes this
        /// column.
        /// </summary>
        public string series_prefix { get; set; } = "";
        /// <summary>
        /// Only active campuses are counted against the plan's allowance when a new campus is
        /// created.
        /// </summary>
        public bool is_active { get; set; }
        /// <summary>Active students on the campus.</summary>
        public int students { get; set; }
    }

    /// <summary>What the principal may enter about a campus. The receipt series prefix is set
    /// when the campus is created and not changed afterwards.</summary>
    public sealed record CampusInput(
            string Name, string Code, string? SeriesPrefix = null,
            string? City = null, string? Address = null, string? Phone = null, string? Ntn = null);

    /// <summary>A plan's display name and its campus allowance — null is unlimited.</summary>
    private sealed record PlanLimit(string name, int? campuses);

    /// <summary>
    /// Fallback plan table. It is used when plan_catalog has no rows, and its basic entry is the
    /// last resort for an unknown plan code. Enterprise has a null allowance, which means no campus
    /// limit.
    /// </summary>
    private static readonly Dictionary<string, PlanLimit> BuiltInCampusLimits = new()
    {
        ["basic"] = new("Basic", 1),
        ["standard"] = new("Standard", 1),
        ["network"] = new("Network", 3),
        ["enterprise"] = new("Enterprise", null)
    };

    /// <summary>The school's campuses, oldest first, with their active student counts.</summary>
    public async Task<IReadOnlyList<CampusRow>> CampusesAsync()
    {
        // The permission is checked directly and no campus filter is applied. The list therefore
        // covers every campus row the query reaches, each with a correlated count of its students
        // whose status is 'active'.
        await new Authorizer(db).RequireAsync("settings.manage");
        return (await db.QueryAsync<CampusRow>(
            "SELECT c.id, c.code, c.name, c.name_ur, c.city, c.address, c.phone, c.series_prefix, c.ntn, c.is_active,\n" +
                "       (SELECT count(*)::int FROM students s WHERE s.campus_id = c.id AND s.status = 'active') AS students\n" +
                "FROM campuses c ORDER BY c.created_at, c.id")).ToList();
    }

    /// <summary>The campus allowance: an offline licence's own limit, otherwise the tenant's plan
    /// from the plan catalogue, or the built-in limits when the catalogue is empty.</summary>
    private async Task<PlanLimit> PlanAsync()
    {
        // The licence is evaluated for this session. Only an offline edition overrides the plan;
        // any other licence falls through to the tenant's plan_code.
        var licence = (await LicenceRuntime.For(db).EvaluateAsync(db)).Licence;
        // An offline licence names its plan with the first letter capitalised, so plan network
        // gives Network (Offline), while an empty or missing plan gives Offline. The licence's
        // LimitCampuses becomes the allowance.
        if (licence is not null && licence.Edition == "offline")
            return new PlanLimit(licence.Plan is { Length: > 0 } p
                                         ? char.ToUpperInvariant(p[0]) + p[1..] + " (Offline)"
                                         : "Offline", licence.LimitCampuses);
        var plan = await db.ScalarAsync<string?>(
            "SELECT plan_code FROM tenants WHERE id = @id", new { id = db.Tenant });
        // A tenant with no plan_code is treated as on trial, which allows three campuses without
        // reading the catalogue.
        var code = plan ?? "trial";
        if (code == "trial")
            return new PlanLimit("Trial", 3);
        // The catalogue is read in sort order and keyed by plan code; a null campuses value means
        // no limit.
        var catalog = (await db.QueryAsync<(string code, string name, int? campuses)>(
            "SELECT code, name, campuses::int AS campuses FROM plan_catalog ORDER BY sort"))
            .ToDictionary(p => p.code, p => new PlanLimit(p.name, p.campuses));
        if (catalog.Count == 0) catalog = BuiltInCampusLimits;
        // Lookup order is the tenant's code in the chosen table, then that table's basic entry,
        // then the built-in Basic with one campus. Trace: code standard with an empty catalogue
        // gives Standard with 1. An unlisted code in a catalogue without basic gives the built-in
        // Basic with 1.
        return catalog.GetValueOrDefault(code) ?? catalog.GetValueOrDefault("basic")
               ?? BuiltInCampusLimits["basic"];
    }

    /// <summary>Any existing campus can be edited; a new one is accepted only below the plan's
    /// campus allowance, and the current session and classes are seeded into it.</summary>
    public async Task<Guid> SaveCampusAsync(Guid? id, CampusInput input)
    {
        await new Authorizer(db).RequireAsync("settings.manage");
        // Codes keep only ASCII letters and digits and are upper-cased, so input north-1 becomes
        // NORTH1. The receipt prefix is cleaned the same way.
        var code = NotAlnum().Replace(input.Code ?? "", "").ToUpperInvariant();
        var prefix = NotAlnum().Replace(input.SeriesPrefix ?? "", "").ToUpperInvariant();
        var name = (input.Name ?? "").Trim();
        // The prefix is required and length-checked only when creating (id is null); on edit it is
        // ignored, because the update never writes series_prefix. The limits apply after cleaning,
        // so a code typed with dashes or spaces may still fit in 12.
        if (name.Length == 0 || code.Length == 0 || id is null && prefix.Length == 0)
            throw new DomainError("invalid", "Give the campus a name, a short code and a receipt prefix.", 422);
        if (code.Length > 12 || id is null && prefix.Length > 8)
            throw new DomainError("invalid",
                "The campus code has at most 12 letters and digits, the receipt prefix at most 8.", 422);

        // The allowance check runs only for new campuses, before the transaction; editing an
        // existing campus is never blocked by the plan.
        if (id is null)
        {
            var plan = await PlanAsync();
            // Only active campuses count against the allowance.
            var count = await db.ScalarAsync<int>(
                "SELECT count(*)::int FROM campuses WHERE is_active");
            // With an allowance of 3 and 3 active campuses, count >= allowed is true and the
            // request fails with status 402. A null allowance skips the check.
            if (plan.campuses is { } allowed && count >= allowed)
                throw DomainError.Of("plan_limit", "Your :plan plan includes :n campus(es). Move to a larger plan to add another.", 402, ("plan", plan.name), ("n", allowed));
        }

        // NTN: letters, digits and dashes. Empty clears it; any other value must match the pattern.
        string? ntn = null;
        // A null Ntn leaves ntn null, and keepNtn below then tells the update to keep the stored
        // value. Whitespace is removed before the pattern test, so 1234567 - 8 becomes 1234567-8
        // and passes with 9 characters.
        if (input.Ntn is not null)
        {
            var cleaned = Regex.Replace(input.Ntn, @"\s+", "").ToUpperInvariant();
            // Text that is only whitespace cleans to empty and becomes null, which on an edit
            // clears the stored NTN.
            ntn = cleaned is { Length: > 0 } ? cleaned : null;
            if (ntn is not null && !NtnPattern().IsMatch(ntn))
                throw new DomainError("invalid",
                    "An NTN has 7 to 15 letters and digits (e.g. 1234567-8).", 422);
        }

        // The code and prefix duplicate checks run inside the same transaction as the insert or
        // update they guard.
        var saved = await db.InTransactionAsync(async () =>
        {
            // Campus codes must be unique among all campus rows the query reaches, not just the
            // current campus; an edit excludes its own row through @id.
            if (await db.ScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM campuses WHERE code = @code AND (@id::uuid IS NULL OR id <> @id::uuid))",
                    new { code, id }))
                throw DomainError.Of("duplicate", "The campus code :code is already used.", ("code", code));
            // One parameter object serves the update, and the insert reuses its clipped city,
            // address and phone. Clip trims, turns blank fields into null and caps city and
            // address at 255 characters and phone at 30.
            var data = new
            {
                id, n = name, code,
                city = Clip(input.City, 255), address = Clip(input.Address, 255), phone = Clip(input.Phone, 30),
                ntn, keepNtn = input.Ntn is null
            };
            if (id is { } existing)
            {
                // CASE WHEN @keepNtn keeps the stored ntn when the input's Ntn was null; otherwise
                // @ntn, possibly null, overwrites it. Zero updated rows means the id matched no
                // campus.
                if (await db.ExecuteAsync(
                        "UPDATE campuses SET name = @n, code = @code, city = @city, address = @address, phone = @phone,\n" +
                        "    ntn = CASE WHEN @keepNtn THEN ntn ELSE @ntn END, updated_at = now() WHERE id = @id", data) == 0)
                    throw new DomainError("not_found", "Campus not found.", 404);
                return existing;
            }
            // Prefix uniqueness is checked only on this create path, since the prefix is not
            // changed on edit.
            if (await db.ScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM campuses WHERE series_prefix = @p)", new { p = prefix }))
                throw DomainError.Of("duplicate", "The receipt prefix :prefix is already used.", ("prefix", prefix));
            var campus = Guid.CreateVersion7();
            // A new campus gets the Asia/Karachi time zone and an empty JSON settings object. It
            // is active from the start, so it counts against the allowance at once.
            await db.ExecuteAsync(
                "INSERT INTO campuses (id, tenant_id, code, name, city, address, phone, ntn, series_prefix, timezone, settings, is_active, created_at, updated_at)\n" +
                "VALUES (@id, @t, @code, @n, @city, @address, @phone, @ntn, @p, 'Asia/Karachi', '{}'::jsonb, true, now(), now())",
                new { id = campus, t = db.Tenant, code, n = name, data.city, data.address, data.phone, ntn, p = prefix });
            // The new campus starts with the current session's name and dates and the current
            // campus's classes, so it is immediately usable.
            var outbox = new Outbox(db);
            // CurrentSessionAsync reads the session of db.Campus, the campus the caller is on, not
            // the campus just inserted. When that campus has no current session, neither a session
            // nor classes are copied.
            if (await CurrentSessionAsync() is { } session)
            {
                var cid = Guid.CreateVersion7();
                // The copied session is inserted as current, so the new campus's only session is
                // its current one, as SaveSessionAsync does for a first session.
                await db.ExecuteAsync(
                    "INSERT INTO academic_sessions (id, tenant_id, campus_id, name, starts_on, ends_on, is_current, created_at, updated_at)\n" +
                    "VALUES (@id, @t, @c, @n, @s, @e, true, now(), now())",
                    new { id = cid, t = db.Tenant, c = campus, n = session.name, s = session.starts_on, e = session.ends_on });
                await outbox.UpsertAsync("academic_sessions", cid);
                // Classes of db.Campus are copied by name, Urdu name and level order, each with a
                // fresh id and its own outbox entry. program_id, sections and fee plans are not
                // copied.
                foreach (var src in await db.QueryAsync<(string name, string? name_ur, int level_order)>(
                    "SELECT name, name_ur, level_order::int FROM school_classes WHERE campus_id = @c ORDER BY level_order, id",
                    new { c = db.Campus }))
                {
                    var cls = Guid.CreateVersion7();
                    await db.ExecuteAsync(
                        "INSERT INTO school_classes (id, tenant_id, campus_id, name, name_ur, level_order, created_at, updated_at) VALUES (@id, @t, @c, @n, @ur, @o, now(), now())",
                        new { id = cls, t = db.Tenant, c = campus, n = src.name, ur = src.name_ur, o = src.level_order });
                    await outbox.UpsertAsync("school_classes", cls);
                }
            }
            return campus;
        });
        // Written after the transaction with the cleaned name and code; creates and edits use the
        // same event name.
        await new Audit(db).RecordAsync("settings.campus_saved", "campus", saved, data: new { name, code });
        return saved;
    }

    // ── Classes and sections ─────────────────────────────────────────────────────────────

    public sealed class SessionRow
    {
        public Guid id { get; set; }
        public string name { get; set; } = "";
        public DateOnly starts_on { get; set; }
        public DateOnly ends_on { get; set; }
    }

    /// <summary>The school's current academic session for the current campus.</summary>
    public Task<SessionRow?> CurrentSessionAsync() => db.FirstOrDefaultAsync<SessionRow>(
            "SELECT id, name, starts_on, ends_on FROM academic_sessions WHERE campus_id = @c AND is_current",
            new { c = db.Campus });

    /// <summary>
    /// A section with its class teacher's name from a left join, null when no teacher is set, and a
    /// count of its active enrollments.
    /// </summary>
    public sealed class SectionRow
    {
        public Guid id { get; set; }
        public Guid class_id { get; set; }
        public Guid session_id { get; set; }
        public string name { get; set; } = "";
        public string medium { get; set; } = "";
        public string shift { get; set; } = "";
        /// <summary>
        /// SaveSectionAsync stores null here when no positive capacity was given.
        /// </summary>
        public int? capacity { get; set; }
        public Guid? class_teacher_id { get; set; }
        public string? class_teacher { get; set; }
        public int students { get; set; }
    }

    /// <summary>
    /// A class with its sections of the current session, attached in memory by ClassesAsync. The
    /// list stays empty when there is no current session or the class has no sections.
    /// </summary>
    public sealed class ClassRow
    {
        public Guid id { get; set; }
        public Guid? program_id { get; set; }
        public string name { get; set; } = "";
        public string? name_ur { get; set; }
        public int level_order { get; set; }
        public IReadOnlyList<SectionRow> sections { get; set; } = [];
    }

    /// <summary>The campus's classes in order, each with its sections for the current session.</summary>
    public async Task<IReadOnlyList<ClassRow>> ClassesAsync()
    {
        var campus = await GuardAsync();
        var session = await CurrentSessionAsync();
        // Sections are fetched once for the whole session and grouped below, rather than queried
        // class by class. With no current session no query runs and every class comes back without
        // sections.
        var sections = session is null ? new List<SectionRow>() : (await db.QueryAsync<SectionRow>(
            "SELECT s.id, s.class_id, s.session_id, s.name, s.medium, s.shift, s.capacity::int AS capacity, s.class_teacher_id, u.name AS class_teacher,\n" +
            "       (SELECT count(*)::int FROM enrollments e WHERE e.section_id = s.id AND e.status = 'active') AS students\n" +
            "FROM sections s LEFT JOIN users u ON u.id = s.class_teacher_id WHERE s.session_id = @s ORDER BY s.name",
            new { s = session.id })).ToList();
        // Classes are ordered by level_order only, so rows sharing a level come back in whatever
        // order the database returns them.
        var classes = (await db.QueryAsync<ClassRow>(
                "SELECT id, program_id, name, name_ur, level_order::int AS level_order FROM school_classes WHERE campus_id = @c ORDER BY level_order",
                new { c = campus })).ToList();
        // Each class takes the sections whose class_id matches, keeping the section query's order
        // by name.
        foreach (var c in classes)
            c.sections = sections.Where(s => s.class_id == c.id).ToList();
        return classes;
    }

    /// <summary>
    /// Positional record filled from the id and name columns of TeachersAsync; DISTINCT there
    /// collapses a user with several active staff memberships into one row.
    /// </summary>
    public sealed record Teacher(Guid id, string name);

    /// <summary>Active staff members, who may be made class teachers.</summary>
    public async Task<IReadOnlyList<Teacher>> TeachersAsync() =>
        (await db.QueryAsync<Teacher>(
            "SELECT DISTINCT u.id, u.name FROM memberships m JOIN users u ON u.id = m.user_id WHERE m.kind = 'staff' AND m.is_active ORDER BY u.name, u.id"))
            .ToList();

    /// <summary>Create or rename a class of the current campus.</summary>
    public async Task<Guid> SaveClassAsync(Guid? id, string? name, string? nameUr, int order)
    {
        var campus = await GuardAsync();
        var n = (name ?? "").Trim();
        if (n.Length == 0)
            throw new DomainError("name_required", "Give the class a name, for example Class 6 or Intermediate Part I.", 422);
        // A blank Urdu name is stored as null; a non-blank one is kept exactly as given, without
        // trimming.
        var ur = string.IsNullOrWhiteSpace(nameUr) ? null : nameUr;
        var saved = await db.InTransactionAsync(async () =>
        {
            // Class names are unique per campus regardless of case: lower(name) in SQL is compared
            // with the name lower-cased in C#, so Class 6 and class 6 clash.
            if (await db.ScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM school_classes WHERE campus_id = @c AND lower(name) = @n AND (@id::uuid IS NULL OR id <> @id::uuid))",
                    new { c = campus, n = n.ToLowerInvariant(), id }))
                throw DomainError.Of("duplicate", "There is already a class called :name.", ("name", n));
            Guid cls;
            if (id is { } existing)
            {
                // Scoped to the current campus. The caller's level order replaces the stored one
                // on every edit.
                if (await db.ExecuteAsync(
                        "UPDATE school_classes SET name = @n, name_ur = @ur, level_order = @o, updated_at = now() WHERE id = @id AND campus_id = @c",
                        new { id = existing, c = campus, n, ur, o = order }) == 0)
                    throw new DomainError("not_found", "Class not found.", 404);
                cls = existing;
            }
            else
            {
                cls = Guid.CreateVersion7();
                await db.ExecuteAsync(
                    "INSERT INTO school_classes (id, tenant_id, campus_id, name, name_ur, level_order, created_at, updated_at) VALUES (@id, @t, @c, @n, @ur, @o, now(), now())",
                    new { id = cls, t = db.Tenant, c = campus, n, ur, o = order });
            }
            await new Outbox(db).UpsertAsync("school_classes", cls);
            return cls;
        });
        // Keyed to the campus rather than the class; only the trimmed name is recorded.
        await new Audit(db).RecordAsync("settings.class_saved", "campus", campus, data: new { name = n });
        return saved;
    }

    /// <summary>Create or edit a section of a class in the current session. The class teacher,
    /// if any, must be an active staff member.</summary>
    public async Task<Guid> SaveSectionAsync(Guid? id, Guid classId, string? name, string? medium, string? shift, int? capacity, Guid? classTeacherId)
    {
        var campus = await GuardAsync();
        // Sections are saved into the current session, so a current session has to exist before
        // any section can be saved.
        var session = await CurrentSessionAsync() ?? throw new DomainError("no_session", "Create the academic session first.", 422);
        // A blank medium or shift defaults to english or morning. A value outside the allowed
        // pairs is rejected by the same check as a blank name.
        medium = string.IsNullOrEmpty(medium) ? "english" : medium;
        shift = string.IsNullOrEmpty(shift) ? "morning" : shift;
        if (medium is not ("english" or "urdu") || shift is not ("morning" or "evening")
            || string.IsNullOrWhiteSpace(name))
            throw new DomainError("invalid", "Give the section a name, medium and shift.", 422);
        // Runs before the transaction and accepts any user with an active staff membership, on any
        // campus.
        if (classTeacherId is { } teacher && !await db.ScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM memberships WHERE user_id = @u AND kind = 'staff' AND is_active)", new { u = teacher }))
            throw new DomainError("bad_teacher", "Choose an active staff member as class teacher.", 422);
        var saved = await db.InTransactionAsync(async () =>
        {
            // The class must belong to the current campus; a class id from another campus is
            // reported as not found.
            if (!await db.ScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM school_classes WHERE campus_id = @c AND id = @id)",
                    new { c = campus, id = classId }))
                throw new DomainError("not_found", "Class not found.", 404);
            // Names are stored trimmed and upper-cased, so a and A are the same section. A
            // capacity of zero or less, or none at all, is stored as null.
            var upper = name!.Trim().ToUpperInvariant();
            int? cap = capacity is > 0 ? capacity : null;
            // A section name is unique per session, class and shift.
            if (await db.ScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM sections WHERE session_id = @s AND class_id = @cls AND shift = @sh AND name = @n AND (@id::uuid IS NULL OR id <> @id::uuid))",
                    new { s = session.id, cls = classId, sh = shift, n = upper, id }))
                throw new DomainError("duplicate", "That section already exists for this class and shift.", 422);
            Guid sec;
            if (id is { } existing)
            {
                // An edit may move the section to another class of the campus but keeps its
                // session_id. The update is scoped to the current campus.
                if (await db.ExecuteAsync(
                        "UPDATE sections SET class_id = @cls, name = @n, medium = @m, shift = @sh, capacity = @cap, class_teacher_id = @teach, updated_at = now()\n" +
                        "WHERE id = @id AND campus_id = @c",
                        new { id = existing, c = campus, cls = classId, n = upper, m = medium, sh = shift, cap, teach = classTeacherId }) == 0)
                    throw new DomainError("not_found", "Section not found.", 404);
                sec = existing;
            }
            else
            {
                sec = Guid.CreateVersion7();
                await db.ExecuteAsync(
                    "INSERT INTO sections (id, tenant_id, campus_id, session_id, class_id, name, medium, shift, capacity, class_teacher_id, created_at, updated_at)\n" +
                    "VALUES (@id, @t, @c, @s, @cls, @n, @m, @sh, @cap, @teach, now(), now())",
                    new { id = sec, t = db.Tenant, c = campus, s = session.id, cls = classId, n = upper, m = medium, sh = shift, cap, teach = classTeacherId });
            }
            await new Outbox(db).UpsertAsync("sections", sec);
            return sec;
        });
        // Keyed to the campus; carries the name argument as it was passed.
        await new Audit(db).RecordAsync("settings.section_saved", "campus", campus, data: new { name });
        return saved;
    }

    /// <summary>Delete a section that nothing references; one that has students, a timetable,
    /// exams or attendance is kept (their history needs the section).</summary>
    public async Task DeleteSectionAsync(Guid id)
    {
        var campus = await GuardAsync();
        // Any enrollment, timetable entry, exam paper or attendance register that points at the
        // section blocks deletion, whatever its status. Enrollments here are not limited to active
        // ones.
        if (await db.ScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM enrollments WHERE section_id = @id) OR EXISTS (SELECT 1 FROM timetable_entries WHERE section_id = @id)\n" +
                "    OR EXISTS (SELECT 1 FROM exam_papers WHERE section_id = @id) OR EXISTS (SELECT 1 FROM attendance_registers WHERE section_id = @id)",
                new { id }))
            throw new DomainError("in_use", "This section has students, a timetable, exams or attendance, so it is kept for the record.", 422);
        // Scoped by campus, so an id from another campus deletes nothing and raises no error.
        await db.ExecuteAsync("DELETE FROM sections WHERE campus_id = @c AND id = @id", new { c = campus, id });
    }

    /// <summary>
    /// Allowed fee frequencies; SaveFeeStructureAsync rejects any frequency not in this list.
    /// </summary>
    public static readonly IReadOnlyList<string> Frequencies = ["monthly", "one_time", "annual"];
    /// <summary>
    /// Allowed room kinds, checked by SaveRoomAsync, which uses classroom when no kind is given.
    /// </summary>
    public static readonly IReadOnlyList<string> RoomKinds = ["classroom", "lab", "hall", "other"];

    /// <summary>Trims a value; empty becomes null and a longer one is cut to the maximum.</summary>
    internal static string? Clip(string? s, int max)
    {
        // Trace: Clip of "  abcdef  " with max 3 trims to abcdef and then cuts it to abc. Clip of
        // null or of "   " returns null.
        var value = (s ?? "").Trim();
        if (value.Length == 0) return null;
        return value.Length <= max ? value : value[..max];
    }

    /// <summary>
    /// Null-safe trim that, unlike Clip, keeps empty text as an empty string, so callers can test
    /// its Length.
    /// </summary>
    internal static string Tidy(string? s) => (s ?? "").Trim();

    // ── Subjects ─────────────────────────────────────────────────────────────────────────
    public sealed class SubjectRow
    {
        public Guid id { get; set; }
        public string code { get; set; } = "";
        public string name { get; set; } = "";
        public string? name_ur { get; set; }
    }

    /// <summary>
    /// SaveRoomAsync stores a null capacity unless it was given a value from 1 to 32767.
    /// </summary>
    public sealed class RoomRow
    {
        public Guid id { get; set; }
        public string name { get; set; } = "";
        public string kind { get; set; } = "";
        public int? capacity { get; set; }
    }

    public sealed record SubjectsPage(IReadOnlyList<SubjectRow> Subjects, IReadOnlyList<RoomRow> Rooms);

    /// <summary>
    /// Subjects are read without a campus filter, so the whole school shares them; rooms are listed
    /// for the current campus only. Both are ordered by name, then id.
    /// </summary>
    public async Task<SubjectsPage> SubjectsAsync()
    {
        var campus = await GuardAsync();
        var subjects = (await db.QueryAsync<SubjectRow>(
            "SELECT id, code, name, name_ur FROM subjects ORDER BY name, id")).ToList();
        var rooms = (await db.QueryAsync<RoomRow>(
            "SELECT id, name, kind, capacity::int AS capacity FROM rooms WHERE campus_id = @c ORDER BY name, id", new { c = campus })).ToList();
        return new SubjectsPage(subjects, rooms);
    }

    /// <summary>
    /// Matches every character except ASCII letters, digits and underscore. Fee head codes are
    /// cleaned with it, so an underscore survives there, while NotAlnum drops it from subject and
    /// campus codes.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[^A-Za-z0-9_]")]
    private static partial System.Text.RegularExpressions.Regex NotCode();

    public async Task<Guid> SaveSubjectAsync(Guid? id, string? code, string? name, string? nameUr)
    {
        await GuardAsync();
        // Subject codes keep letters and digits only and are upper-cased, so eng-1 becomes ENG1.
        // The 20-character limit applies after cleaning.
        var c = NotAlnum().Replace(code ?? "", "").ToUpperInvariant();
        var n = (name ?? "").Trim();
        if (c.Length == 0 || c.Length > 20 || n.Length == 0)
            throw new DomainError("invalid", "Give the subject a short code and a name.", 422);
        // The code must be unique across the school; an edit excludes the subject's own row.
        if (await db.ScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM subjects WHERE code = @c AND (@id::uuid IS NULL OR id <> @id::uuid))",
                new { c, id }))
            throw DomainError.Of("duplicate", "The code :code is already used.", ("code", c));
        // The Urdu name is trimmed and stored as null when blank.
        var ur = string.IsNullOrWhiteSpace(nameUr) ? null : nameUr.Trim();
        Guid saved;
        if (id is { } existing)
        {
            // Subjects have no campus column here, so the id alone selects the row.
            if (await db.ExecuteAsync(
                    "UPDATE subjects SET code = @c, name = @n, name_ur = @ur, updated_at = now() WHERE id = @id",
                    new { id = existing, c, n, ur }) == 0)
                throw new DomainError("not_found", "Subject not found.", 404);
            saved = existing;
        }
        else
        {
            saved = Guid.CreateVersion7();
            await db.ExecuteAsync(
                "INSERT INTO subjects (id, tenant_id, code, name, name_ur, created_at, updated_at) VALUES (@id, @t, @c, @n, @ur, now(), now())",
                new { id = saved, t = db.Tenant, c, n, ur });
        }
        // The audit data holds the cleaned code and trimmed name under the keys c and n.
        await new Audit(db).RecordAsync("settings.subject_saved", "subject", saved, data: new { c, n });
        return saved;
    }

    public async Task<Guid> SaveRoomAsync(Guid? id, string? name, string? kind, int? capacity)
    {
        var campus = await GuardAsync();
        var n = (name ?? "").Trim();
        // An empty kind defaults to classroom; anything not listed in RoomKinds fails the check
        // below.
        kind = string.IsNullOrEmpty(kind) ? "classroom" : kind;
        if (n.Length == 0 || !RoomKinds.Contains(kind))
            throw new DomainError("invalid", "Give the room a name and type.", 422);
        if (n.Length > 40)
            throw new DomainError("invalid", "A room name has at most 40 characters.", 422);
        // Capacity is kept only from 1 to 32767 (short.MaxValue). Zero, negatives, null and values
        // such as 40000 are stored as null rather than rejected.
        int? cap = capacity is > 0 and <= short.MaxValue ? capacity : null;
        // Room names are unique per campus with exact, case-sensitive comparison, and the room
        // being edited is excluded.
        if (await db.ScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM rooms WHERE campus_id = @c AND name = @n AND (@id::uuid IS NULL OR id <> @id::uuid))",
                new { c = campus, n, id }))
            throw DomainError.Of("duplicate", "There is already a room called :name.", ("name", n));
        Guid saved;
        if (id is { } existing)
        {
            if (await db.ExecuteAsync(
                    "UPDATE rooms SET name = @n, kind = @k, capacity = @cap, updated_at = now() WHERE id = @id AND campus_id = @c",
                    new { id = existing, c = campus, n, k = kind, cap }) == 0)
                throw new DomainError("not_found", "Room not found.", 404);
            saved = existing;
        }
        else
        {
            saved = Guid.CreateVersion7();
            await db.ExecuteAsync(
                "INSERT INTO rooms (id, tenant_id, campus_id, name, kind, capacity, created_at, updated_at) VALUES (@id, @t, @c, @n, @k, @cap, now(), now())",
                new { id = saved, t = db.Tenant, c = campus, n, k = kind, cap });
        }
        await new Audit(db).RecordAsync("settings.room_saved", "room", saved, data: new { name = n, kind });
        return saved;
    }

    // ── Fees ─────────────────────────────────────────────────────────────────────────────

    [System.Text.RegularExpressions.GeneratedRegex("^PK\\d{2}[A-Z]{4}\\d{16}$")]
    private static partial System.Text.RegularExpressions.Regex PkIban();

    /// <summary>
    /// Everything the fee page needs in one object. Session is null when the campus has no current
    /// session, and Plans is then empty.
    /// </summary>
    public sealed record FeesPage(SessionRow? Session, IReadOnlyList<FeeHeadRow> Heads,
                                  IReadOnlyList<ClassChoice> Classes, IReadOnlyList<FeePlanRow> Plans,
                                  IReadOnlyList<BankRow> Banks);
    public sealed class FeeHeadRow
    {
        public Guid id { get; set; }
        public string code { get; set; } = "";
        public string name { get; set; } = "";
        public string? name_ur { get; set; }
        public string kind { get; set; } = "";
        public int sort_order { get; set; }
        public bool is_active { get; set; }
    }
    /// <summary>
    /// One plan row: a class's amount for a fee head from effective_from on. effective_to is null
    /// while the plan is open.
    /// </summary>
    public sealed class FeePlanRow
    {
        public Guid id { get; set; }
        public Guid class_id { get; set; }
        public Guid fee_head_id { get; set; }
        public decimal amount { get; set; }
        public string frequency { get; set; } = "";
        /// <summary>
        /// Day of the month, from 1 to 28 as SaveFeeStructureAsync stores it.
        /// </summary>
        public int due_day { get; set; }
        public DateOnly effective_from { get; set; }
        public DateOnly? effective_to { get; set; }
    }
    public sealed class BankRow
    {
        public Guid id { get; set; }
        public string bank_name { get; set; } = "";
        public string? branch_name { get; set; }
        public string? branch_code { get; set; }
        public string account_title { get; set; } = "";
        public string account_no { get; set; } = "";
        public string? iban { get; set; }
        public bool is_default { get; set; }
    }
    /// <summary>A class of the campus to set fees for.</summary>
    public sealed record ClassChoice(Guid id, string name);
    /// <summary>
    /// Raw bank fields as entered. SaveBankAsync trims them, checks their lengths and normalises
    /// Iban before storing.
    /// </summary>
    public sealed record BankInput(string BankName, string AccountTitle, string AccountNo,
                                   string? BranchName = null, string? BranchCode = null,
                                   string? Iban = null, bool IsDefault = false);

    public async Task<FeesPage> FeesAsync()
    {
        var campus = await GuardAsync();
        // Plans are read only for the current session, and the list stays empty without one. Among
        // rows still open or ending today or later, DISTINCT ON keeps the one with the latest
        // effective_from for each class and head. A plan starting in the future is therefore shown
        // instead of the running one.
        var session = await CurrentSessionAsync();
        // The classes' current plan: per class and fee head, the most recent plan row wins.
        var plans = session is null ? new List<FeePlanRow>() : (await db.QueryAsync<FeePlanRow>(
            "SELECT DISTINCT ON (class_id, fee_head_id) id, class_id, fee_head_id, amount, frequency, due_day::int AS due_day, effective_from, effective_to\n" +
            "FROM fee_plans WHERE session_id = @s AND (effective_to IS NULL OR effective_to >= @today)\n" +
            "ORDER BY class_id, fee_head_id, effective_from DESC",
            new { s = session.id, today = Clock.Today() })).ToList();
        // Fee heads are school-wide and include inactive ones, ordered by sort_order, then name
        // and id.
        var heads = (await db.QueryAsync<FeeHeadRow>(
            "SELECT id, code, name, name_ur, kind, sort_order::int AS sort_order, is_active FROM fee_heads ORDER BY sort_order, name, id")).ToList();
        // Only classes of the current campus, in level order.
        var classes = (await db.QueryAsync<ClassChoice>(
            "SELECT id, name FROM school_classes WHERE campus_id = @c ORDER BY level_order, id", new { c = campus })).ToList();
        // Bank accounts list the default first, then the oldest.
        var banks = (await db.QueryAsync<BankRow>(
            "SELECT id, bank_name, branch_name, branch_code, account_title, account_no, iban, is_default FROM bank_accounts WHERE campus_id = @c ORDER BY is_default DESC, created_at, id", new { c = campus })).ToList();
        return new FeesPage(session, heads, classes, plans, banks);
    }

    public async Task<Guid> SaveFeeHeadAsync(Guid? id, string? code, string? name,
                                              string? nameUr, string? kind, int order, bool active)
    {
        await GuardAsync();
        // Fee head codes keep letters, digits and underscores and are upper-cased, so adm fee_1
        // becomes ADMFEE_1.
        var c = NotCode().Replace(code ?? "", "").ToUpperInvariant();
        var n = (name ?? "").Trim();
        // A blank kind defaults to income; only income and refundable_deposit are accepted.
        kind = string.IsNullOrEmpty(kind) ? "income" : kind;
        if (c.Length == 0 || c.Length > 20 || n.Length == 0
            || kind is not ("income" or "refundable_deposit"))
            throw new DomainError("invalid", "Give the fee head a code, a name and a type.", 422);
        var ur = string.IsNullOrWhiteSpace(nameUr) ? null : nameUr.Trim();
        // sort_order is clamped to the range of a short, so 100000 is stored as 32767 and -100000
        // as -32768.
        var sort = Math.Clamp(order, short.MinValue, short.MaxValue);
        var saved = await db.InTransactionAsync(async () =>
        {
            // Codes must be unique across the school, with the edited head excluded.
            if (await db.ScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM fee_heads WHERE code = @c AND (@id::uuid IS NULL OR id <> @id::uuid))",
                    new { c, id }))
                throw DomainError.Of("duplicate", "The code :code is already used.", ("code", c));
            Guid head;
            if (id is { } existing)
            {
                if (await db.ExecuteAsync(
                        "UPDATE fee_heads SET code = @c, name = @n, name_ur = @ur, kind = @k, sort_order = @s, is_active = @a, updated_at = now() WHERE id = @id",
                        new { id = existing, c, n, ur, k = kind, s = sort, a = active }) == 0)
                    throw new DomainError("not_found", "Fee head not found.", 404);
                head = existing;
            }
            else
            {
                head = Guid.CreateVersion7();
                await db.ExecuteAsync(
                    "INSERT INTO fee_heads (id, tenant_id, code, name, name_ur, kind, sort_order, is_active, created_at, updated_at)\n" +
                    "VALUES (@id, @t, @c, @n, @ur, @k, @s, @a, now(), now())",
                    new { id = head, t = db.Tenant, c, n, ur, k = kind, s = sort, a = active });
            }
            // Creates and edits alike are queued on the outbox inside the transaction.
            await new Outbox(db).UpsertAsync("fee_heads", head);
            return head;
        });
        await new Audit(db).RecordAsync("settings.fee_head_saved", "fee_head", saved,
            data: new { code = c, name = n, kind, is_active = active });
        return saved;
    }

    /// <summary>
    /// The open plan of one grid cell, read under FOR UPDATE by SaveFeeStructureAsync and compared
    /// with the new values.
    /// </summary>
    private sealed class PlanNow
    {
        public Guid id { get; set; }
        public decimal amount { get; set; }
        public string frequency { get; set; } = "";
        public int due_day { get; set; }
        public DateOnly effective_from { get; set; }
    }

    /// <summary>
    /// Applies a grid of class id to fee head id to amount text from a start date and returns how
    /// many cells changed. Each changed cell closes or replaces its open plan, and a positive
    /// amount opens a new plan from that date. A blank or zero amount ends an existing fee from
    /// that date. All cells are written in one transaction.
    /// </summary>
    public async Task<int> SaveFeeStructureAsync(
        IReadOnlyDictionary<Guid, IReadOnlyDictionary<Guid, string>> grid, string? frequency,
        IReadOnlyDictionary<Guid, string>? frequencies,
        int dueDay, string? from)
    {
        var campus = await GuardAsync();
        var session = await CurrentSessionAsync() ?? throw new DomainError("no_session", "Create the academic session first.", 422);
        // frequency is the fallback for heads that have no entry of their own in frequencies; it
        // defaults to monthly.
        var fallback = string.IsNullOrEmpty(frequency) ? "monthly" : frequency;
        var freqs = frequencies ?? new Dictionary<Guid, string>();
        // The fallback and each per-head frequency are checked against Frequencies, including
        // entries for heads that do not appear in the grid.
        foreach (var f in freqs.Values.Prepend(fallback))
            if (!Frequencies.Contains(f))
                throw new DomainError("invalid", "Choose how often each fee is due: monthly, once, or yearly.", 422);
        // Due days stop at 28, a day that exists in every month.
        if (dueDay is < 1 or > 28)
            throw new DomainError("invalid", "Choose a due day between 1 and 28.", 422);
        DateOnly start;
        // An empty start date means today. Otherwise the first 10 characters of the trimmed text
        // are parsed as ParseDate does, but a bad value raises an error instead of yielding null.
        if (string.IsNullOrWhiteSpace(from))
            start = Clock.Today();
        else if (!DateOnly.TryParse(from.Trim().Length >= 10 ? from.Trim()[..10] : from.Trim(),
                    System.Globalization.CultureInfo.InvariantCulture, out start))
            throw new DomainError("invalid", "Choose the date the new fees start from.", 422);
        // Valid classes and heads are read once into sets before the transaction. Classes are
        // limited to the current campus; heads are school-wide.
        var classes = (await db.QueryAsync<Guid>(
            "SELECT id FROM school_classes WHERE campus_id = @c", new { c = campus })).ToHashSet();
        var heads = (await db.QueryAsync<Guid>("SELECT id FROM fee_heads")).ToHashSet();
        var changed = 0;
        await db.InTransactionAsync(async () =>
        {
            foreach (var (classId, row) in grid)
            {
                foreach (var (headId, raw) in row)
                {
                    // A single unknown class or head anywhere in the grid throws from inside the
                    // transaction body and ends the whole save.
                    if (!classes.Contains(classId) || !heads.Contains(headId))
                        throw new DomainError("invalid", "Choose classes of this campus and fee heads of this school.", 422);
                    // The head's own frequency takes precedence over the fallback.
                    var freq = freqs.TryGetValue(headId, out var f) ? f : fallback;
                    var text = (raw ?? "").Trim();
                    decimal? amount = null;
                    if (text.Length > 0)
                    {
                        // Invariant parsing with Float style reads 1500.5 and 1.5e3, while a
                        // comma-grouped 1,500 fails. Values below zero or above 999,999,999,999
                        // are rejected.
                        if (!decimal.TryParse(text, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var v)
                            || v < 0 || v > 999_999_999_999)
                            throw new DomainError("invalid", "Fee amounts must be numbers of zero or more.", 422);
                        // Rounded to two places with midpoints away from zero, so 1500.125 becomes
                        // 1500.13 and 0.005 becomes 0.01.
                        amount = Math.Round(v, 2, MidpointRounding.AwayFromZero);
                    }
                    // FOR UPDATE locks the open plan row for this transaction, so two saves of the
                    // same cell cannot both close it and each insert a successor. Only rows with
                    // effective_to IS NULL are considered; an already closed plan is never
                    // reopened here.
                    var current = await db.FirstOrDefaultAsync<PlanNow>(
                        "SELECT id, amount, frequency, due_day::int AS due_day, effective_from FROM fee_plans\n" +
                        "WHERE session_id = @s AND class_id = @cls AND fee_head_id = @h AND effective_to IS NULL ORDER BY effective_from DESC LIMIT 1 FOR UPDATE",
                        new { s = session.id, cls = classId, h = headId });
                    // Unchanged cells are skipped.
                    if (current is not null && amount is { } reuse && current.amount == reuse
                        && current.frequency == freq && current.due_day == dueDay)
                        continue;
                    // A cell without a plan that is blank or zero owes nothing: no row is written.
                    if (current is null && (amount is null || amount == 0))
                        continue;
                    // A plan starting on or after the new start is replaced rather than closed.
                    if (current is not null)
                    {
                        // Trace with start on the 10th: an open plan from the 1st is ended on the
                        // 9th. An open plan from the 10th or later is deleted, since ending it the
                        // day before start would put its end before its own start.
                        if (current.effective_from >= start)
                            await db.ExecuteAsync("DELETE FROM fee_plans WHERE id = @id", new { id = current.id });
                        else
                            await db.ExecuteAsync("UPDATE fee_plans SET effective_to = @to, updated_at = now() WHERE id = @id",
                                new { id = current.id, to = start.AddDays(-1) });
                    }
                    // Closed plans of this cell that reach the new start are removed, or ended on
                    // the day before it, so no two plans of the cell overlap.
                    var cell = new { s = session.id, cls = classId, h = headId, start, to = start.AddDays(-1) };
                    // Closed plans of the cell that start on or after start are deleted outright.
                    // The update that follows ends on the day before start any closed plan whose
                    // end still reaches start. The plan just closed above ends before start, so
                    // the update leaves it alone.
                    await db.ExecuteAsync(
                        "DELETE FROM fee_plans WHERE session_id = @s AND class_id = @cls AND fee_head_id = @h AND effective_to IS NOT NULL AND effective_from >= @start", cell);
                    await db.ExecuteAsync(
                        "UPDATE fee_plans SET effective_to = @to, updated_at = now() WHERE session_id = @s AND class_id = @cls AND fee_head_id = @h AND effective_to >= @start", cell);
                    // Only a positive amount opens a new plan from start. A blank or zero cell
                    // leaves no plan from that date and still counts as changed.
                    if (amount is > 0)
                        await db.ExecuteAsync(
                            "INSERT INTO fee_plans (id, tenant_id, campus_id, session_id, class_id, fee_head_id, amount, frequency, due_day, effective_from, created_at, updated_at)\n" +
                            "VALUES (@id, @t, @c, @s, @cls, @h, @a, @f, @d, @from, now(), now())",
                            new { id = Guid.CreateVersion7(), t = db.Tenant, c = campus, s = session.id,
                                  cls = classId, h = headId, a = amount, f = freq, d = dueDay, from = start });
                    changed++;
                }
            }
        });
        // Keyed to the session; records the change count and the start date in yyyy-MM-dd form.
        await new Audit(db).RecordAsync("settings.fee_structure_saved", "academic_session", session.id,
            data: new { changed, from = start.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) });
        return changed;
    }

    public async Task<Guid> SaveBankAsync(Guid? id, BankInput input)
    {
        var campus = await GuardAsync();
        // Bank name, account title and account number must each be non-blank after trimming.
        if (Tidy(input.BankName).Length == 0 || Tidy(input.AccountTitle).Length == 0 || Tidy(input.AccountNo).Length == 0)
            throw new DomainError("invalid", "Bank name, account title and account number are needed for challans.", 422);
        // Whitespace is removed and letters are upper-cased before the pattern test, so a value
        // typed in groups of four is accepted if it otherwise fits. An empty IBAN skips the test
        // and is stored as null.
        var iban = Regex.Replace(input.Iban ?? "", @"\s+", "").ToUpperInvariant();
        if (iban.Length > 0 && !PkIban().IsMatch(iban))
            throw new DomainError("bad_iban", "A Pakistani IBAN has 24 characters: PK, 2 digits, the 4-letter bank code and 16 digits.", 422);
        // Lengths are measured on the trimmed values; a null branch code counts as empty.
        if (Tidy(input.AccountNo).Length > 40 || Tidy(input.BranchCode).Length > 10)
            throw new DomainError("invalid", "The account number has at most 40 characters and the branch code at most 10.", 422);
        var saved = await db.InTransactionAsync(async () =>
        {
            var isDefault = input.IsDefault;
            // Asking for default, or saving the campus's first account, clears is_default on the
            // campus's other accounts and marks this one as default. A campus's first account
            // therefore always becomes its default.
            if (isDefault || !await db.ScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM bank_accounts WHERE campus_id = @c)", new { c = campus }))
            {
                // One default per campus — clear the others before setting this one.
                await db.ExecuteAsync("UPDATE bank_accounts SET is_default = false, updated_at = now() WHERE campus_id = @c AND is_default", new { c = campus });
                isDefault = true;
            }
            // The id is fixed before the write, so the insert and the returned value use the same
            // one. A blank branch name or code is stored as null.
            var args = new { id = id ?? Guid.CreateVersion7(), t = db.Tenant, c = campus,
                             bn = Tidy(input.BankName),
                             br = Tidy(input.BranchName) is { Length: > 0 } x ? x : null,
                             bc = Tidy(input.BranchCode) is { Length: > 0 } y ? y : null,
                             at = Tidy(input.AccountTitle), an = Tidy(input.AccountNo),
                             iban = iban.Length > 0 ? iban : null, d = isDefault };
            if (id is not null)
            {
                // Edits write every field, is_default included, and are scoped to the current
                // campus, so an id from another campus is reported as not found.
                if (await db.ExecuteAsync(
                        "UPDATE bank_accounts SET bank_name = @bn, branch_name = @br, branch_code = @bc, account_title = @at, account_no = @an, iban = @iban, is_default = @d,\n" +
                        "    updated_at = now() WHERE id = @id AND campus_id = @c", args) == 0)
                    throw new DomainError("not_found", "Bank account not found.", 404);
            }
            else
            {
                await db.ExecuteAsync(
                    "INSERT INTO bank_accounts (id, tenant_id, campus_id, bank_name, branch_name, branch_code, account_title, account_no, iban, is_default, created_at, updated_at)\n" +
                    "VALUES (@id, @t, @c, @bn, @br, @bc, @at, @an, @iban, @d, now(), now())", args);
            }
            return args.id;
        });
        // Records the trimmed bank name and account number.
        await new Audit(db).RecordAsync("settings.bank_saved", "bank_account", saved,
            data: new { bank = Tidy(input.BankName), account = Tidy(input.AccountNo) });
        return saved;
    }

    /// <summary>
    /// Matches every character except ASCII letters and digits. Campus codes, receipt prefixes and
    /// subject codes are cleaned with it.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[^A-Za-z0-9]")]
    private static partial System.Text.RegularExpressions.Regex NotAlnum();
}
