using System.Data;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Support;

namespace DraraRix.Core.Academics;

/// <summary>Builds and edits timetable drafts.</summary>
/// <remarks>
/// Timetables are revised rather than rewritten. A draft is copied from an existing
/// timetable and edited; the grid shows what <see cref="TimetablePublisher.ClashesAsync"/>
/// reports for it, and <see cref="ImpactAsync"/> measures what publishing would change
/// against the live timetable, so the admin sees consequences before it lands.
/// Publishing hands the draft to <see cref="TimetablePublisher"/>; to undo a change, start
/// a new draft from the old timetable and publish that.
/// </remarks>
public sealed class TimetableEditor(CampusSession db)
{
    private CampusSession db = db;

    private Authorizer Auth { get; } = new(db);

    /// <summary>Starts a draft: a copy of a timetable, or an empty one if no source is given.</summary>
    /// <remarks>
    /// Only one draft may exist per session — an abandoned draft would otherwise
    /// accumulate, and the grid would not know which one was live. The new version is
    /// numbered and inserted inside one <c>ReadCommitted</c> transaction.
    /// </remarks>
    public async Task<Guid> DraftFromAsync(Guid? sourceId, DateOnly effectiveFrom, string? notes = null)
    {
        await Auth.RequireAsync("timetable.edit");
        var campus = db.Campus;

        var session = await db.ScalarAsync<Guid?>(
            "SELECT id FROM academic_sessions WHERE campus_id = @c AND is_current", new { c = campus })
            ?? throw new DomainError("no_session", "Set the current academic session first.");

        var source = sourceId is null ? null : await db.FirstOrDefaultAsync<TimetableRow>(
            "SELECT id, campus_id, session_id, shift, version, status FROM timetables WHERE id = @id AND campus_id = @c",
            new { id = sourceId, c = campus });

        // This check runs before the transaction opens.
        if (await db.ScalarAsync<bool>(
            """SELECT EXISTS (SELECT 1 FROM timetables WHERE campus_id = @c AND session_id = @s AND status = 'draft')""",
            new { c = campus, s = session }))
        {
            throw new DomainError("draft_exists", "A draft already exists. Finish or discard it before starting another.");
        }

        return await db.InTransactionAsync(async () =>
        {
            var id = Guid.CreateVersion7();
            // Next version number for this campus and session.
            var version = await db.ScalarAsync<int>(
                "SELECT coalesce(max(version), 0) + 1 FROM timetables WHERE campus_id = @c AND session_id = @s",
                new { c = campus, s = session });

            await db.ExecuteAsync(
                """
                INSERT INTO timetables (id, tenant_id, campus_id, session_id, shift, version, status, effective_from, notes, created_at, updated_at)
                VALUES (@id, @t, @c, @s, @sh, @v, 'draft', @f::date, @n, now(), now())
                """,
                new
                {
                    id,
                    t = db.Tenant,
                    c = campus,
                    s = session,
                    sh = source?.shift ?? "morning",
                    v = version,
                    f = SchoolDates.P(effectiveFrom),
                    n = notes
                });

            // Copying the source's entries, with fresh ids and timestamps, means the grid
            // looks identical the moment the draft opens — only the differences appear.
            if (source is not null)
                await db.ExecuteAsync(
                    """
                    INSERT INTO timetable_entries (id, tenant_id, timetable_id, weekday, period_no, section_id, group_key, subject_id, teacher_id, room_id, created_at, updated_at)
                    SELECT uuidv7(), tenant_id, @id, weekday, period_no, section_id, group_key, subject_id, teacher_id, room_id, now(), now()
                    FROM timetable_entries WHERE timetable_id = @src
                    """,
                    new { id, src = source.id });

            // cloned_from is null for an empty draft.
            await new Audit(db).RecordAsync("timetable.draft_created", "timetable", id, notes,
                new { cloned_from = source?.version as int? });
            return id;
        }, IsolationLevel.ReadCommitted);
    }

    /// <summary>A timetable's header, scoped to the caller's campus.</summary>
    private async Task<TimetableRow> DraftAsync(Guid timetableId)
    {
        await Auth.RequireAsync("timetable.edit");
        var t = await db.FirstOrDefaultAsync<TimetableRow>(
            "SELECT id, campus_id, session_id, shift, version, status FROM timetables WHERE id = @id AND campus_id = @c",
            new { id = timetableId, c = db.Campus }) ?? throw new DomainError("not_found", "Timetable not found.", 404);
        if (t.status != "draft")
            throw new DomainError("not_draft", "Published timetables cannot be edited. Create a draft from it instead.");
        return t;
    }

    /// <summary>
    /// Places one period, or clears it when no subject is given.
    /// </summary>
    /// <remarks>
    /// Replaces whatever the section and group had in that slot rather than refusing:
    /// an edit is a decision about this slot. The delete runs under <c>ReadCommitted</c>
    /// beside the insert so the two form one unit for the caller.
    /// </remarks>
    public async Task<Guid?> SetCellAsync(Guid timetableId, int weekday, int periodNo, Guid sectionId,
        string? groupKey, Guid? subjectId, Guid? teacherId, Guid? roomId)
    {
        await DraftAsync(timetableId);
        // Weekday uses 1 to 7 and period numbers 0 to 20. Anything else is refused before touching
        // data.
        if (weekday is < 1 or > 7 || periodNo is < 0 or > 20)
            throw new DomainError("bad_slot", "That day or period does not exist.");
        // A blank group key becomes null, so "" and null name the same whole-section slot.
        groupKey = string.IsNullOrWhiteSpace(groupKey) ? null : groupKey;
        return await db.InTransactionAsync(async () =>
        {
            // A plain group_key = @g never matches when both are null in SQL. The CASE makes a
            // null key match only the ungrouped entry.
            await db.ExecuteAsync(
                """
                DELETE FROM timetable_entries WHERE timetable_id = @tt AND weekday = @wd AND period_no = @p AND section_id = @sec
                  AND (CASE WHEN @g::text IS NULL THEN group_key IS NULL ELSE group_key = @g::text END)
                """,
                new { tt = timetableId, wd = weekday, p = periodNo, sec = sectionId, g = groupKey });

            // The slot is already cleared at this point; no subject means the call only deletes.
            if (subjectId is null) return null;
            if (teacherId is null) throw new DomainError("teacher_required", "Choose the teacher for this period.");
            var id = Guid.CreateVersion7();
            await db.ExecuteAsync(
                """
                INSERT INTO timetable_entries (id, tenant_id, timetable_id, weekday, period_no, section_id, group_key, subject_id, teacher_id, room_id, created_at, updated_at)
                VALUES (@id, @t, @tt, @wd, @p, @sec, @g, @sub, @teach, @room, now(), now())
                """,
                new
                {
                    id,
                    t = db.Tenant,
                    tt = timetableId,
                    wd = weekday,
                    p = periodNo,
                    sec = sectionId,
                    g = groupKey,
                    sub = subjectId,
                    teach = teacherId,
                    room = roomId
                });
            return (Guid?)id;
        }, IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Moves a period by swapping it with whatever the section has in the target slot.
    /// </summary>
    /// <remarks>
    /// A swap settles both ends in one go, so the user acts once. Both slots are read and
    /// moved in one transaction, by entry id, so every group in either slot moves with it.
    /// </remarks>
    public async Task MoveAsync(Guid timetableId, Guid sectionId, int fromDay, int fromPeriod, int toDay, int toPeriod)
    {
        await DraftAsync(timetableId);
        await db.InTransactionAsync(async () =>
        {
            // Both slots are read before either update. Reading the target after the first update
            // would pick up the periods just moved there and send them back.
            var movers = (await db.QueryAsync<Guid>(
                "SELECT id FROM timetable_entries WHERE timetable_id = @tt AND section_id = @sec AND weekday = @d AND period_no = @p",
                new { tt = timetableId, sec = sectionId, d = fromDay, p = fromPeriod })).ToArray();

            var occupants = (await db.QueryAsync<Guid>(
                "SELECT id FROM timetable_entries WHERE timetable_id = @tt AND section_id = @sec AND weekday = @d AND period_no = @p",
                new { tt = timetableId, sec = sectionId, d = toDay, p = toPeriod })).ToArray();

            // An empty id array matches no rows, so moving into an empty slot only moves the
            // source, and moving an empty slot only pulls the target back.
            await db.ExecuteAsync("UPDATE timetable_entries SET weekday = @d, period_no = @p, updated_at = now() WHERE id = ANY(@ids)",
                new { ids = movers, d = toDay, p = toPeriod });
            await db.ExecuteAsync("UPDATE timetable_entries SET weekday = @d, period_no = @p, updated_at = now() WHERE id = ANY(@ids)",
                new { ids = occupants, d = fromDay, p = fromPeriod });
        });
    }

    public sealed record Period(int no, string label, string start, string end);

    /// <summary>One entry, with what the grid shows for it rather than its ids.</summary>
    public sealed class Cell
    {
        public Guid id { get; set; }
        public int weekday { get; set; }
        public int period_no { get; set; }
        public string? group_key { get; set; }
        public Guid subject_id { get; set; }
        public string subject { get; set; } = "";
        public string code { get; set; } = "";
        public Guid teacher_id { get; set; }
        public string? teacher { get; set; }
        public Guid? room_id { get; set; }
        public string? room { get; set; }
    }

    /// <summary>
    /// A timetable ready to draw: axes, its cells, and where those cells collide.
    /// </summary>
    /// <remarks>
    /// Days come from the weekdays of the campus's bell schedules, falling back to Monday
    /// to Friday when none lists any. Periods come from the schedules' period slots: where
    /// several schedules hold a period number, the highest-priority one supplies its label
    /// and times. Cells and clashes are keyed by <c>weekday:period</c>.
    /// </remarks>
    public sealed record Grid(
        IReadOnlyList<int> days,
        IReadOnlyList<Period> periods,
        IReadOnlyDictionary<string, IReadOnlyList<Cell>> cells,
        IReadOnlyDictionary<string, IReadOnlyList<string>> clashes);

    /// <summary>The grid plus what a draft change is known to cost before anyone decides to publish it.</summary>
    /// <remarks>
    /// A diff of cell signatures against the current live timetable. Cells match on
    /// (weekday, period_no, section_id, group_key); <c>changed</c> counts draft cells that are
    /// new or whose subject|teacher|room differs, <c>removed</c> counts live cells the draft no
    /// longer has. <c>students</c> counts active enrollments in the affected sections, so a
    /// student enrolled twice counts twice.
    /// <para>
    /// No live timetable yet (first ever publish for the campus/session) makes every cell
    /// count as changed — otherwise a first-ever draft would read as zero impact.
    /// </para>
    /// </remarks>
    public sealed record Impact(int? current_version, int changed, int removed,
        IReadOnlyList<string> teachers, IReadOnlyList<string> sections, int students);

    public sealed record FreeTeacher(Guid id, string name);

    private sealed record TimetableRow(Guid id, Guid campus_id, Guid session_id, string shift, int version, string status);

    /// <summary>A signature is subject|teacher|room: changing any one of the three is a change.</summary>
    private sealed record SlotSignature(int weekday, int period_no, Guid section_id, string? group_key,
        Guid subject_id, Guid teacher_id, Guid? room_id)
    {
        /// <summary>
        /// A null group key gives an empty last segment, matching the same slot on both sides.
        /// </summary>
        public string Key => $"{weekday}:{period_no}:{section_id}:{group_key ?? ""}";
        public string Signature => $"{subject_id}|{teacher_id}|{room_id}";
    }

    public async Task<Grid> GridAsync(Guid timetableId, Guid sectionId)
    {
        await Auth.RequireAsync("timetable.view");
        var campus = db.Campus;

        var schedules = (await db.QueryAsync<(Guid id, string weekdays)>(
            "SELECT id, weekdays::text FROM bell_schedules WHERE campus_id = @c ORDER BY priority DESC, effective_from, id",
            new { c = campus })).ToList();

        // Each schedule's weekdays column is read as a JSON int array; a null array adds no days.
        // Duplicates across schedules collapse and are sorted, so [1,2,3] and [3,4] give 1 to 4.
        var days = schedules.SelectMany(s => System.Text.Json.JsonSerializer.Deserialize<int[]>(s.weekdays) ?? [])
            .Distinct().Order().ToList();
        // With no weekday listed anywhere the grid still draws Monday (1) to Friday (5).
        if (days.Count == 0) days = [1, 2, 3, 4, 5];

        // DISTINCT ON keeps one timing per period number: the highest-priority schedule's.
        // The ORDER BY is what makes that winner the same on every load.
        var periods = (await db.QueryAsync<Period>(
            """
            SELECT DISTINCT ON (b.period_no) b.period_no::int AS no, b.label, to_char(b.starts_at, 'HH24:MI') AS start, to_char(b.ends_at, 'HH24:MI') AS "end"
            FROM bell_slots b JOIN bell_schedules s ON s.id = b.schedule_id
            WHERE b.schedule_id = ANY(@ids) AND b.kind = 'period' AND b.period_no IS NOT NULL
            ORDER BY b.period_no, s.priority DESC, s.effective_from, s.id
            """, new { ids = schedules.Select(s => s.id).ToArray() })).ToList();

        var cells = (await db.QueryAsync<Cell>(
            """
            SELECT t.id, t.weekday::int AS weekday, t.period_no::int AS period_no, t.group_key, t.subject_id, t.teacher_id, t.room_id,
                   s.name AS subject, s.code, u.name AS teacher, r.name AS room
            FROM timetable_entries t JOIN timetables h ON h.id = t.timetable_id JOIN subjects s ON s.id = t.subject_id LEFT JOIN users u ON u.id = t.teacher_id LEFT JOIN rooms r ON r.id = t.room_id
            WHERE t.timetable_id = @tt AND t.section_id = @sec AND h.campus_id = @c
            ORDER BY t.weekday, t.period_no, t.group_key NULLS FIRST, t.id
            """, new { tt = timetableId, sec = sectionId, c = campus })).GroupBy(c => $"{c.weekday}:{c.period_no}")
            .ToDictionary(g => g.Key, g => (IReadOnlyList<Cell>)g.ToList());

        var clashes = (await new TimetablePublisher(db).ClashesAsync(timetableId))
            .GroupBy(c => $"{c.weekday}:{c.period_no}")
            .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(c => c.message).ToList());

        return new Grid(days, periods, cells, clashes);
    }

    /// <summary>One subject an auto-fill could not fully place, and why.</summary>
    /// <remarks>
    /// <paramref name="reason"/> names what most often blocked a free slot of the section: the
    /// teacher being busy, the room being booked, or, when neither did, the section having no
    /// free periods left.
    /// </remarks>
    public sealed record Unplaced(string subject, int missing, string reason);
    public sealed record AutoFillResult(int placed, IReadOnlyList<Unplaced> unplaced);

    /// <summary>One thing a subject needs each week, and who teaches it where.</summary>
    /// <remarks>
    /// <c>per_week</c> is compared with the periods the section already has for the subject,
    /// so only the shortfall is placed.
    /// </remarks>
    public sealed record Requirement(Guid subject_id, Guid teacher_id, Guid? room_id, int per_week);

    /// <summary>
    /// Places an approved workload into the empty periods of a section's timetable.
    /// </summary>
    /// <remarks>
    /// Subjects are filled one after another. Each runs up to three rounds over the week; a
    /// round allows one more period of the subject per day, so periods spread across the days
    /// before doubling up. A slot is skipped when the section already has something there,
    /// the teacher is busy, or the room is booked.
    /// </remarks>
    public async Task<AutoFillResult> AutoFillAsync(Guid timetableId, Guid sectionId,
        IReadOnlyList<Requirement> requirements)
    {
        await DraftAsync(timetableId);
        // The grid supplies the days and period numbers to try, in its sorted order, so earlier
        // days and periods fill first.
        var grid = await GridAsync(timetableId, sectionId);
        var all = (await db.QueryAsync<Busy>(
            "SELECT weekday::int AS weekday, period_no::int AS period_no, teacher_id, room_id, section_id, subject_id FROM timetable_entries WHERE timetable_id = @tt",
            new { tt = timetableId })).ToList();
        // Keys look like "teacher|weekday:period" across every section of the timetable, so
        // another section's period also makes the teacher busy.
        var busyTeacher = all.Select(e => $"{e.teacher_id}|{e.weekday}:{e.period_no}").ToHashSet();
        var busyRoom = all.Where(e => e.room_id is not null).Select(e => $"{e.room_id}|{e.weekday}:{e.period_no}").ToHashSet();

        int placed = 0;
        var unplaced = new List<Unplaced>();

        await db.InTransactionAsync(async () =>
        {
            foreach (var req in requirements)
            {
                // Counted from the snapshot taken before any insert. Example: per_week 5 with 2
                // already placed gives need 3; per_week below what exists gives 0, never negative.
                var scheduled = all.Count(e => e.section_id == sectionId && e.subject_id == req.subject_id);
                var need = Math.Max(0, req.per_week - scheduled);
                int teacherBusyHits = 0;
                int roomBusyHits = 0;
                for (int round = 0; need > 0 && round < 3; round++)
                {
                    foreach (var day in grid.days)
                    {
                        if (need == 0) break;
                        var onDay = await db.ScalarAsync<int>(
                            """SELECT count(*)::int FROM timetable_entries WHERE timetable_id = @tt AND section_id = @sec AND weekday = @d AND subject_id = @sub""",
                            new { tt = timetableId, sec = sectionId, d = day, sub = req.subject_id });
                        // Round n only uses days holding at most n periods of the subject.
                        // Example: 3 to place, Monday already has 1: round 0 skips Monday and uses
                        // days with none first.
                        if (onDay > round) continue;
                        foreach (var period in grid.periods)
                        {
                            var slot = $"{day}:{period.no}";
                            // The database is asked each time because inserts earlier in this loop
                            // fill slots that the grid snapshot still shows as empty.
                            if (await db.ScalarAsync<bool>(
                                """SELECT EXISTS (SELECT 1 FROM timetable_entries WHERE timetable_id = @tt AND section_id = @sec AND weekday = @d AND period_no = @p)""",
                                new { tt = timetableId, sec = sectionId, d = day, p = period.no }))
                                continue;
                            if (busyTeacher.Contains($"{req.teacher_id}|{slot}"))
                            {
                                teacherBusyHits++;
                                continue;
                            }
                            if (req.room_id is not null && busyRoom.Contains($"{req.room_id}|{slot}"))
                            {
                                roomBusyHits++;
                                continue;
                            }
                            await db.ExecuteAsync(
                                """
                                INSERT INTO timetable_entries (id, tenant_id, timetable_id, weekday, period_no, section_id, subject_id, teacher_id, room_id, created_at, updated_at)
                                VALUES (@id, @t, @tt, @d, @p, @sec, @sub, @teach, @room, now(), now())
                                """,
                                new
                                {
                                    id = Guid.CreateVersion7(),
                                    t = db.Tenant,
                                    tt = timetableId,
                                    d = day,
                                    p = period.no,
                                    sec = sectionId,
                                    sub = req.subject_id,
                                    teach = req.teacher_id,
                                    room = req.room_id
                                });
                            // Marking the slot here keeps a later requirement with the same
                            // teacher or room from landing in it during this fill.
                            busyTeacher.Add($"{req.teacher_id}|{slot}");
                            if (req.room_id is not null) busyRoom.Add($"{req.room_id}|{slot}");
                            placed++;
                            need--;
                            // One period per day per round; the next period of the subject waits
                            // for the next day or round.
                            break;
                        }
                    }
                }
                if (need > 0)
                {
                    // The name is looked up only for the report of unplaced subjects.
                    var subject = await db.ScalarAsync<string>("SELECT name FROM subjects WHERE id = @id", new { id = req.subject_id });
                    // A tie between teacher and room hits is reported as the teacher. When neither
                    // was ever hit, the only thing left to blame is a full section.
                    var reason = teacherBusyHits >= roomBusyHits && teacherBusyHits > 0
                        ? "the teacher is busy in the remaining free slots"
                        : roomBusyHits > 0
                            ? "the room is booked in the remaining free slots"
                            : "the section has no free periods left this week";
                    unplaced.Add(new Unplaced(subject, need, reason));
                }
            }
        });

        return new AutoFillResult(placed, unplaced);
    }

    private sealed record Busy(int weekday, int period_no, Guid teacher_id, Guid? room_id, Guid section_id, Guid subject_id);

    /// <summary>
    /// Measures what applying a draft would do, against the campus's live timetable for the same session.
    /// </summary>
    /// <remarks>
    /// Affected teachers are those of changed and removed cells, plus the live teacher a
    /// changed cell replaces; affected sections are those of changed and removed cells.
    /// </remarks>
    public async Task<Impact> ImpactAsync(Guid draftId)
    {
        await Auth.RequireAsync("timetable.view");
        var draft = await db.FirstOrDefaultAsync<TimetableRow>(
            "SELECT id, campus_id, session_id, shift, version, status FROM timetables WHERE id = @id AND campus_id = @c",
            new { id = draftId, c = db.Campus })
            ?? throw new DomainError("not_found", "Timetable not found.", 404);

        var current = await db.FirstOrDefaultAsync<TimetableRow>(
            "SELECT id, campus_id, session_id, shift, version, status FROM timetables WHERE campus_id = @c AND session_id = @s AND status = 'published' LIMIT 1",
            new { c = draft.campus_id, s = draft.session_id });

        // Rows come in creation order, so when two share a slot key, ByKey keeps the one created
        // last.
        var ds = ByKey(await db.QueryAsync<SlotSignature>(
            "SELECT weekday::int AS weekday, period_no::int AS period_no, section_id, group_key, subject_id, teacher_id, room_id FROM timetable_entries WHERE timetable_id = @tt ORDER BY created_at, id",
            new { tt = draftId }));
        // With no live timetable the comparison set is empty, so every draft cell counts as
        // changed and nothing as removed.
        var cs = current is null ? new Dictionary<string, SlotSignature>() : ByKey(await db.QueryAsync<SlotSignature>(
            "SELECT weekday::int AS weekday, period_no::int AS period_no, section_id, group_key, subject_id, teacher_id, room_id FROM timetable_entries WHERE timetable_id = @tt ORDER BY created_at, id",
            new { tt = current.id }));

        // A cell is changed when its slot is new or its subject, teacher or room differs from the
        // live cell in that slot.
        var changedCells = ds.Values.Where(d => !cs.TryGetValue(d.Key, out var c) || c.Signature != d.Signature).ToList();
        var removedCells = cs.Values.Where(c => !ds.ContainsKey(c.Key)).ToList();

        var affectedTeacherIds = changedCells.Select(d => d.teacher_id)
            .Concat(removedCells.Select(c => c.teacher_id))
            .Concat(changedCells.Where(d => cs.ContainsKey(d.Key)).Select(d => cs[d.Key].teacher_id))
            .Distinct().ToArray();
        var affectedSectionIds = changedCells.Select(d => d.section_id)
            .Concat(removedCells.Select(c => c.section_id))
            .Distinct().ToArray();

        var teachers = (await db.QueryAsync<string>(
            "SELECT name FROM users WHERE id = ANY(@ids) ORDER BY name", new { ids = affectedTeacherIds })).ToList();
        var sections = (await db.QueryAsync<string>(
            """SELECT c.name || ' ' || s.name FROM sections s JOIN school_classes c ON c.id = s.class_id WHERE s.id = ANY(@ids) ORDER BY c.level_order, s.name""",
            new { ids = affectedSectionIds })).ToList();
        // This counts enrollments, not distinct students, and only those with status 'active'.
        var students = await db.ScalarAsync<int>(
            "SELECT count(*)::int FROM enrollments WHERE section_id = ANY(@ids) AND status = 'active'",
            new { ids = affectedSectionIds });

        return new Impact(current?.version, changedCells.Count, removedCells.Count, teachers, sections, students);
    }

    /// <summary>Cells by slot; a later row with the same key replaces an earlier one.</summary>
    private static Dictionary<string, SlotSignature> ByKey(IEnumerable<SlotSignature> rows)
    {
        var byKey = new Dictionary<string, SlotSignature>();
        foreach (var row in rows)
            byKey[row.Key] = row;
        return byKey;
    }

    /// <summary>
    /// Throws the draft away, its entries before the timetable row.
    /// </summary>
    public async Task DiscardAsync(Guid timetableId)
    {
        await DraftAsync(timetableId);
        await db.InTransactionAsync(async () =>
        {
            // Entries go first so no entry is left pointing at a timetable row that no longer
            // exists.
            await db.ExecuteAsync("DELETE FROM timetable_entries WHERE timetable_id = @id", new { id = timetableId });
            await db.ExecuteAsync("DELETE FROM timetables WHERE id = @id", new { id = timetableId });
            await new Audit(db).RecordAsync("timetable.draft_discarded", "timetable", timetableId);
        });
    }

    public async Task PublishAsync(Guid timetableId, DateOnly effectiveFrom)
    {
        await DraftAsync(timetableId);
        // The effective date is stored on the draft before the publisher runs, so publishing works
        // with the date given here.
        await db.InTransactionAsync(() => db.ExecuteAsync(
            "UPDATE timetables SET effective_from = @f::date, updated_at = now() WHERE id = @id",
            new { id = timetableId, f = SchoolDates.P(effectiveFrom) }), IsolationLevel.ReadCommitted);
        await new TimetablePublisher(db).PublishAsync(timetableId);
    }

    /// <summary>Teachers holding the attendance permission with nothing on that period, on that date.</summary>
    /// <remarks>
    /// A teacher already teaching that period in the latest published timetable, or already
    /// covering a period with that number on that date, is not free to cover another — they
    /// would be asked to register attendance for two places at once.
    /// </remarks>
    public async Task<IReadOnlyList<FreeTeacher>> FreeTeachersAsync(DateOnly date, int periodNo)
    {
        await Auth.RequireAsync("timetable.edit");
        // This is the published timetable with the latest effective_from on the campus, across
        // sessions. When there is none, tt is null and the timetable filter below excludes nobody.
        var tt = await db.ScalarAsync<Guid?>(
            "SELECT id FROM timetables WHERE campus_id = @c AND status = 'published' ORDER BY effective_from DESC LIMIT 1", new { c = db.Campus });

        return (await db.QueryAsync<FreeTeacher>(
            """
            SELECT u.id, u.name FROM users u
            WHERE u.id IN (SELECT ra.user_id FROM role_assignments ra JOIN role_permissions rp ON rp.role_id = ra.role_id WHERE rp.permission = @perm)
              AND u.id NOT IN (SELECT teacher_id FROM timetable_entries WHERE timetable_id = @tt AND weekday = @wd AND period_no = @p)
              AND u.id NOT IN (SELECT x.substitute_id FROM substitutions x JOIN timetable_entries e ON e.id = x.entry_id
                               WHERE x.date = @d::date AND e.period_no = @p AND x.substitute_id IS NOT NULL)
            ORDER BY u.name
            """,
            new { perm = "attendance.mark", tt, wd = SchoolDates.IsoWeekday(date), p = periodNo, d = SchoolDates.P(date) })).ToList();
    }

    /// <summary>Cancels a period, or records the teacher who covers it.</summary>
    /// <remarks>
    /// The original row is never edited: the override is dated, and any earlier override
    /// for the same period and date is replaced.
    /// </remarks>
    public async Task SubstituteAsync(Guid entryId, DateOnly date, Guid? substituteId, Guid? roomId, bool cancel, string? reason)
    {
        await Auth.RequireAsync("timetable.edit");
        var entry = await db.FirstOrDefaultAsync<(Guid id, int weekday, int period_no)?>(
            """
            SELECT e.id, e.weekday::int, e.period_no::int FROM timetable_entries e JOIN timetables h ON h.id = e.timetable_id
            WHERE e.id = @id AND h.campus_id = @c
            """, new { id = entryId, c = db.Campus });
        if (entry is null) throw new DomainError("not_found", "Period not found.", 404);

        // An override only makes sense on a date when that entry's period actually runs.
        if (SchoolDates.IsoWeekday(date) != entry.Value.weekday)
            throw new DomainError("wrong_day", "That period does not run on this date.");
        // The chosen cover must appear in the free list for that date and period number, unless they
        // already cover this entry on that date. A teacher already covering another section in that
        // period is refused as well.
        if (substituteId is Guid sid
            && !await db.ScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM substitutions WHERE entry_id = @e AND date = @d::date AND substitute_id = @s)",
                new { e = entry.Value.id, d = SchoolDates.P(date), s = sid })
            && (await FreeTeachersAsync(date, entry.Value.period_no)).All(t => t.id != sid))
            throw new DomainError("substitute_busy", "That teacher already has a class in this period.");

        await db.InTransactionAsync(async () =>
        {
            // Any earlier override for this entry and date is removed first. A call with no
            // substitute, no room and no cancel therefore just restores the normal period.
            await db.ExecuteAsync("DELETE FROM substitutions WHERE entry_id = @e AND date = @d::date",
                new { e = entry.Value.id, d = SchoolDates.P(date) });
            if (substituteId is not null || roomId is not null || cancel)
                await db.ExecuteAsync(
                    """
                    INSERT INTO substitutions (id, tenant_id, campus_id, date, entry_id, substitute_id, room_id, cancelled, reason, created_by, created_at, updated_at)
                    VALUES (@id, @t, @c, @d::date, @e, @sub, @room, @cancel, @r, @u, now(), now())
                    """,
                    new
                    {
                        id = Guid.CreateVersion7(), t = db.Tenant, c = db.Campus, d = SchoolDates.P(date), e = entry.Value.id,
                        sub = cancel ? null : substituteId, room = cancel ? null : roomId, cancel, r = reason, u = db.UserId
                    });
            // Each call records audit data; the date is written as year-month-day.
            await new Audit(db).RecordAsync(cancel ? "period.cancelled" : "period.substituted",
                "timetable_entry", entry.Value.id, reason, new { date = SchoolDates.Ymd(date), substitute_id = substituteId });
        });
    }
}
