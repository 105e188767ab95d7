/*
 * Runs a campus's end-of-session promotion in three stages that share the promotions table.
 * PreviewAsync proposes promote, repeat or graduate for each active student from published results
 * and shows attendance and fee figures; it writes nothing. PlanAsync saves chosen decisions inside
 * one transaction, creating the next session, matching sections and 'upcoming' enrollments as
 * needed. StartSessionAsync needs that saved plan: it applies each unapplied decision, activates
 * upcoming enrollments with fresh roll numbers, optionally copies fee plans and moves the current
 * flag. Every changed row is queued through Outbox.
 */
using System.Data;
using System.Globalization;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Fees;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Academics;

public sealed class Promotions
{
    /// <summary>
    /// Keys are the only accepted decision codes; PlanAsync and StartSessionAsync also use them to
    /// build count maps that start at zero for all four. Values are display labels.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Actions = new Dictionary<string, string>
    { ["promote"] = "Promote", ["repeat"] = "Repeat class", ["graduate"] = "Graduate", ["leave"] = "Leaving" };

    public sealed class Session
    {
        public Guid id { get; set; }
        public string name { get; set; } = "";
        public DateOnly starts_on { get; set; }
        public DateOnly ends_on { get; set; }
        public bool is_current { get; set; }
    }

    /// <summary>
    /// When exists is false the session is only proposed: id is null and the dates and name were
    /// derived from the current session rather than read from the table.
    /// </summary>
    public sealed record NextSession(Guid? id, string name, DateOnly starts_on, DateOnly ends_on, bool exists);
    public sealed record ClassRef(Guid id, string name, int level_order);

    public sealed class SectionRef
    {
        public Guid id { get; set; }
        public Guid class_id { get; set; }
        public string name { get; set; } = "";
        public string shift { get; set; } = "";
        public string medium { get; set; } = "";
        public string class_name { get; set; } = "";
        public int level_order { get; set; }
    }

    public sealed record Result(string exam, double? percentage, string result);

    /// <summary>
    /// proposal is always derived from the result and class order, while action is the saved
    /// decision when one exists and otherwise equals proposal; saved reports which case applied.
    /// </summary>
    public sealed record StudentRow(
        Guid id, string name, string? name_ur, string? admission_no, string? roll_no,
        Result? result, double? attendance, decimal? payable,
        string proposal, string action, bool saved, string basis, IReadOnlyList<string> flags);

    /// <summary>
    /// target_exists is null for a final class and otherwise says whether the next session already
    /// holds a section with the same class, shift and name.
    /// </summary>
    public sealed record SectionPlan(
        SectionRef section, string label, ClassRef? next_class, string target,
        bool? target_exists, IReadOnlyList<StudentRow> students, IReadOnlyDictionary<string, int> counts);

    /// <summary>
    /// saved counts every decision row from the current session, applied only those with applied_at
    /// set; totals counts actions across the returned sections only.
    /// </summary>
    public sealed record Preview(
        Session current, NextSession next, IReadOnlyList<SectionPlan> sections,
        IReadOnlyList<SectionRef> all_sections, int saved, int applied, bool can_fees,
        IReadOnlyDictionary<string, int> totals);

    public Promotions(CampusSession db)
    {
        this.db = db;
        Auth = new Authorizer(db);
    }

    private CampusSession db { get; }
    private Authorizer Auth { get; }

    /// <summary>
    /// Throws a 422 DomainError when the campus has no row flagged current, so every caller stops
    /// before doing any work.
    /// </summary>
    public async Task<Session> CurrentAsync() =>
        await db.FirstOrDefaultAsync<Session>(
            "SELECT id, name, starts_on, ends_on, is_current FROM academic_sessions WHERE campus_id = @c AND is_current",
            new { c = db.Campus })
        ?? throw new DomainError("no_session", "There is no current academic session on this campus.", 422);

    /// <summary>
    /// Prefers the earliest stored session starting after the current one; only without it does it
    /// propose a session starting the day after the current one ends and ending one year after that
    /// end date.
    /// </summary>
    public async Task<NextSession> NextAsync(Session current)
    {
        var existing = await db.FirstOrDefaultAsync<Session>(
            "SELECT id, name, starts_on, ends_on, is_current FROM academic_sessions WHERE campus_id = @c AND starts_on > @s::date ORDER BY starts_on LIMIT 1",
            new { c = db.Campus, s = SchoolDates.P(current.starts_on) });
        if (existing is not null) return new NextSession(existing.id, existing.name, existing.starts_on, existing.ends_on, true);
        var start = current.ends_on.AddDays(1);
        var end = current.ends_on.AddYears(1);
        // The name is the start year, a dash and the last two digits of the following year, so a
        // start year ending in 99 gets the suffix 00.
        return new NextSession(null, $"{start.Year}-{(start.Year + 1).ToString(CultureInfo.InvariantCulture).Substring((start.Year + 1).ToString(CultureInfo.InvariantCulture).Length - 2)}", start, end, false);
    }

    /// <summary>
    /// Needs students.view. sectionId limits which plans are built, but all_sections still lists
    /// every section of the current session.
    /// </summary>
    public async Task<Preview> PreviewAsync(Guid? sectionId = null)
    {
        await Auth.RequireAsync("students.view");
        var current = await CurrentAsync();
        var next = await NextAsync(current);
        var classes = (await db.QueryAsync<ClassRef>(
            "SELECT id, name, level_order::int AS level_order FROM school_classes WHERE campus_id = @c ORDER BY level_order",
            new { c = db.Campus })).ToList();
        // Maps each class to the next one in level_order; the highest class maps to null, which
        // makes graduation the proposal and marks the section as final.
        var succ = new Dictionary<Guid, ClassRef?>();
        for (int i = 0; i < classes.Count; i++) succ[classes[i].id] = i + 1 < classes.Count ? classes[i + 1] : null;

        var sections = (await db.QueryAsync<SectionRef>(
            "SELECT s.id, s.name, s.class_id, s.shift, s.medium, c.name AS class_name, c.level_order::int AS level_order\n" +
            "FROM sections s JOIN school_classes c ON c.id = s.class_id WHERE s.session_id = @s ORDER BY c.level_order, s.name",
            new { s = current.id })).ToList();
        // Keys use class|shift|name, the same fields EnsureSectionAsync matches on, so
        // target_exists predicts whether planning would reuse a section; with no stored next
        // session the set is empty.
        var existingSections = next.id is null
            ? new HashSet<string>()
            : (await db.QueryAsync<(Guid class_id, string shift, string name)>(
                "SELECT class_id, shift, name FROM sections WHERE session_id = @s", new { s = next.id })).Select(t => $"{t.class_id}|{t.shift}|{t.name}").ToHashSet();

        // One entry per student: PlanAsync upserts on tenant, source session and student, so a
        // student has a single decision row per source session.
        var decisions = (await db.QueryAsync<(Guid student_id, string action, DateTime? applied_at)>(
            "SELECT student_id, action, applied_at FROM promotions WHERE from_session_id = @s", new { s = current.id }))
            .ToDictionary(p => p.student_id);
        var results = await LatestResultsAsync(current.id);
        var attendance = await AttendanceAsync(current.starts_on);
        var canFees = await Auth.CanAsync("fees.view");
        var ledger = new Ledger(db);

        var plans = new List<SectionPlan>();
        foreach (var sec in sections)
        {
            if (sectionId.HasValue && sec.id != sectionId.Value) continue;
            var succClass = succ.GetValueOrDefault(sec.class_id);
            // Padding roll numbers to twelve characters with zeros makes numeric ones sort by
            // value, so 2 comes before 10; students without a roll number pad to all zeros and
            // sort first, then by name.
            var enrolled = await db.QueryAsync<(Guid id, string full_name, string? full_name_ur, string? admission_no, string? roll_no)>(
                "SELECT st.id, st.full_name, st.full_name_ur, st.admission_no, e.roll_no\n" +
                "FROM enrollments e JOIN students st ON st.id = e.student_id\n" +
                "WHERE e.section_id = @sec AND e.status = 'active' AND st.status = 'active'\n" +
                "ORDER BY lpad(coalesce(e.roll_no, ''), 12, '0'), st.full_name", new { sec = sec.id });
            var rows = new List<StudentRow>();
            foreach (var en in enrolled)
            {
                var res = results.GetValueOrDefault(en.id);
                // Builds text such as "exam · 72.5% pass"; the percentage part is dropped when the
                // result card has none.
                var basis = res is null ? "No published result this session" : $"{res.exam} · {(res.percentage is null ? "" : Pct(res.percentage.Value) + "% ")}{res.result}";
                // Holds the student's attendance percentage for the session, or null when no
                // submitted register mentions them.
                var high = attendance.TryGetValue(en.id, out var v) ? (double?)v : null;
                var flags = new List<string>();
                if (res is null) flags.Add("no_result");
                // Missing attendance counts as 100, so only a known figure under 75 raises the
                // flag.
                if ((high ?? 100) < 75) flags.Add("low_attendance");
                var recorded = decisions.TryGetValue(en.id, out var dec);
                decimal? payable = null;
                // Fee balances load one student at a time and only for users allowed fees.view;
                // otherwise payable stays null.
                if (canFees) payable = (await ledger.SummaryAsync(en.id)).Payable;
                // A failed result proposes repeat, otherwise promote when a next class exists,
                // else graduate; leave is never proposed and only appears through a saved
                // decision.
                rows.Add(new StudentRow(en.id, en.full_name, en.full_name_ur, en.admission_no, en.roll_no,
                    res, high, payable,
                    proposal: res is { result: "fail" } ? "repeat" : succClass is not null ? "promote" : "graduate",
                    action: recorded ? dec.action : ((res is { result: "fail" }) ? "repeat" : (succClass is not null ? "promote" : "graduate")),
                    saved: recorded, basis: basis, flags: flags));
            }
            var label = $"{sec.class_name} {sec.name}";
            var target = succClass is not null ? $"{succClass.name} {sec.name}" : "Leaves school (final class)";
            plans.Add(new SectionPlan(sec, label, succClass, target,
                succClass is null ? null : existingSections.Contains($"{succClass.id}|{sec.shift}|{sec.name}"),
                rows, CountBy(rows.Select(x => x.action))));
        }
        // applied counts decisions already carried out by StartSessionAsync, which sets
        // applied_at.
        return new Preview(current, next, plans, sections, decisions.Count, decisions.Count(d => d.Value.applied_at is not null),
            canFees, CountBy(plans.SelectMany(s => s.students).Select(x => x.action)));
    }

    /// <summary>
    /// Only keys that occur appear in the result, unlike the zero-filled maps built from Actions.
    /// </summary>
    private static Dictionary<string, int> CountBy(IEnumerable<string> keys)
    {
        var map = new Dictionary<string, int>();
        foreach (var k in keys) map[k] = map.GetValueOrDefault(k) + 1;
        return map;
    }

    /// <summary>
    /// Formats to two decimals with grouping, then trims trailing zeros and a bare point: 72.50
    /// gives "72.5", 80.00 gives "80", 1234.5 gives "1,234.5".
    /// </summary>
    private static string Pct(double p) => p.ToString("#,0.00", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');

    /// <summary>
    /// Needs settings.manage. Everything runs in one transaction, so one unknown action, unenrolled
    /// student or final-class promotion throws and undoes the whole batch, including any session or
    /// sections created earlier in the call.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int>> PlanAsync(IReadOnlyDictionary<Guid, string> decisions)
    {
        await Auth.RequireAsync("settings.manage");
        var current = await CurrentAsync();
        return await db.InTransactionAsync(async () =>
        {
            // Creates the next session on first planning; later calls find and reuse it.
            var next = await EnsureNextAsync(current);
            var classIds = (await db.QueryAsync<Guid>("SELECT id FROM school_classes WHERE campus_id = @c ORDER BY level_order",
                new { c = db.Campus })).ToList();
            var summary = Actions.Keys.ToDictionary(k => k, _ => 0);
            var outbox = new Outbox(db);
            foreach (var (studentId, action) in decisions)
            {
                if (!Actions.ContainsKey(action)) throw DomainError.Of("invalid_action", "Unknown decision “:action”.", ("action", action));
                // The student's active enrollment in the current session supplies the source
                // section and the section name, shift and medium copied into the target.
                var cur = await db.FirstOrDefaultAsync<Current>(
                    "SELECT e.id, e.section_id, s.class_id, s.name, s.shift, s.medium FROM enrollments e JOIN sections s ON s.id = e.section_id\n" +
                    "WHERE e.student_id = @st AND e.session_id = @s AND e.status = 'active' LIMIT 1",
                    new { st = studentId, s = current.id });
                if (cur is null) throw new DomainError("not_enrolled", "A student in the list is not enrolled in the current session.", 422);
                var idx = classIds.IndexOf(cur.class_id);
                // Promoting from the last class in level_order has no target class and is
                // rejected.
                if (action == "promote" && idx + 1 >= classIds.Count)
                    throw new DomainError("final_class", "Students in the final class can graduate, repeat or leave — there is no class above.", 422);
                // Promote goes one class up, repeat stays in the same class, and graduate or leave
                // get no target section in the next session.
                Guid? targetClass = action switch
                {
                    "promote" => classIds[idx + 1],
                    "repeat" => cur.class_id,
                    _ => null,
                };
                Guid? targetSection = null;
                // The target section reuses the current section's name and shift in the target
                // class, creating it with the same medium when missing.
                if (targetClass is { } cls) targetSection = await EnsureSectionAsync(next.id, cls, cur);

                // Replanning is allowed while the next-session enrollment is still 'upcoming' or
                // 'cancelled'; any other status means the student is already in that session and
                // the decision is refused.
                var prior = await db.FirstOrDefaultAsync<(Guid id, string status)?>(
                    "SELECT id, status FROM enrollments WHERE student_id = @st AND session_id = @s LIMIT 1",
                    new { st = studentId, s = next.id });
                if (prior is { } started && started.status != "upcoming" && started.status != "cancelled")
                    throw DomainError.Of("already_started", "This student is already enrolled in :class.", ("class", next.name));

                if (targetSection is { } sec)
                {
                    Guid enrollmentId;
                    // An earlier planned row is moved to the new section and set back to
                    // 'upcoming', which also revives one cancelled by an earlier leave or graduate
                    // decision.
                    if (prior is { } existing)
                    {
                        enrollmentId = existing.id;
                        await db.ExecuteAsync("UPDATE enrollments SET section_id = @sec, status = 'upcoming', updated_at = now() WHERE id = @id",
                            new { id = enrollmentId, sec });
                    }
                    else
                    {
                        // New enrollments get no roll number; StartSessionAsync assigns one when
                        // it activates them.
                        enrollmentId = Guid.CreateVersion7();
                        await db.ExecuteAsync(
                            "INSERT INTO enrollments (id, tenant_id, campus_id, student_id, session_id, section_id, roll_no, starts_on, status, created_at, updated_at)\n" +
                            "VALUES (@id, @t, @c, @st, @s, @sec, NULL, @on::date, 'upcoming', now(), now())",
                            new { id = enrollmentId, t = db.Tenant, c = db.Campus, st = studentId, s = next.id, sec, on = SchoolDates.P(next.starts_on) });
                    }
                    await outbox.UpsertAsync("enrollments", enrollmentId);
                }
                else if (prior is { } leaving)
                {
                    await db.ExecuteAsync("UPDATE enrollments SET status = 'cancelled', updated_at = now() WHERE id = @id", new { id = leaving.id });
                    await outbox.UpsertAsync("enrollments", leaving.id);
                }

                // On a repeated decision only target section, action, decider and update time
                // change; the row keeps its id, creation time, source section and applied_at.
                await db.ExecuteAsync(
                    "INSERT INTO promotions (id, tenant_id, campus_id, from_session_id, to_session_id, student_id, from_section_id, to_section_id, action, basis, decided_by, created_at, updated_at)\n" +
                    "VALUES (@id, @t, @c, @from, @to, @st, @fsec, @tsec, @a, NULL, @u, now(), now())\n" +
                    "ON CONFLICT (tenant_id, from_session_id, student_id) DO UPDATE\n" +
                    "SET to_section_id = EXCLUDED.to_section_id, action = EXCLUDED.action, decided_by = EXCLUDED.decided_by, updated_at = EXCLUDED.updated_at",
                    new { id = Guid.CreateVersion7(), t = db.Tenant, c = db.Campus, from = current.id, to = next.id, st = studentId, fsec = cur.section_id, tsec = targetSection, a = action, u = db.UserId });
                summary[action]++;
            }
            // The audit entry holds the per-action counts for this batch only, not for every saved
            // decision.
            await new Audit(db).RecordAsync("promotion.planned", "academic_session", current.id, null, summary);
            return summary;
        });
    }

    /// <summary>
    /// Inserts the proposed session as non-current when it is not stored yet, then reloads it by
    /// name so both paths return a Session with a real id.
    /// </summary>
    private async Task<Session> EnsureNextAsync(Session current)
    {
        var next = await NextAsync(current);
        if (!next.exists)
        {
            var id = Guid.CreateVersion7();
            await db.ExecuteAsync(
                "INSERT INTO academic_sessions (id, tenant_id, campus_id, name, starts_on, ends_on, is_current, created_at, updated_at)\n" +
                "VALUES (@id, @t, @c, @n, @s::date, @e::date, false, now(), now())",
                new { id, t = db.Tenant, c = db.Campus, n = next.name, s = SchoolDates.P(next.starts_on), e = SchoolDates.P(next.ends_on) });
            await new Outbox(db).UpsertAsync("academic_sessions", id);
        }
        return await db.FirstOrDefaultAsync<Session>(
            "SELECT id, name, starts_on, ends_on, is_current FROM academic_sessions WHERE campus_id = @c AND name = @n",
            new { c = db.Campus, n = next.name })!;
    }

    /// <summary>
    /// Finds a section by session, class, shift and name; medium is not matched, so an existing
    /// section with another medium is reused. Otherwise it creates one copying the name, medium and
    /// shift from the source section.
    /// </summary>
    private async Task<Guid> EnsureSectionAsync(Guid sessionId, Guid classId, Current like)
    {
        var existing = await db.ScalarAsync<Guid?>(
            "SELECT id FROM sections WHERE session_id = @s AND class_id = @cls AND shift = @sh AND name = @n LIMIT 1",
            new { s = sessionId, cls = classId, sh = like.shift, n = like.name });
        if (existing is not null) return existing.Value;
        var id = Guid.CreateVersion7();
        await db.ExecuteAsync(
            "INSERT INTO sections (id, tenant_id, campus_id, session_id, class_id, name, medium, shift, created_at, updated_at)\n" +
            "VALUES (@id, @t, @c, @s, @cls, @n, @m, @sh, now(), now())",
            new { id, t = db.Tenant, c = db.Campus, s = sessionId, cls = classId, n = like.name, m = like.medium, sh = like.shift });
        await new Outbox(db).UpsertAsync("sections", id);
        return id;
    }

    /// <summary>
    /// Needs settings.manage and runs as one transaction. It refuses to run until a plan has
    /// created the next session and every active student has a decision, then applies decisions,
    /// activates intakes, carries fees and switches the current session.
    /// </summary>
    public async Task<Started> StartSessionAsync(bool carryFees = true)
    {
        await Auth.RequireAsync("settings.manage");
        var current = await CurrentAsync();
        return await db.InTransactionAsync(async () =>
        {
            var next = await db.FirstOrDefaultAsync<Session>(
                "SELECT id, name, starts_on, ends_on, is_current FROM academic_sessions WHERE campus_id = @c AND starts_on > @s::date ORDER BY starts_on LIMIT 1",
                new { c = db.Campus, s = SchoolDates.P(current.starts_on) })
                ?? throw new DomainError("no_plan", "Save a promotion plan first — it creates the next session.", 422);
            // Counts active enrollments of active students that have no promotions row from the
            // current session; any such student blocks the start.
            var undecided = await db.ScalarAsync<int>(
                "SELECT count(*)::int FROM enrollments e JOIN students s ON s.id = e.student_id\n" +
                "WHERE e.session_id = @cur AND e.status = 'active' AND s.status = 'active'\n" +
                "  AND NOT EXISTS (SELECT 1 FROM promotions p WHERE p.student_id = e.student_id AND p.from_session_id = @cur)",
                new { cur = current.id });
            if (undecided > 0) throw DomainError.Of("undecided", ":n student(s) have no decision yet. Save a decision for every class before starting the new session.", ("n", undecided));

            var counts = Actions.Keys.ToDictionary(k => k, _ => 0);
            var outbox = new Outbox(db);
            // Only decisions with no applied_at are processed, in creation order, so a rerun does
            // not apply one twice.
            var promos = (await db.QueryAsync<(Guid id, Guid student_id, string action)>(
                "SELECT id, student_id, action FROM promotions WHERE from_session_id = @cur AND applied_at IS NULL ORDER BY created_at, id",
                new { cur = current.id })).ToList();
            foreach (var p in promos)
            {
                var en = await db.ScalarAsync<Guid?>(
                    "SELECT id FROM enrollments WHERE student_id = @st AND session_id = @cur AND status = 'active' LIMIT 1",
                    new { st = p.student_id, cur = current.id });
                if (en is not null)
                {
                    // The old enrollment closes as 'repeated' for repeat, 'withdrawn' for leave
                    // and 'promoted' for both promote and graduate, ending on the current
                    // session's last day.
                    var status = p.action switch { "repeat" => "repeated", "leave" => "withdrawn", _ => "promoted" };
                    await db.ExecuteAsync("UPDATE enrollments SET status = @st, ends_on = @end::date, updated_at = now() WHERE id = @id",
                        new { id = en.Value, st = status, end = SchoolDates.P(current.ends_on) });
                    await outbox.UpsertAsync("enrollments", en.Value);
                }
                // Graduate and leave also change the student record; the outbox entry is queued
                // only when a row was updated.
                if (p.action is "graduate" or "leave")
                {
                    var st = p.action == "graduate" ? "graduated" : "withdrawn";
                    if (await db.ExecuteAsync("UPDATE students SET status = @st, updated_at = now() WHERE id = @id", new { id = p.student_id, st }) > 0)
                        await outbox.UpsertAsync("students", p.student_id);
                }
                await db.ExecuteAsync("UPDATE promotions SET applied_at = now() WHERE id = @id", new { id = p.id });
                counts[p.action]++;
            }

            // Picks up every 'upcoming' enrollment in the next session, grouped by section and
            // ordered by student name for roll numbering.
            var intakes = (await db.QueryAsync<(Guid id, Guid section_id)>(
                "SELECT e.id, e.section_id FROM enrollments e JOIN students s ON s.id = e.student_id\n" +
                "WHERE e.session_id = @next AND e.status = 'upcoming' ORDER BY e.section_id, s.full_name",
                new { next = next.id })).ToList();
            foreach (var group in intakes.GroupBy(u => u.section_id))
            {
                // Numbering continues after the highest all-digit roll number already active in
                // the section: with 7 present the intake gets 08, 09 and so on, and an empty
                // section starts at 01. PadLeft only adds a zero below 10, so 100 stays "100".
                var highest = await db.ScalarAsync<int?>(
                    "SELECT max(roll_no::int) FROM enrollments WHERE section_id = @sec AND status = 'active' AND roll_no ~ '^[0-9]+$'",
                    new { sec = group.Key });
                var roll = highest ?? 0;
                foreach (var u in group)
                {
                    await db.ExecuteAsync("UPDATE enrollments SET status = 'active', roll_no = @roll, updated_at = now() WHERE id = @id",
                        new { id = u.id, roll = (++roll).ToString(CultureInfo.InvariantCulture).PadLeft(2, '0') });
                    await outbox.UpsertAsync("enrollments", u.id);
                }
            }
            // Fee plans are copied before the current flag moves; with carryFees false the count
            // reported is 0.
            var fees = carryFees ? await CarryFeePlansAsync(current.id, next.id, next.starts_on) : 0;
            // The old session loses the current flag before the next one gets it, so CurrentAsync
            // on this campus finds the new session from then on.
            await db.ExecuteAsync("UPDATE academic_sessions SET is_current = false, updated_at = now() WHERE id = @id", new { id = current.id });
            await outbox.UpsertAsync("academic_sessions", current.id);
            await db.ExecuteAsync("UPDATE academic_sessions SET is_current = true, updated_at = now() WHERE id = @id", new { id = next.id });
            await outbox.UpsertAsync("academic_sessions", next.id);
            await new Audit(db).RecordAsync("session.started", "academic_session", next.id, null, new Dictionary<string, object?>
            {
                ["promote"] = counts["promote"], ["repeat"] = counts["repeat"], ["graduate"] = counts["graduate"], ["leave"] = counts["leave"], ["fee_plans_carried"] = fees,
                ["from"] = current.name, ["to"] = next.name,
            });
            return new Started(counts["promote"], counts["repeat"], counts["graduate"], counts["leave"], fees, next.name);
        });
    }

    /// <summary>
    /// Copies each open fee plan (no effective_to) of the old session into the new one, effective
    /// from the new session's start, skipping class and fee head pairs the new session already has;
    /// returns the number of rows inserted.
    /// </summary>
    private Task<int> CarryFeePlansAsync(Guid from, Guid to, DateOnly startsOn) =>
        db.ExecuteAsync(
            "INSERT INTO fee_plans (tenant_id, campus_id, session_id, class_id, fee_head_id, amount, frequency, due_day, effective_from, created_at, updated_at)\n" +
            "SELECT fp.tenant_id, fp.campus_id, @to, fp.class_id, fp.fee_head_id, fp.amount, fp.frequency, fp.due_day, @on::date, now(), now()\n" +
            "FROM fee_plans fp\n" +
            "WHERE fp.session_id = @from AND fp.effective_to IS NULL\n" +
            "  AND NOT EXISTS (SELECT 1 FROM fee_plans x WHERE x.session_id = @to AND x.class_id = fp.class_id AND x.fee_head_id = fp.fee_head_id)",
            new { from, to, on = SchoolDates.P(startsOn) });

    private async Task<Dictionary<Guid, Result>> LatestResultsAsync(Guid sessionId)
    {
        // Latest published result card per student in the session. A combined exam is the final
        // picture, so it takes precedence over a midterm when both exist.
        var rows = await db.QueryAsync<(Guid subject_id, string exam, string? percentage, string? result)>(
            "SELECT d.subject_id, x.name, d.data->>'percentage', d.data->>'result'\n" +
            "FROM document_snapshots d JOIN exams x ON x.id = (d.data->>'exam_id')::uuid\n" +
            "WHERE d.kind = 'result_card' AND x.session_id = @s AND (d.data->>'version')::int = x.published_version\n" +
            "ORDER BY x.starts_on, x.kind = 'combined', d.created_at",
            new { s = sessionId });
        // Rows arrive ordered by exam start, with combined exams after others on the same start
        // and then by creation time, so each later row overwrites the entry and the map keeps the
        // last one. Entries are keyed by the snapshot's subject_id, which PreviewAsync looks up by
        // student id; an unparsable percentage becomes null.
        var map = new Dictionary<Guid, Result>();
        foreach (var r in rows)
            map[r.subject_id] = new Result(r.exam,
                double.TryParse(r.percentage, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : null, r.result!);
        return map;
    }

    /// <summary>
    /// Covers submitted registers on this campus from the given date on. Each student and date
    /// count once, and a day counts as absent when any mark that day is absent or leave.
    /// </summary>
    private async Task<Dictionary<Guid, double>> AttendanceAsync(DateOnly from)
    {
        var rows = await db.QueryAsync<(Guid student_id, int total, int present)>(
            "SELECT student_id, count(*)::int, (count(*) FILTER (WHERE NOT absent))::int FROM (\n" +
            "    SELECT m.student_id, r.date, bool_or(m.status IN ('absent', 'leave')) AS absent\n" +
            "    FROM attendance_marks m JOIN attendance_registers r ON r.id = m.register_id\n" +
            "    WHERE r.campus_id = @c AND r.status = 'submitted' AND r.date >= @f::date\n" +
            "    GROUP BY m.student_id, r.date) d\n" +
            "GROUP BY student_id", new { c = db.Campus, f = SchoolDates.P(from) });
        // Present days over recorded days, as a percentage passed through SchoolDates.Round1: 18
        // of 20 days gives 90. Math.Max guards against division by zero.
        return rows.ToDictionary(r => r.student_id, r => SchoolDates.Round1(r.present * 100.0 / Math.Max(1, r.total)));
    }

    /// <summary>
    /// Counts of decisions applied in this run by action, the number of fee plans copied and the
    /// new session's name.
    /// </summary>
    public sealed record Started(int promote, int repeat, int graduate, int leave, int fee_plans, string session);

    /// <summary>
    /// One active enrollment with its section's class, name, shift and medium, which PlanAsync uses
    /// to pick the target class and mirror the section.
    /// </summary>
    private sealed class Current
    {
        public Guid id { get; set; }
        public Guid section_id { get; set; }
        public Guid class_id { get; set; }
        public string name { get; set; } = "";
        public string shift { get; set; } = "";
        public string medium { get; set; } = "";
    }
}
