using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Data;

namespace DraraRix.Core.Academics;

/// <summary>
/// The classroom diary and the campus notices. Teachers post homework,
/// classwork and notes for the sections they teach. The office publishes
/// notices to the whole campus or to chosen sections. Families see both,
/// and acknowledge the notices that ask for it, so staff can see who has
/// read a notice and who has not.
/// </summary>
public sealed class Diary(CampusSession db)
{
    private readonly CampusSession db = db;
    /// <summary>
    /// The authorizer works against the same session as the queries.
    /// </summary>
    private Authorizer Auth { get; } = new(db);

    /// <summary><code>diary.post</code> trusts every primary teacher with
    /// every section, so a posting form is narrowed to the classes the
    /// person actually teaches — principals, who hold
    /// <code>attendance.correct</code>, keep the whole campus.</summary>
    public async Task<IReadOnlyList<Guid>?> MySectionsAsync()
    {
        // A null result means "no narrowing". Callers treat it as the whole campus, and DayAsync
        // reports it as can_all.
        if (await Auth.CanAsync("attendance.correct")) return null;
        return (await db.QueryAsync<Guid>(
            """
            SELECT id FROM sections WHERE campus_id = @c AND class_teacher_id = @u
            UNION SELECT e.section_id FROM timetable_entries e JOIN timetables t ON t.id = e.timetable_id WHERE t.campus_id = @c AND t.status = 'published' AND e.teacher_id = @u
            UNION SELECT p.section_id FROM exam_papers p JOIN sections s ON s.id = p.section_id WHERE s.campus_id = @c AND p.teacher_id = @u
            """,
            new { c = db.Campus, u = db.UserId }))
            .ToList();
    }

    public sealed record SectionOption(Guid id, string label);

    /// <summary>The campus's class sections for the current session — the
    /// select a teacher picks from instead of typing an id.</summary>
    public async Task<IReadOnlyList<SectionOption>> SectionsAsync()
    {
        var mine = await MySectionsAsync();
        return (await db.QueryAsync<SectionOption>(
            "SELECT s.id, c.name || ' ' || s.name AS label " +
            "FROM sections s JOIN school_classes c ON c.id = s.class_id JOIN academic_sessions a ON a.id = s.session_id\n" +
            "WHERE a.is_current AND s.campus_id = @c " + (mine == null ? "" : "AND s.id = ANY(@mine)") + "\nORDER BY c.level_order, s.name",
            new { c = db.Campus, mine = Ids(mine) })).ToList();
    }

    public sealed record SubjectOption(Guid id, string name);

    public async Task<IReadOnlyList<SubjectOption>> SubjectsAsync() =>
        (await db.QueryAsync<SubjectOption>("SELECT id, name FROM subjects ORDER BY name")).ToList();

    /// <summary>Stands in for an empty list of sections, so that
    /// <code>ANY(@mine)</code> matches no section at all.</summary>
    private static readonly Guid[] None = new[] { Guid.Empty };

    private static Guid[] Ids(IReadOnlyList<Guid>? mine) => mine is { Count: > 0 } ? [.. mine] : None;

    public sealed record Post(
        Guid? SectionId, Guid? SubjectId, string Kind, string Body, string? ForDate, string? DueOn);

    /// <summary>The kinds a school keeps: work set, work done in class, and a
    /// note (a message to the family, an exception).</summary>
    public static readonly IReadOnlyDictionary<string, string> Kinds =
        new Dictionary<string, string> { ["homework"] = "Homework", ["classwork"] = "Classwork", ["note"] = "Note" };

    public async Task<Guid> PostAsync(Post input)
    {
        await Auth.RequireAsync("diary.post");
        var body = (input.Body ?? "").Trim();
        // An empty kind defaults to homework. Any other unknown kind is rejected below.
        var kind = string.IsNullOrEmpty(input.Kind) ? "homework" : input.Kind;
        if (!Kinds.ContainsKey(kind) || body.Length == 0 || body.Length > 2000)
            throw new DomainError("invalid", "Write the homework or note (up to 2,000 characters).", 422);

        var section = input.SectionId ?? Guid.Empty;
        // A missing SectionId becomes Guid.Empty, which no section row has, so it fails here as
        // "not found" rather than reaching the insert.
        if (!await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM sections WHERE id = @id AND campus_id = @c)", new { id = section, c = db.Campus }))
            throw new DomainError("not_found", "Section not found.", 404);
        var mine = await MySectionsAsync();
        // This check only applies when the person is narrowed. Principals (mine == null) may post
        // to any section on the campus.
        if (mine != null && !mine.Contains(section))
            throw new DomainError("not_your_section", "You can write the diary only for sections you teach.", 403);

        // A Guid.Empty subject is treated as no subject, so the entry is stored with a null
        // subject_id.
        var subject = input.SubjectId is { } s && s != Guid.Empty ? s : (Guid?)null;
        if (subject != null && !await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM subjects WHERE id = @id)", new { id = subject }))
            throw new DomainError("not_found", "Subject not found.", 404);

        var today = Clock.Today();
        var forDate = !string.IsNullOrWhiteSpace(input.ForDate) ? SchoolDates.TryParse(input.ForDate)
            ?? throw new DomainError("invalid", "The diary date can be up to a week back or two weeks ahead.", 422)
            : today;
        // A diary gets written ahead of the lesson and corrected late; a
        // week back to two weeks ahead is the allowed window.
        if (forDate < today.AddDays(-7) || forDate > today.AddDays(14))
            throw new DomainError("invalid", "The diary date can be up to a week back or two weeks ahead.", 422);
        var due = !string.IsNullOrWhiteSpace(input.DueOn) ? SchoolDates.TryParse(input.DueOn)
            ?? throw new DomainError("invalid", "Homework cannot be due before the day it is given.", 422) : (DateOnly?)null;
        // A due date equal to the diary date is allowed, for homework due the same day.
        if (due is { } d && d < forDate) throw new DomainError("invalid", "Homework cannot be due before the day it is given.", 422);

        // Version 7 ids are time-ordered, so new rows sort after older ones.
        var id = Guid.CreateVersion7();
        // The entry and its audit record are written together, or neither is written.
        await db.InTransactionAsync(async () =>
        {
            await db.ExecuteAsync(
                "INSERT INTO diary_entries (id, tenant_id, campus_id, section_id, subject_id, for_date, kind, body, due_on, status, posted_by, created_at, updated_at)\n" +
                "VALUES (@id, @t, @c, @sec, @sub, @f::date, @k, @b, @due::date, 'published', @u, now(), now())",
                new { id, t = db.Tenant, c = db.Campus, sec = section, sub = subject, f = SchoolDates.P(forDate), k = kind, b = body, due = due is { } x ? (DateTime?)SchoolDates.P(x) : null, u = db.UserId });
            await new Audit(db).RecordAsync("diary.posted", "section", section, null, new { id, kind });
        });
        return id;
    }

    /// <summary>Withdrawing is how a teacher un-sets a homework they no
    /// longer stand behind — the row keeps its history, the parent's diary
    /// drops it. Only the author, or the principal.</summary>
    public async Task WithdrawAsync(Guid id)
    {
        await Auth.RequireAsync("diary.post");
        var row = await db.FirstOrDefaultAsync<(Guid section_id, Guid posted_by)?>(
            "SELECT section_id, posted_by FROM diary_entries WHERE id = @id AND campus_id = @c", new { id, c = db.Campus })
            ?? throw new DomainError("not_found", "Diary entry not found.", 404);
        // The author may always withdraw. Anyone else needs attendance.correct, the same
        // permission that lifts section narrowing.
        if (row.posted_by != db.UserId && !await Auth.CanAsync("attendance.correct"))
            throw new DomainError("forbidden", "Only the teacher who wrote it, or the principal, can withdraw it.", 403);
        await db.InTransactionAsync(async () =>
        {
            // The row stays and only its status changes. The family and day views read only
            // 'published' entries, so the entry drops out of them.
            await db.ExecuteAsync("UPDATE diary_entries SET status = 'withdrawn', updated_at = now() WHERE id = @id", new { id });
            await new Audit(db).RecordAsync("diary.withdrawn", "section", row.section_id, null, new { id });
        });
    }

    /// <summary>The fields the diary serves a family — what is set, for
    /// which day, in which subject.</summary>
    public sealed class FamilyEntry
    {
        public Guid id { get; set; }
        public DateOnly for_date { get; set; }
        public string kind { get; set; } = "";
        public string body { get; set; } = "";
        public string? subject { get; set; }
        public DateOnly? due_on { get; set; }
    }

    public sealed record DayView(DateOnly date, IReadOnlyList<Entry> entries, IReadOnlyList<SectionOption> sections, IReadOnlyList<SectionOption> without, Guid? mine, bool can_all);

    public sealed class Entry
    {
        public Guid id { get; set; }
        public Guid section_id { get; set; }
        public Guid? subject_id { get; set; }
        public DateOnly for_date { get; set; }
        public string kind { get; set; } = "";
        public string body { get; set; } = "";
        public DateOnly? due_on { get; set; }
        public string status { get; set; } = "";
        public Guid posted_by { get; set; }
        public DateTime? created_at { get; set; }
        public string section { get; set; } = "";
        public string? subject { get; set; }
        public string? teacher { get; set; }
    }

    /// <summary>
    /// One day across the sections the person teaches. This is the page a
    /// teacher reopens at 3 p.m. to confirm today's diary is not empty — so
    /// it shows every section that has <i>nothing</i>, as a row they can
    /// fill, not a list to be read as what is missing.
    /// </summary>
    public async Task<DayView> DayAsync(DateOnly day, Guid? sectionId = null)
    {
        await Auth.RequireAsync("diary.post");
        var mine = await MySectionsAsync();
        var rows = (await db.QueryAsync<Entry>(
            $"""
            SELECT d.id, d.section_id, d.subject_id, d.for_date, d.kind, d.body, d.due_on, d.status, d.posted_by, d.created_at,
                   c.name || ' ' || s.name AS section, sb.name AS subject, u.name AS teacher
            FROM diary_entries d JOIN sections s ON s.id = d.section_id JOIN school_classes c ON c.id = s.class_id
            LEFT JOIN subjects sb ON sb.id = d.subject_id LEFT JOIN users u ON u.id = d.posted_by
            WHERE d.campus_id = @c AND d.for_date = @d::date AND d.status = 'published'
              {(mine == null ? "" : "AND d.section_id = ANY(@mine)")} {(sectionId is null ? "" : "AND d.section_id = @sec")}
            ORDER BY c.level_order, s.name, sb.name
            """, new { c = db.Campus, d = SchoolDates.P(day), mine = Ids(mine), sec = sectionId })).ToList();
        // Sections are counted as covered only by the published rows returned. When sectionId
        // narrows the query, every other section lands in the "without" list.
        var covered = rows.Select(r => r.section_id).ToHashSet();
        // The section list comes through the same narrowing as the rows, so "without" only names
        // sections this person may post to.
        var sections = await SectionsAsync();
        return new DayView(day, rows, sections, sections.Where(s => !covered.Contains(s.id)).ToList(), db.UserId, can_all: mine == null);
    }

    /// <summary>
    /// The last few days of diary entries a student's family may see, up to
    /// today, keyed by date. Always the student's current section, never a
    /// chosen one: the family sees what is set for their own child.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<FamilyEntry>>> ForStudentAsync(Guid studentId, int days = 7)
    {
        // If a student has more than one active enrollment, LIMIT 1 uses whichever row comes back
        // first.
        var section = await db.ScalarAsync<Guid?>("SELECT section_id FROM enrollments WHERE student_id = @s AND status = 'active' LIMIT 1", new { s = studentId });
        // A student with no active enrollment gets an empty diary, not an error.
        if (section is null) return new Dictionary<string, IReadOnlyList<FamilyEntry>>();

        var today = Clock.Today();
        var rows = (await db.QueryAsync<FamilyEntry>(
            """
            SELECT d.id, d.for_date, d.kind, d.body, d.due_on, sb.name AS subject
            FROM diary_entries d LEFT JOIN subjects sb ON sb.id = d.subject_id
            WHERE d.section_id = @sec AND d.status = 'published' AND d.for_date >= @since::date AND d.for_date <= @today::date
            ORDER BY d.for_date DESC, sb.name
            """, new { sec = section, since = SchoolDates.P(today.AddDays(-days)), today = SchoolDates.P(today) })).ToList();
        // Dates become string keys. The rows are sorted newest first, and each group keeps that
        // order by subject.
        return rows.GroupBy(r => SchoolDates.Ymd(r.for_date)).ToDictionary(g => g.Key, g => (IReadOnlyList<FamilyEntry>)g.ToList());
    }

    public Task<int> DigestAsync(DateOnly day) => Notifications.DiaryDigestAsync(db, day);

    // ============================================================ notices

    public sealed record NoticeInput(
        string Title, string Body, string Audience, IReadOnlyList<Guid> SectionIds,
        bool NeedsAck, string? PublishOn, string? ExpiresOn);

    /// <summary>A notice, as the office keeps it, with who is to read it.</summary>
    public sealed class Notice
    {
        public Guid id { get; set; }
        public Guid campus_id { get; set; }
        public bool needs_ack { get; set; }
        public DateOnly publish_on { get; set; }
        public DateOnly? expires_on { get; set; }
        public Guid posted_by { get; set; }
        public DateTime? created_at { get; set; }

        /// <summary>The class sections the notice is for, read from the
        /// stored <code>section_ids</code>.</summary>
        public IReadOnlyList<Guid> sections =>
            JsonSerializer.Deserialize<List<Guid>>(section_ids) ?? [];

        public string title { get; set; } = "";
        public string body { get; set; } = "";
        public string audience { get; set; } = "campus";
        [JsonIgnore] public string section_ids { get; set; } = "[]";
        public string status { get; set; } = "published";
    }

    /// <summary>
    /// section_ids is cast to text so Dapper can map it into the string property. Notice.sections
    /// parses it back on every read.
    /// </summary>
    private const string NoticeColumns = "id, campus_id, title, body, audience, section_ids::text AS section_ids, needs_ack, publish_on, expires_on, status, posted_by, created_at";

    private sealed record NoticeRef(Guid id, string? by_name);

    /// <summary>Publish a notice to the whole campus or to chosen class
    /// sections, optionally asking families to acknowledge it.</summary>
    public async Task<Guid> PublishNoticeAsync(NoticeInput input)
    {
        await Auth.RequireAsync("notices.publish");
        var title = (input.Title ?? "").Trim();
        var body = (input.Body ?? "").Trim();
        if (title.Length == 0 || body.Length == 0 || title.Length > 160 || body.Length > 5000)
            throw new DomainError("invalid", "Give the notice a title and text.", 422);

        // Any audience value other than "sections", including null, publishes to the whole campus.
        var audience = input.Audience == "sections" ? "sections" : "campus";
        var sections = new List<Guid>();
        if (audience == "sections")
        {
            // Ids from another campus are filtered out here rather than rejected. The request
            // fails only when none survive.
            sections = (await db.QueryAsync<Guid>(
                "SELECT id FROM sections WHERE campus_id = @c AND id = ANY(@ids) ORDER BY id",
                new { c = db.Campus, ids = (input.SectionIds ?? Array.Empty<Guid>()).ToArray() })).ToList();
            if (sections.Count == 0)
                throw new DomainError("invalid", "Choose at least one class section, or send it to the whole campus.", 422);
            // Keep the sections in the order they were chosen.
            var order = (input.SectionIds ?? Array.Empty<Guid>()).ToList();
            // The query returns only the ids that exist on this campus, with no duplicates,
            // ordered by id. This step puts them back in the order the caller chose. Unknown or
            // foreign ids are already dropped at this point, so IndexOf always finds each one.
            sections = sections.OrderBy(s => order.IndexOf(s)).ToList();
        }

        var publish = !string.IsNullOrWhiteSpace(input.PublishOn) ? SchoolDates.TryParse(input.PublishOn)
            ?? throw new DomainError("invalid", "Give the notice a title and text.", 422)
            : Clock.Today();
        var expires = !string.IsNullOrWhiteSpace(input.ExpiresOn) ? SchoolDates.TryParse(input.ExpiresOn)
            ?? throw new DomainError("invalid", "A notice cannot expire before it is published.", 422) : (DateOnly?)null;
        // Expiry on the publish day itself is allowed, which makes a notice that shows for one
        // day.
        if (expires is { } exp && exp < publish) throw new DomainError("invalid", "A notice cannot expire before it is published.", 422);

        var id = Guid.CreateVersion7();
        await db.InTransactionAsync(async () =>
        {
            await db.ExecuteAsync(
                "INSERT INTO notices (id, tenant_id, campus_id, title, body, audience, section_ids, needs_ack, publish_on, expires_on, status, posted_by, created_at, updated_at)\n" +
                "VALUES (@id, @t, @c, @title, @body, @aud, @secs::jsonb, @ack, @p::date, @e::date, 'published', @u, now(), now())",
                new { id, t = db.Tenant, c = db.Campus, title, body, aud = audience, secs = JsonSerializer.Serialize(sections), ack = input.NeedsAck, p = SchoolDates.P(publish), e = expires is { } x ? (DateTime?)SchoolDates.P(x) : null, u = db.UserId });
            await new Audit(db).RecordAsync("notice.published", "notice", id, null, new { audience, sections = sections.Count });
        });
        return id;
    }

    /// <summary>Withdraw a notice: families stop seeing it, the row and its
    /// acknowledgements stay.</summary>
    public async Task WithdrawNoticeAsync(Guid id)
    {
        await Auth.RequireAsync("notices.publish");
        await db.InTransactionAsync(async () =>
        {
            // When no row on this campus matches, the error rolls back the transaction, so no
            // audit record is written for a missing notice.
            if (await db.ExecuteAsync("UPDATE notices SET status = 'withdrawn', updated_at = now() WHERE id = @id AND campus_id = @c", new { id, c = db.Campus }) == 0)
                throw new DomainError("not_found", "Notice not found.", 404);
            await new Audit(db).RecordAsync("notice.withdrawn", "notice", id, null, null);
        });
    }

    /// <summary>Every notice, admin-staff only, with who posted it and — for
    /// a notice that wants a reply — how many have replied.</summary>
    public async Task<IReadOnlyList<StaffNotice>> NoticesAsync() =>
        (await NoticesPageAsync(null, PageRequest.All)).Items;

    public sealed class StaffNotice
    {
        public required Notice notice { get; init; }
        public string? by { get; init; }
        public int acks { get; init; }
        /// <summary>How many enrolled students the notice is for.</summary>
        public int audience_size { get; init; }
    }

    /// <summary>
    /// One page of notices, newest first.
    /// <para/>
    /// One query for the page and who posted each notice, one for the
    /// notices themselves, one for the acknowledgement counts, and then the
    /// audience size of each notice on the page.
    /// <para/>
    /// Search names what the table shows: the title, the text of the
    /// notice, and the staff member who posted it. Ordering is by the
    /// column, not a number: <code>publish_on</code>, then
    /// <code>created_at</code>.
    /// </summary>
    public async Task<Paged<StaffNotice>> NoticesPageAsync(string? q, PageRequest request)
    {
        await Auth.RequireAsync("notices.publish");
        var args = new DynamicParameters(new { c = db.Campus });
        var where = ListSearch.Parse(q).Sql(args, new[] { "n.title", "n.body", "u.name" });
        var page = await Paging.OffsetAsync<NoticeRef>(db,
            "n.id, u.name AS by_name",
            $"FROM notices n LEFT JOIN users u ON u.id = n.posted_by WHERE n.campus_id = @c AND {where}",
            "n.publish_on DESC, n.created_at DESC, n.id DESC", args, request);

        var ids = page.Items.Select(r => r.id).ToArray();
        // Rows are looked up by id from the page, so the page's order is kept even though this
        // query has no ORDER BY.
        var notices = (await db.QueryAsync<Notice>($"SELECT {NoticeColumns} FROM notices WHERE id = ANY(@ids)", new { ids }))
            .ToDictionary(n => n.id);
        var acks = (await db.QueryAsync<(Guid notice_id, int n)>(
            "SELECT notice_id, count(*)::int FROM notice_acks WHERE notice_id = ANY(@ids) GROUP BY notice_id", new { ids }))
            .ToDictionary(a => a.notice_id, a => a.n);
        var rows = new List<StaffNotice>(page.Items.Count);
        foreach (var r in page.Items)
            rows.Add(new StaffNotice
            {
                notice = notices[r.id],
                by = r.by_name,
                acks = acks.GetValueOrDefault(r.id),
                audience_size = await AudienceSizeAsync(notices[r.id]),
            });
        return new Paged<StaffNotice>(rows, page.Total, page.Page, page.PerPage, page.TotalEstimated, null, null);
    }

    private Task<int> AudienceSizeAsync(Notice n) => db.ScalarAsync<int>(
        "SELECT count(*)::int FROM enrollments e JOIN students s ON s.id = e.student_id\n" +
        "WHERE e.status = 'active' AND s.status = 'active' AND s.campus_id = @c " + (n.audience == "sections" ? "AND e.section_id = ANY(@secs)" : ""),
        new { c = n.campus_id, secs = n.sections.ToArray() });

    /// <summary>Acknowledgement detail for one notice, admin-staff only.</summary>
    public async Task<Acknowledgements> AcknowledgementsAsync(Guid id)
    {
        await Auth.RequireAsync("notices.publish");
        var n = await db.FirstOrDefaultAsync<Notice>(
            $"SELECT {NoticeColumns} FROM notices WHERE id = @id AND campus_id = @c", new { id, c = db.Campus })
            ?? throw new DomainError("not_found", "Notice not found.", 404);
        var acks = (await db.QueryAsync<(Guid student_id, DateTime acked_at, string? name)>(
            "SELECT a.student_id, a.acked_at, u.name FROM notice_acks a LEFT JOIN users u ON u.id = a.user_id WHERE a.notice_id = @id", new { id }))
            .GroupBy(a => a.student_id).ToDictionary(g => g.Key, g => g.First());
        var rows = (await db.QueryAsync<AckRow>(
            $"""
            SELECT s.id, s.full_name, s.admission_no, c.name || ' ' || sec.name AS section
            FROM enrollments e JOIN students s ON s.id = e.student_id JOIN sections sec ON sec.id = e.section_id JOIN school_classes c ON c.id = sec.class_id
            WHERE e.status = 'active' AND s.status = 'active' AND s.campus_id = @c {(n.audience == "sections" ? "AND e.section_id = ANY(@secs)" : "")}
            ORDER BY c.level_order, sec.name, e.roll_no
            """, new { c = n.campus_id, secs = n.sections.ToArray() })).ToList();
        foreach (var r in rows)
            if (acks.TryGetValue(r.id, out var a)) r.ack = new Ack(a.acked_at, a.name);
        return new Acknowledgements(n, rows);
    }

    public sealed record Ack(DateTime acked_at, string? name);
    public sealed class AckRow
    {
        public Guid id { get; set; }
        /// <summary>The student's full name.</summary>
        public string full_name { get; set; } = "";
        public string admission_no { get; set; } = "";
        /// <summary>The class and section the student sits in.</summary>
        public string section { get; set; } = "";
        /// <summary>When the reading was recorded, or absent until it is.</summary>
        public Ack? ack { get; set; }
    }

    public sealed record Acknowledgements(Notice notice, IReadOnlyList<AckRow> rows);

    // ============================================================ family — notices

    /// <summary>
    /// A notice a student's family may see, and when they acknowledged it.
    /// </summary>
    public sealed class FamilyNotice
    {
        public Guid id { get; set; }
        public string title { get; set; } = "";
        public string body { get; set; } = "";
        public bool needs_ack { get; set; }
        public DateOnly publish_on { get; set; }
        public DateOnly? expires_on { get; set; }
        public DateTime? acked_at { get; set; }
    }

    public async Task<IReadOnlyList<FamilyNotice>> NoticesForStudentAsync(Guid studentId)
    {
        // The campus is taken from the student. An unknown student gets an empty list.
        var campus = await db.ScalarAsync<Guid?>("SELECT campus_id FROM students WHERE id = @s", new { s = studentId });
        if (campus is null) return [];
        var section = await db.ScalarAsync<Guid?>("SELECT section_id FROM enrollments WHERE student_id = @s AND status = 'active' LIMIT 1", new { s = studentId });
        // A section notice matches by JSON containment. The stored section_ids is a JSON array of
        // Guid strings written by JsonSerializer, and @sec::text gives the same lowercase
        // hyphenated form, so a chosen section matches. The @sec IS NOT NULL test means a student
        // with no active enrollment sees only campus notices.
        return (await db.QueryAsync<FamilyNotice>(
            """
            SELECT n.id, n.title, n.body, n.needs_ack, n.publish_on, n.expires_on, a.acked_at
            FROM notices n LEFT JOIN notice_acks a ON a.notice_id = n.id AND a.student_id = @s
            WHERE n.campus_id = @c AND n.status = 'published' AND n.publish_on <= @today::date AND (n.expires_on IS NULL OR n.expires_on >= @today::date)
              AND (n.audience = 'campus' OR (n.audience = 'sections' AND @sec::uuid IS NOT NULL AND n.section_ids @> jsonb_build_array(@sec::text)))
            ORDER BY n.publish_on DESC LIMIT 20
            """, new { s = studentId, c = campus, today = SchoolDates.P(Clock.Today()), sec = section })).ToList();
    }

    /// <summary>Record the family's acknowledgement — idempotent, and only
    /// for a notice that asks for one and is visible to this student.</summary>
    public async Task<bool> AcknowledgeAsync(Guid noticeId, Guid studentId)
    {
        // Visibility is checked by reusing the family's own list. A notice that is withdrawn, not
        // yet published, expired, meant for another section, or outside the 20 newest the list
        // returns cannot be acknowledged and answers 404.
        var notice = (await NoticesForStudentAsync(studentId)).FirstOrDefault(n => n.id == noticeId)
            ?? throw new DomainError("not_found", "Notice not found.", 404);
        // A notice that asks for no acknowledgement answers exactly like an unknown one.
        if (!notice.needs_ack) throw new DomainError("not_found", "Notice not found.", 404);
        // The result is true only when a row was inserted. A second acknowledgement that conflicts
        // is skipped, and the call returns false instead of failing.
        return await db.InTransactionAsync(async () =>
            await db.ExecuteAsync(
                "INSERT INTO notice_acks (id, tenant_id, notice_id, student_id, user_id, acked_at) VALUES (@id, @t, @n, @s, @u, now()) ON CONFLICT DO NOTHING",
                new { id = Guid.CreateVersion7(), t = db.Tenant, n = noticeId, s = studentId, u = db.UserId }) > 0,
            System.Data.IsolationLevel.ReadCommitted);
    }
}
