using System.Globalization;
using System.Text.RegularExpressions;
using DraraRix.Core.Access;
using DraraRix.Core.Academics;
using DraraRix.Core.Data;
using DraraRix.Core.Fees;
using DraraRix.Core.Students;
using Npgsql;

namespace DraraRix.Core.Exams;

/// <summary>
/// The date sheet of an exam - when each class sits each paper - and the roll numbers and
/// admission slips (hall tickets) built from it.
/// </summary>
/// <remarks>
/// Papers are dated one <c>exam_schedule</c> slot per class per subject. A candidate is one
/// student sitting the exam, with a roll number and a clearance status; a withheld candidate is
/// kept rather than removed, so the roll number stays theirs and they can be released later.
/// </remarks>
public sealed class DateSheet(CampusSession db)
{
    readonly Authorizer Auth = new(db);

    /// <summary>Every class-and-subject pair an exam has papers for, in class-and-subject order,
    /// with the slot a clerk has dated.</summary>
    public async Task<Grid> GridAsync(Guid examId)
    {
        await Auth.RequireAsync("timetable.view");
        var exam = await ExamService.RequireExamAsync(db, examId);
        var pairs = (await db.QueryAsync<Pair>(
            """
            SELECT c.id AS class_id, c.name AS class, sb.id AS subject_id, sb.name AS subject, count(DISTINCT p.section_id)::int AS sections
            FROM exam_papers p JOIN sections sec ON sec.id = p.section_id JOIN school_classes c ON c.id = sec.class_id JOIN subjects sb ON sb.id = p.subject_id
            WHERE p.exam_id = @e GROUP BY c.id, c.name, c.level_order, sb.id, sb.name ORDER BY c.level_order, sb.name
            """, new { e = examId })).ToList();
        // Slots are keyed "class|subject", the same pairing the grid rows use, so each pair
        // matches at most one saved slot.
        var saved = (await SlotsAsync(examId)).ToDictionary(r => $"{r.class_id}|{r.subject_id}");
        var classes = pairs.GroupBy(p => (p.class_id, p.@class)).Select(g => new GridClass(g.Key.class_id, g.Key.@class,
            g.Select(p => new GridRow(p.class_id, p.@class, p.subject_id, p.subject, p.sections,
                saved.TryGetValue($"{p.class_id}|{p.subject_id}", out var r) ? new Slot(r.id, r.sits_on, r.starts_at, r.ends_at, r.room, r.note) : null)).ToList())).ToList();
        // The sheet is complete only when the exam has at least one paper and there are at least
        // as many slots as pairs. An exam with no papers is never complete.
        return new Grid(exam, classes, pairs.Count > 0 && saved.Count >= pairs.Count, pairs.Count - saved.Count);
    }

    async Task<List<SlotRow>> SlotsAsync(Guid examId) => (await db.QueryAsync<SlotRow>(
        """
        SELECT x.id, x.class_id, x.subject_id, x.sits_on, to_char(x.starts_at, 'HH24:MI') AS starts_at, to_char(x.ends_at, 'HH24:MI') AS ends_at, x.room, x.note,
               sb.name AS subject
        FROM exam_schedule x JOIN subjects sb ON sb.id = x.subject_id WHERE x.exam_id = @e ORDER BY x.sits_on, x.starts_at
        """, new { e = examId })).ToList();

    static readonly Regex Hhmm = new(@"^\d{2}:\d{2}$");

    /// <summary>Saves the dates of the papers given - an omitted paper stays as it was, so
    /// re-typing one class never drops the rest. An empty start or end time means 09:00 or
    /// 12:00.</summary>
    public async Task<int> SaveAsync(Guid examId, IReadOnlyList<SlotInput> rows)
    {
        await Auth.RequireAsync("results.approve");     // The publish bar - the same one that releases slips.
        await ExamService.RequireExamAsync(db, examId);
        var papers = await db.QueryAsync<(Guid class_id, Guid subject_id)>(
            """
            SELECT DISTINCT sec.class_id, p.subject_id FROM exam_papers p JOIN sections sec ON sec.id = p.section_id WHERE p.exam_id = @e
            """, new { e = examId });
        var valid = papers.Select(r => $"{r.class_id}|{r.subject_id}").ToHashSet();

        var clean = new Dictionary<string, Clean>();
        foreach (var r in rows)
        {
            var key = $"{r.class_id}|{r.subject_id}";
            // A row for a class-and-subject pair the exam has no paper for is skipped without an
            // error. So is a row with a blank date, which leaves any saved date for that pair as
            // it was rather than clearing it.
            if (!valid.Contains(key) || string.IsNullOrWhiteSpace(r.sits_on)) continue;
            if (!DateOnly.TryParse(r.sits_on.Trim(), CultureInfo.InvariantCulture, out var day))
                throw new DomainError("invalid", "One of the dates is not a date.", 422);
            // Times are cut to five characters, so "09:00:00" is read as "09:00". Anything longer
            // that isn't in that form fails the HH:MM check below.
            var start = Cut(string.IsNullOrEmpty(r.starts_at) ? "09:00" : r.starts_at, 5);
            var end = Cut(string.IsNullOrEmpty(r.ends_at) ? "12:00" : r.ends_at, 5);
            // Ordinal comparison works as time order because both values are zero-padded HH:MM. An
            // end time equal to the start time is rejected.
            if (!Hhmm.IsMatch(start) || !Hhmm.IsMatch(end) || string.CompareOrdinal(end, start) <= 0)
                throw new DomainError("invalid", "Each paper needs a start time before its end time.", 422);
            // A paper is never sat on a Sunday or on a day the school calendar marks a holiday.
            if (day.DayOfWeek == DayOfWeek.Sunday)
                throw DomainError.Of("invalid", ":date is a Sunday.",
                    ("date", day.ToString("d MMM yyyy", CultureInfo.InvariantCulture)));
            if (await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM calendar_days WHERE campus_id = @c AND date = @d::date AND kind = 'holiday')",
                    new { c = db.Campus, d = SchoolDates.P(day) }))
                throw DomainError.Of("invalid", ":date is a holiday in the school calendar.",
                    ("date", day.ToString("d MMM yyyy", CultureInfo.InvariantCulture)));
            var room = Cut((r.room ?? "").Trim(), 40);
            var note = Cut((r.note ?? "").Trim(), 120);
            // If the same pair appears twice, the later row replaces the earlier one, so only one
            // slot per pair reaches the overlap check and the write.
            clean[key] = new Clean(r.class_id!.Value, r.subject_id!.Value, day, start, end, room.Length == 0 ? null : room, note.Length == 0 ? null : note);
        }

        // Two papers can never overlap for a class: a candidate who might be sitting both could
        // be presented for neither, and no schedule can show that.
        var byClass = new Dictionary<string, List<Clean>>();
        foreach (var s in await SlotsAsync(examId))
            if (!clean.ContainsKey($"{s.class_id}|{s.subject_id}"))
                (byClass.TryGetValue($"{s.class_id}|{s.sits_on}", out var held) ? held : byClass[$"{s.class_id}|{s.sits_on}"] = []).Add(new Clean(s.class_id, s.subject_id, s.sits_on, s.starts_at, s.ends_at, s.room, s.note));
        foreach (var c in clean.Values)
        {
            // Papers are grouped by class and day. The overlap test is strict, so 09:00-12:00 and
            // 12:00-15:00 on the same day do not clash.
            var ck = $"{c.class_id}|{c.sits_on}";
            foreach (var o in byClass.GetValueOrDefault(ck) ?? [])
                if (string.CompareOrdinal(c.starts_at, o.ends_at) < 0 && string.CompareOrdinal(o.starts_at, c.ends_at) < 0)
                {
                    // Names are looked up only once a clash is found, so a clean save makes no
                    // name queries.
                    var names = await db.QueryAsync<string>("SELECT name FROM subjects WHERE id = ANY(@ids)", new { ids = new[] { c.subject_id, o.subject_id } });
                    var cls = await db.ScalarAsync<string?>("SELECT name FROM school_classes WHERE id = @id", new { id = c.class_id });
                    throw DomainError.Of("clash", ":class would sit :papers at the same time on :date.",
                        ("class", cls!), ("papers", string.Join(" and ", names)), ("date", c.sits_on.ToString("d MMM", CultureInfo.InvariantCulture)));
                }
            (byClass.TryGetValue(ck, out var list) ? list : byClass[ck] = []).Add(c);
        }

        // Nothing is written until every row has passed validation and the clash check, so one bad
        // row saves none of the batch.
        return await db.InTransactionAsync(async () =>
        {
            // On conflict, the existing row keeps its id and created_at. The new version-7 id is
            // used only when the pair is inserted for the first time.
            foreach (var c in clean.Values)
                await db.ExecuteAsync(
                    """
                    INSERT INTO exam_schedule (id, tenant_id, exam_id, class_id, subject_id, sits_on, starts_at, ends_at, room, note, created_at, updated_at)
                    VALUES (@id, @t, @e, @cl, @sub, @d::date, @s::time, @en::time, @room, @note, now(), now())
                    ON CONFLICT (tenant_id, exam_id, class_id, subject_id) DO UPDATE SET sits_on = EXCLUDED.sits_on, starts_at = EXCLUDED.starts_at,
                        ends_at = EXCLUDED.ends_at, room = EXCLUDED.room, note = EXCLUDED.note, updated_at = EXCLUDED.updated_at
                    """,
                    new
                    {
                        id = Guid.CreateVersion7(),
                        t = db.Tenant,
                        e = examId,
                        cl = c.class_id,
                        sub = c.subject_id,
                        d = SchoolDates.P(c.sits_on),
                        s = c.starts_at,
                        en = c.ends_at,
                        room = c.room,
                        note = c.note,
                    });
            // The audit records only how many papers were saved, not their dates.
            await new Audit(db).RecordAsync("exam.date_sheet", "exam", examId, null, new { papers = clean.Count });
            return clean.Count;
        });
    }

    /// <summary>
    /// Truncates to at most n characters. Shorter strings are returned unchanged.
    /// </summary>
    static string Cut(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>
    /// Gives every active student enrolled in a section the exam covers a roll number for it.
    /// </summary>
    /// <remarks>
    /// Assigned once and kept on re-run: a printed hall ticket must never stop matching the
    /// exam. New students take the next free number after what is already used, so a roll
    /// number is never reused and a gap after a withdrawal stays a gap.
    /// </remarks>
    public async Task<int> AssignRollNumbersAsync(Guid examId, int start = 1001)
    {
        await Auth.RequireAsync("results.approve");
        await ExamService.RequireExamAsync(db, examId);
        // The start must be between 1 and 9,999,999.
        if (start is < 1 or > 9_999_999) throw new DomainError("invalid", "Start roll numbers from a positive number.", 422);
        return await db.InTransactionAsync(async () =>
        {
            // Locking the exam row makes concurrent runs for the same exam wait for each other, so
            // two runs cannot read the same maximum and hand out the same number twice.
            await db.ExecuteAsync("SELECT id FROM exams WHERE id = @id FOR UPDATE", new { id = examId });
            var have = (await db.QueryAsync<Guid>("SELECT student_id FROM exam_candidates WHERE exam_id = @e", new { e = examId })).ToHashSet();
            // The next number is the larger of the start and one past the highest roll number
            // already held. For example, with start 1001 and a highest of 1005, the next number is
            // 1006. With no candidates it is 1001. With start 2000 and a highest of 1005, it is
            // 2000.
            var next = Math.Max(start, (await db.ScalarAsync<int?>("SELECT max(roll_no) FROM exam_candidates WHERE exam_id = @e", new { e = examId }) ?? 0) + 1);
            var enrolled = await db.QueryAsync<(Guid student_id, Guid section_id)>(
                """
                SELECT e.student_id, e.section_id FROM enrollments e JOIN sections sec ON sec.id = e.section_id JOIN school_classes c ON c.id = sec.class_id
                JOIN students s ON s.id = e.student_id
                WHERE e.status = 'active' AND s.status = 'active' AND e.section_id IN (SELECT section_id FROM exam_papers WHERE exam_id = @e)
                ORDER BY c.level_order, sec.name, lpad(coalesce(e.roll_no, ''), 12, '0'), s.full_name
                """, new { e = examId });
            var done = 0;
            foreach (var e in enrolled)
            {
                // The same set also catches a student with active enrollments in two covered
                // sections: the first in this order takes the number and the section, and the
                // later enrollment is skipped.
                if (!have.Add(e.student_id)) continue;   // Already sitting, with a number that stands.
                await db.ExecuteAsync(
                    """
                    INSERT INTO exam_candidates (id, tenant_id, exam_id, student_id, section_id, roll_no, status, created_at, updated_at)
                    VALUES (@id, @t, @e, @s, @sec, @r, 'eligible', now(), now())
                    """, new { id = Guid.CreateVersion7(), t = db.Tenant, e = examId, s = e.student_id, sec = e.section_id, r = next++ });
                // The count covers only newly added candidates, not those who already had numbers.
                done++;
            }
            await new Audit(db).RecordAsync("exam.roll_numbers", "exam", examId, null, new { added = done });
            return done;
        });
    }

    /// <summary>
    /// Withholds the slips of every candidate still holding unpaid fees above
    /// <paramref name="threshold"/>.
    /// </summary>
    /// <remarks>
    /// The threshold is taken as typed and not kept as a setting, so the next run can be
    /// stricter or kinder. Only eligible candidates move - one a clerk has already decided
    /// stays decided.
    /// </remarks>
    public async Task<int> WithholdForDuesAsync(Guid examId, string threshold)
    {
        await Auth.RequireAsync("results.approve");
        await ExamService.RequireExamAsync(db, examId);
        // The amount is parsed with the invariant culture, so the decimal point is "." and
        // thousands separators are allowed. Zero means any unpaid amount at all withholds the
        // slip.
        if (!decimal.TryParse(threshold, NumberStyles.Number, CultureInfo.InvariantCulture, out var over) || over < 0)
            throw new DomainError("invalid", "Enter the amount above which a slip is withheld.", 422);
        return await db.InTransactionAsync(async () =>
        {
            var done = 0;
            var ledger = new Ledger(db);
            // Only eligible candidates no clerk has decided are read, so a withheld candidate is
            // not rewritten with a new amount, and a released one is never touched again.
            foreach (var c in await db.QueryAsync<(Guid id, Guid student_id)>("SELECT id, student_id FROM exam_candidates WHERE exam_id = @e AND status = 'eligible' AND decided_by IS NULL", new { e = examId }))
            {
                var unpaid = (await ledger.SummaryAsync(c.student_id)).Payable;
                // Dues must be strictly above the threshold. A balance exactly equal to it keeps
                // the slip.
                if (unpaid > Money.Of(over))
                {
                    // The reason records the balance at the time of this run, not the threshold.
                    await db.ExecuteAsync("UPDATE exam_candidates SET status = 'withheld', withheld_reason = @r, decided_by = @u, updated_at = now() WHERE id = @id",
                        new { id = c.id, r = $"Fees of Rs {Money.Format(unpaid)} outstanding", u = db.UserId });
                    done++;
                }
            }
            // The threshold is audited as typed, since it is not kept anywhere else.
            await new Audit(db).RecordAsync("exam.slips_withheld", "exam", examId, null, new { threshold, withheld = done });
            return done;
        });
    }

    /// <summary>Marks a student clear or not for the slip, with a reason a candidate can be shown.</summary>
    public async Task SetStatusAsync(Guid candidateId, bool eligible, string? reason)
    {
        await Auth.RequireAsync("results.approve");
        // A reason of at least four characters is required for releasing as well as withholding.
        // It is stored on the candidate only when withholding, but the audit always gets it.
        if ((reason ?? "").Trim().Length < 4) throw new DomainError("invalid", "Give the reason.", 422);
        await db.InTransactionAsync(async () =>
        {
            // The campus join keeps a candidate id from another campus reporting "not found"
            // instead of being changed.
            var row = await db.FirstOrDefaultAsync<(Guid id, Guid exam_id, Guid student_id)?>(
                """
                SELECT x.id, x.exam_id, x.student_id FROM exam_candidates x JOIN exams e ON e.id = x.exam_id WHERE x.id = @id AND e.campus_id = @c
                """, new { id = candidateId, c = db.Campus });
            // A release clears the stored reason, and decided_by records who made this latest
            // call.
            if (row is not { } c) throw DomainError.NotFound("Candidate not found.");
            await db.ExecuteAsync("UPDATE exam_candidates SET status = @s, withheld_reason = @r, decided_by = @u, updated_at = now() WHERE id = @id",
                new { id = c.id, s = eligible ? "eligible" : "withheld", r = eligible ? null : reason!.Trim(), u = db.UserId });
            await new Audit(db).RecordAsync(eligible ? "exam.slip_released" : "exam.slip_withheld",
                "student", c.student_id, reason, new { exam = c.exam_id });
        });
    }

    /// <summary>A marksheet's worth of candidates: the people an exam controller decides about.</summary>
    public async Task<IReadOnlyList<Candidate>> CandidatesAsync(Guid examId, Guid? sectionId = null)
    {
        await Auth.RequireAsync("timetable.view");
        // The LEFT JOIN keeps candidates with no active enrollment. Their class roll is then null
        // and their subject groups default to "[]". One enrollment is taken per candidate, the one
        // in the candidate's section first, so two active enrollments never list a student twice.
        return (await db.QueryAsync<Candidate>(
            """
            SELECT x.id, x.exam_id, x.student_id, x.section_id, x.roll_no, x.status, x.withheld_reason, s.full_name, s.full_name_ur, s.father_name, s.admission_no,
                   s.photo_path IS NOT NULL AS has_photo, c.id AS class_id, c.name AS class, sec.name AS section, e.roll_no AS class_roll,
                   coalesce(e.subject_groups::text, '[]') AS subject_groups
            FROM exam_candidates x JOIN exams ex ON ex.id = x.exam_id JOIN students s ON s.id = x.student_id JOIN sections sec ON sec.id = x.section_id
            JOIN school_classes c ON c.id = sec.class_id
            LEFT JOIN LATERAL (SELECT en.roll_no, en.subject_groups FROM enrollments en WHERE en.student_id = s.id AND en.status = 'active'
                               ORDER BY (en.section_id IS NOT DISTINCT FROM x.section_id) DESC, en.created_at DESC LIMIT 1) e ON true
            WHERE x.exam_id = @e AND ex.campus_id = @c AND (@sec::uuid IS NULL OR x.section_id = @sec) ORDER BY x.roll_no
            """, new { e = examId, c = db.Campus, sec = sectionId })).ToList();
    }

    /// <summary>The slips for every eligible candidate, ready to print or post out.</summary>
    public async Task<Slips> SlipsAsync(Guid examId, Guid? sectionId = null, bool includeWithheld = false)
    {
        var exam = await ExamService.RequireExamAsync(db, examId);
        // Slots are looked up by class, not section, because one date is set per class and subject
        // and shared by all of the class's sections.
        var schedule = (await SlotsAsync(examId)).ToLookup(s => s.class_id);
        var papers = (await db.QueryAsync<(Guid section_id, Guid subject_id, string? group_key)>(
            "SELECT section_id, subject_id, group_key FROM exam_papers WHERE exam_id = @e", new { e = examId })).ToLookup(p => p.section_id);
        var photos = new StudentPhotos(db);
        var out_ = new List<Slip>();
        foreach (var c in await CandidatesAsync(examId, sectionId))
        {
            // Withheld candidates are left out unless the caller asks for them, for example to
            // print a full list.
            if (c.status == "withheld" && !includeWithheld) continue;
            // The student sits the papers of their own groups only.
            var groups = System.Text.Json.JsonSerializer.Deserialize<List<string>>(c.subject_groups) ?? [];
            // A paper with no group key is sat by everyone in the section. A grouped paper is sat
            // only by students holding that group.
            var sits = papers[c.section_id].Where(p => p.group_key is null || groups.Contains(p.group_key)).Select(p => p.subject_id).ToHashSet();
            out_.Add(new Slip(c,
                c.has_photo ? await photos.DataUriAsync(c.student_id) : null,
                schedule[c.class_id].Where(s => sits.Contains(s.subject_id))
                    .Select(s => new SlipPaper(s.subject_id, s.subject, s.sits_on, s.starts_at, s.ends_at, s.room, s.note)).ToList()));
        }
        return new Slips(exam, out_);
    }

    /// <summary>The sections an exam covers, for the slips filter.</summary>
    public async Task<IReadOnlyList<SectionChoice>> SectionsAsync(Guid examId) =>
        (await db.QueryAsync<SectionChoice>(
            """
            SELECT s.id, c.name AS class, s.name FROM sections s JOIN school_classes c ON c.id = s.class_id
            WHERE s.id IN (SELECT section_id FROM exam_papers WHERE exam_id = @e) ORDER BY c.level_order, s.name
            """, new { e = examId })).ToList();

    /// <summary>One batched paper with its date, as a clerk typed it.</summary>
    public sealed record Slot(Guid id, DateOnly sits_on, string starts_at, string ends_at, string? room, string? note);

    /// <summary>One class-and-subject pair the clerk batches a paper for.</summary>
    public sealed record GridRow(Guid class_id, string @class, Guid subject_id, string subject, int sections, Slot? slot);

    /// <summary>One class's row of the grid, its subjects in name order.</summary>
    public sealed record GridClass(Guid class_id, string @class, IReadOnlyList<GridRow> rows);

    /// <summary>The full matrix and how much of it is still undated.</summary>
    public sealed record Grid(ExamRow exam, IReadOnlyList<GridClass> classes, bool complete, int missing);

    /// <summary>
    /// Row shape for the grid query. The property names follow the SQL column aliases so Dapper can
    /// map them.
    /// </summary>
    sealed class Pair
    {
        public Guid class_id { get; set; }
        public string @class { get; set; } = "";
        public Guid subject_id { get; set; }
        public string subject { get; set; } = "";
        public int sections { get; set; }
    }

    /// <summary>
    /// Row shape for a saved slot. Times come back as HH:MM text from to_char, not as time values.
    /// </summary>
    sealed class SlotRow
    {
        public Guid id { get; set; }
        public Guid class_id { get; set; }
        public Guid subject_id { get; set; }
        public DateOnly sits_on { get; set; }
        public string starts_at { get; set; } = "";
        public string ends_at { get; set; } = "";
        public string? room { get; set; }
        public string? note { get; set; }
        public string subject { get; set; } = "";
    }

    /// <summary>One typed paper - the class, the subject, and when it is sat.</summary>
    public sealed record SlotInput(Guid? class_id, Guid? subject_id, string sits_on, string? starts_at = null, string? ends_at = null, string? room = null, string? note = null);

    /// <summary>
    /// A validated row: the date is parsed, times are HH:MM, and an empty room or note has become
    /// null.
    /// </summary>
    sealed record Clean(Guid class_id, Guid subject_id, DateOnly sits_on, string starts_at, string ends_at, string? room, string? note);
    /// <summary>One student's number and standing for an exam.</summary>
    public sealed class Candidate
    {
        public Guid id { get; set; }
        public Guid exam_id { get; set; }
        public Guid student_id { get; set; }
        public Guid section_id { get; set; }
        public int roll_no { get; set; }
        public string status { get; set; } = "eligible";
        public string? withheld_reason { get; set; }
        public string full_name { get; set; } = "";
        public string? full_name_ur { get; set; }
        public string? father_name { get; set; }
        public string admission_no { get; set; } = "";
        public bool has_photo { get; set; }
        public string @class { get; set; } = "";
        public string section { get; set; } = "";
        public Guid class_id { get; set; }
        public string? class_roll { get; set; }
        public string subject_groups { get; set; } = "[]";
    }

    /// <summary>One line of a hall ticket - a paper the student sits.</summary>
    public sealed record SlipPaper(Guid subject_id, string subject, DateOnly sits_on, string starts_at, string ends_at, string? room, string? note);

    /// <summary>A candidate with everything a hall ticket shows.</summary>
    public sealed record Slip(Candidate candidate, string? photo, IReadOnlyList<SlipPaper> papers);

    /// <summary>An exam and the slips built for it.</summary>
    public sealed record Slips(ExamRow exam, IReadOnlyList<Slip> slips);

    /// <summary>A section an exam covers, named the way a filter offers it.</summary>
    public sealed record SectionChoice(Guid id, string @class, string name);
}
