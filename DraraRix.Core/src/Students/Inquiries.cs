// The pipeline before admission: the call, the visit, the entry test, the seat offer — and every
// step is written as an event in the inquiry's story. An inquiry stays open until the child is
// admitted or it is closed as lost, with a reason.
//
// `admission_inquiries` is campus-scoped; every inquiry query here filters by the campus.

using Dapper;
using DraraRix.Core.Academics;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Services;
using System.Data;
using System.Globalization;

namespace DraraRix.Core.Students;

public sealed class Inquiries(CampusSession db)
{
    private static readonly CultureInfo En = CultureInfo.InvariantCulture;

    // ── Source and stage vocabulary ────────────────────────────────────────────────────────

    public static readonly IReadOnlyDictionary<string, string> Sources = new Dictionary<string, string>
    {
        ["walk_in"] = "Walk-in", ["phone"] = "Phone call", ["facebook"] = "Facebook",
        ["whatsapp"] = "WhatsApp", ["referral"] = "Referral", ["banner"] = "Banner / flyer",
        ["website"] = "Website", ["other"] = "Other",
    };

    public static readonly IReadOnlyDictionary<string, string> Statuses = new Dictionary<string, string>
    {
        ["new"] = "New", ["contacted"] = "Contacted", ["visit"] = "Campus visit",
        ["test"] = "Entry test", ["offered"] = "Seat offered", ["admitted"] = "Admitted",
        ["lost"] = "Lost",
    };

    /// <summary>Unfinished — the pipeline as it is worked, and what "open" means everywhere else.</summary>
    public static readonly string[] Open = ["new", "contacted", "visit", "test", "offered"];

    private Task Require() => new Authorizer(db).RequireAsync("inquiries.manage", null);

    // ── Inputs ─────────────────────────────────────────────────────────────────────────────

    /// <param name="Source">walk_in, phone, whatsapp, facebook, referral, banner, website, other.</param>
    public sealed record NewInquiry(
        string ChildName, string ParentName, string Phone,
        string Source = "walk_in", Guid? ClassId = null, string? Gender = null, string? DateOfBirth = null,
        string? AltPhone = null, string? Area = null, string? PreviousSchool = null,
        string? ReferredBy = null, string? Notes = null, string? FollowUpOn = null);

    /// <summary>
    /// What was done. OMIT Status to leave the stage where it is — saying "call her back" is a
    /// record, not a step.
    /// </summary>
    public sealed record FollowUp(
        string? Kind = null, string? Body = null, string? Status = null, string? FollowUpOn = null,
        string? VisitAt = null, string? TestAt = null, string? TestScore = null, string? LostReason = null);

    // ── Queries ────────────────────────────────────────────────────────────────────────────

    public sealed class InquiryRow
    {
        public Guid id { get; set; }
        public string number { get; set; } = "";
        public string child_name { get; set; } = "";
        public string? gender { get; set; }
        public DateOnly? date_of_birth { get; set; }
        public Guid? class_id { get; set; }
        public string parent_name { get; set; } = "";
        public string phone { get; set; } = "";
        public string? alt_phone { get; set; }
        public string? area { get; set; }
        public string? previous_school { get; set; }
        public string source { get; set; } = "";
        public string? referred_by { get; set; }
        public string status { get; set; } = "";
        public DateOnly? follow_up_on { get; set; }
        public DateTime? visit_at { get; set; }
        public DateTime? test_at { get; set; }
        public decimal? test_score { get; set; }
        public string? lost_reason { get; set; }
        public Guid? assigned_to { get; set; }
        public Guid? student_id { get; set; }
        public string? notes { get; set; }
        public DateTime? created_at { get; set; }
        public DateTime? updated_at { get; set; }
    }

    public sealed class ListRow
    {
        public Guid id { get; set; }
        public string number { get; set; } = "";
        public string child_name { get; set; } = "";
        public string? gender { get; set; }
        public Guid? class_id { get; set; }
        public string? class_name { get; set; }
        public string parent_name { get; set; } = "";
        public string phone { get; set; } = "";
        public string phone_display => Phones.Display(phone) ?? phone;
        public string? area { get; set; }
        public string source { get; set; } = "";
        public string status { get; set; } = "";
        public DateOnly? follow_up_on { get; set; }
        public DateTime? visit_at { get; set; }
        public DateTime? test_at { get; set; }
        public decimal? test_score { get; set; }
        public string? lost_reason { get; set; }
        public Guid? student_id { get; set; }     // set once admitted
        public string? owner_name { get; set; }
        public DateTime? created_at { get; set; }
        public bool overdue { get; set; }
        public bool due_today { get; set; }
    }

    public sealed class EventRow
    {
        public Guid id { get; set; }
        public string kind { get; set; } = "";
        public string body { get; set; } = "";
        public DateTime at { get; set; }
        public string? by_name { get; set; }
    }

    /// <summary>The inquiry, its class, the admitted student if any, and its story — every read shows the story.</summary>
    public sealed record Shown(InquiryRow inquiry, string? @class, StudentRef? student, IReadOnlyList<EventRow> events);

    /// <summary>The conversion link — the admitted student, looked up with raw SQL.</summary>
    public sealed record StudentRef(Guid id, string admission_no, string full_name);

    public async Task<IReadOnlyList<ListRow>> ListAsync(string? view = null, string? status = null, string? source = null, string? term = null) =>
        (await PageAsync(view, status, source, term, PageRequest.All)).Items;

    public async Task<Paged<ListRow>> PageAsync(string? view, string? status, string? source, string? term, PageRequest request)
    {
        await Require();
        var today = Clock.Today();
        var filter = new List<string> { "i.campus_id = @c" };
        // Dapper passes Open as an array, so `= ANY(@open)` matches any open stage.
        var p = new DynamicParameters(new { c = db.Campus, open = Open, today = SchoolDates.P(today), view, status, source });

        switch (view ?? "open")
        {
            case "open":     filter.Add("i.status = ANY(@open)"); break;
            case "due":      filter.Add("i.status = ANY(@open) AND i.follow_up_on <= @today::date"); break;
            case "admitted": filter.Add("i.status = @view"); break;
            case "lost":     filter.Add("i.status = @view"); break;
            case "all":      break;
            // An unknown view falls back to open, so a bad link never lists closed inquiries.
            default:         filter.Add("i.status = ANY(@open)"); break;
        }
        if (status is not null && Statuses.ContainsKey(status)) filter.Add("i.status = @status");
        if (source is not null && Sources.ContainsKey(source)) filter.Add("i.source = @source");

        // Search matches names and area, the inquiry number, and the phone as stored or in its local 0-form.
        var q = ListSearch.Parse(term);
        filter.Add(q.Sql(p,
            ["i.child_name", "i.parent_name", "i.area"],
            ["i.number"],
            ["i.phone", "CASE WHEN i.phone LIKE '92%' THEN '0' || substr(i.phone, 3) END"]));

        var page = await Paging.OffsetAsync<ListRow>(
            db,
            "i.id, i.number, i.child_name, i.gender, i.class_id, c.name AS class_name, i.parent_name, i.phone, i.area, i.source, i.status, i.follow_up_on,\n" +
            "i.visit_at, i.test_at, i.test_score, i.lost_reason, i.student_id, u.name AS owner_name, i.created_at",
            "FROM admission_inquiries i LEFT JOIN school_classes c ON c.id = i.class_id LEFT JOIN users u ON u.id = i.assigned_to\n" +
            "WHERE " + string.Join(" AND ", filter),
            "i.follow_up_on IS NULL, i.follow_up_on, i.created_at DESC, i.id", p, request);

        // Overdue and due today, as a fact about each row.
        foreach (var row in page.Items)
        {
            // Overdue applies only to open stages. due_today is set whatever the stage.
            row.overdue = row.follow_up_on is { } f && Open.Contains(row.status) && f < today;
            row.due_today = row.follow_up_on == today;
        }
        return page;
    }

    public async Task<Shown> ShowAsync(Guid id)
    {
        await Require();
        var x = await FindAsync(id);
        var @class = x.class_id is null ? null : await db.ScalarAsync<string?>("SELECT name FROM school_classes WHERE id = @id", new { id = x.class_id });
        var student = x.student_id is null ? null : await db.FirstOrDefaultAsync<StudentRef>("SELECT id, admission_no, full_name FROM students WHERE id = @id", new { id = x.student_id });
        var events = await db.QueryAsync<EventRow>(
            "SELECT e.id, e.kind, e.body, e.at, u.name AS by_name FROM inquiry_events e LEFT JOIN users u ON u.id = e.\"by\" WHERE e.inquiry_id = @id ORDER BY e.at DESC, e.id DESC", new { id });
        return new Shown(x, @class, student, [.. events]);
    }

    public sealed record Summary(
        IReadOnlyDictionary<string, int> stages,        // every open stage, in order — zeros included
        IReadOnlyList<SourceLine> by_source,            // this session
        IReadOnlyDictionary<string, int> lost_reasons,  // this session, most common first — what next year's spend could be spent on
        int due, int overdue,
        long total, long admitted, double rate,
        string since);

    public sealed record SourceLine(string source, long total, long admitted, long lost, double rate);

    /// <param name="since">By default four months before the current session starts — a year's pipeline mixes children to be taught in different years.</param>
    public async Task<Summary> SummaryAsync(DateOnly? since = null)
    {
        await Require();
        var c = db.Campus;

        // When the current session starts on 1 April, the summary counts from 1 December of the
        // year before. With no current session it covers the last year.
        since ??= await db.ScalarAsync<DateTime?>("SELECT starts_on FROM academic_sessions WHERE campus_id = @c AND is_current LIMIT 1", new { c }) switch
        {
            { } start => DateOnly.FromDateTime(start).AddMonths(-4), // the calls months before the session are part of it
            null => Clock.Today().AddYears(-1),
        };
        var from = SchoolDates.P(since.Value);
        var today = SchoolDates.P(Clock.Today());

        // The open stages come back as zeros too, so the pipeline reads evenly whether a stage is
        // empty or busy; a stage with no rows is honestly nought.
        var stageRows = (await db.QueryAsync<(string status, long n)>(
            "SELECT status, count(*) FROM admission_inquiries WHERE campus_id = @c AND status = ANY(@open) GROUP BY status", new { c, open = Open }))
            .ToDictionary(r => r.status, r => (int) r.n);

        // One row comes back per source used.
        var bySource = (await db.QueryAsync<SourceCount>(
            "SELECT source, count(*) AS total, count(*) FILTER (WHERE status = 'admitted') AS admitted, count(*) FILTER (WHERE status = 'lost') AS lost\n" +
            "FROM admission_inquiries WHERE campus_id = @c AND created_at >= @from GROUP BY source", new { c, from }))
            .Select(r => new SourceLine(r.source, r.total, r.admitted, r.lost, r.total > 0 ? SchoolDates.Round1(r.admitted * 100.0 / r.total) : 0))
            .OrderByDescending(r => r.total).ToList();

        // The reason is free text — group as they appear.
        var lost = (await db.QueryAsync<(string? lost_reason, long n)>(
            "SELECT lost_reason, count(*) AS n FROM admission_inquiries WHERE campus_id = @c AND status = 'lost' AND created_at >= @from\n" +
            "GROUP BY lost_reason ORDER BY n DESC LIMIT 5", new { c, from }))
            .ToDictionary(r => r.lost_reason ?? "", r => (int) r.n);

        // Due includes overdue: a callback dated yesterday counts in both.
        var due = await db.ScalarAsync<long>("SELECT count(*) FROM admission_inquiries WHERE campus_id = @c AND status = ANY(@open) AND follow_up_on <= @d::date", new { c, open = Open, d = today });
        var overdue = await db.ScalarAsync<long>("SELECT count(*) FROM admission_inquiries WHERE campus_id = @c AND status = ANY(@open) AND follow_up_on < @d::date", new { c, open = Open, d = today });

        var total = bySource.Sum(r => r.total);
        var admitted = bySource.Sum(r => r.admitted);
        return new Summary(
            Open.ToDictionary(s => s, s => stageRows.GetValueOrDefault(s)),
            bySource, lost, (int) due, (int) overdue, total, admitted,
            total > 0 ? SchoolDates.Round1(admitted * 100.0 / total) : 0,
            SchoolDates.Ymd(since.Value));
    }

    public async Task<IReadOnlyList<(Guid id, string name)>> ClassesAsync() =>
        [.. await db.QueryAsync<(Guid id, string name)>("SELECT id, name FROM school_classes WHERE campus_id = @c ORDER BY level_order", new { c = db.Campus })];

    private sealed class SourceCount
    {
        public string source { get; set; } = "";
        public long total { get; set; }
        public long admitted { get; set; }
        public long lost { get; set; }
    }

    // ── Admission from an inquiry ──────────────────────────────────────────────────────────

    /// <summary>What the admission form opens with — everything the inquiry already holds, and the section to file the child in.</summary>
    public sealed record AdmissionPrefill(
        Guid inquiry_id, string full_name, string? gender, DateOnly? date_of_birth, string? previous_school,
        Guid? section_id, string family_name, string guardian_name, string guardian_phone, string? guardian_relation, string? father_name);

    /// <summary>
    /// The section is the first one of the child's class in the current session; everything else
    /// comes from the inquiry.
    /// </summary>
    public async Task<AdmissionPrefill> AdmissionInputAsync(Guid id)
    {
        await new Authorizer(db).RequireAsync("students.admit", null);
        var row = await FindAsync(id);

        // Only the current session's sections of the class are considered, and the first one by
        // name is picked. The value is null if the class has none.
        var section = row.class_id is null ? null : await db.ScalarAsync<Guid?>(
            "SELECT s.id FROM sections s JOIN academic_sessions a ON a.id = s.session_id\n" +
            "WHERE a.is_current AND s.class_id = @k AND s.campus_id = @c ORDER BY s.name LIMIT 1",
            new { k = row.class_id, c = db.Campus });

        // The guardian is assumed to be the father, and the family is named after the parent, for
        // example "Ali family".
        return new AdmissionPrefill(
            row.id, row.child_name, row.gender, row.date_of_birth, row.previous_school,
            section,
            row.parent_name + " family", row.parent_name, row.phone, "father", row.parent_name);
    }

    // ── The boundary ───────────────────────────────────────────────────────────────────────

    public async Task<Guid> CreateAsync(NewInquiry input)
    {
        await Require();
        string child = (input.ChildName ?? "").Trim(), parent = (input.ParentName ?? "").Trim();
        var phone = Phones.Normalize(input.Phone);

        if (child == "" || parent == "") throw new DomainError("invalid", "Give the child’s and the parent’s name.", 422);
        if (phone is null) throw new DomainError("invalid", "Give a Pakistani mobile number like 0300-1234567, so the school can call back.", 422);

        var source = input.Source ?? "walk_in";
        if (!Sources.ContainsKey(source)) throw new DomainError("invalid", "Choose where they heard of the school.", 422);

        if (input.ClassId is not null && !await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM school_classes WHERE id = @id)", new { id = input.ClassId }))
            throw new DomainError("not_found", "Class not found.", 404);

        var today = Clock.Today();
        // Without a valid date, the callback defaults to tomorrow.
        var follow = SchoolDates.TryParse(input.FollowUpOn) ?? today.AddDays(1);
        var notes = (input.Notes ?? "").Trim();

        // The same child asked about again on the same number goes to the open inquiry, instead of
        // a second row.
        return await db.InTransactionAsync(async () =>
        {
            // Repeat detection needs the same campus, the same normalized phone, an open stage and
            // the child's name ignoring case. An admitted or lost child asked about again gets a
            // new inquiry.
            if (await db.ScalarAsync<Guid?>(
                "SELECT id FROM admission_inquiries WHERE campus_id = @c AND phone = @p AND status = ANY(@open) AND lower(child_name) = @n LIMIT 1",
                new { c = db.Campus, p = phone, open = Open, n = child.ToLowerInvariant() }) is { } existing)
            {
                // The repeat is logged as a note on the existing inquiry. Its stage is left as it
                // was and only the callback date changes.
                await EventAsync(existing, "note", "Asked again (" + Sources[source] + ")." + (notes != "" ? " " + notes : ""));
                // The callback date becomes the one just given.
                await db.ExecuteAsync("UPDATE admission_inquiries SET follow_up_on = @f::date, updated_at = now() WHERE id = @id",
                    new { f = SchoolDates.P(follow), id = existing });
                return existing;
            }

            // Lock the campus so two desks cannot take the same number.
            await db.ExecuteAsync("SELECT id FROM campuses WHERE id = @c FOR UPDATE", new { c = db.Campus });
            // The number is the campus's count of inquiries plus one, taken under the campus lock
            // above. For example, 41 existing rows in a 2025 year give "INQ-25-0042". The count
            // runs across all years, so the sequence does not restart each year.
            var seq = await db.ScalarAsync<long>("SELECT count(*) FROM admission_inquiries WHERE campus_id = @c", new { c = db.Campus }) + 1;

            // Phones are stored normalized, the alternate one too.
            var id = Guid.CreateVersion7();
            await db.ExecuteAsync(
                "INSERT INTO admission_inquiries (id, tenant_id, campus_id, number, child_name, gender, date_of_birth, class_id, parent_name, phone, alt_phone, area,\n" +
                "    previous_school, source, referred_by, status, follow_up_on, assigned_to, notes, created_by, created_at, updated_at)\n" +
                "VALUES (@id, @t, @c, @no, @child, @g, @dob, @cls, @parent, @phone, @alt, @area, @prev, @src, @ref, 'new', @f::date, @u, @notes, @u, now(), now())",
                new
                {
                    id, t = db.Tenant, c = db.Campus, no = "INQ-" + today.ToString("yy", En) + "-" + seq.ToString("0000", En),
                    child = Cut(child, 120), g = input.Gender is "M" or "F" ? input.Gender : null,
                    dob = SchoolDates.TryParse(input.DateOfBirth) is { } d ? SchoolDates.P(d) : (DateTime?) null, cls = input.ClassId,
                    parent = Cut(parent, 120), phone = Phones.Normalize(input.Phone),
                    alt = Phones.Normalize(input.AltPhone), area = Blank(input.Area),
                    prev = Blank(input.PreviousSchool), src = source,
                    @ref = source == "referral" ? Blank(input.ReferredBy) : null,
                    f = SchoolDates.P(follow), u = db.UserId, notes = notes == "" ? null : notes,
                });

            await EventAsync(id, "status", "Inquiry recorded (" + Sources[source] + ").");
            await new Audit(db).RecordAsync("inquiry.created", "inquiry", id, null, null);
            // Called inside the transaction, so a failure here rolls back the new inquiry as well.
            await Notifications.InquiryThanksAsync(db, id, Cut(child, 120), phone, Cut(parent, 120));
            return id;
        }, IsolationLevel.ReadCommitted);
    }

    public async Task UpdateAsync(Guid id, FollowUp input)
    {
        await Require();
        await db.InTransactionAsync(async () =>
        {
            // The row lock serialises concurrent saves, so each one reads the state the previous
            // save left.
            var x = await FindAsync(id, lockRow: true); // a second desk saving the same screen must not leapfrog it
            if (x.status == "admitted") throw new DomainError("closed", "This child is admitted; the inquiry is closed.", 422);
            var body = (input.Body ?? "").Trim();
            // A lost inquiry takes only a note or a move to another stage. A save with no stage
            // and no body is refused so that nothing silent happens.
            if (x.status == "lost" && (input.Status ?? "lost") == "lost" && body == "") throw new DomainError("closed", "This inquiry is closed as lost. Choose a stage to reopen it.", 422);

            // What was said is recorded first, as its own event.
            if (body != "")
            {
                var kind = input.Kind ?? "note";
                if (kind is not ("note" or "call" or "message" or "visit" or "test")) throw new DomainError("invalid", "Choose call, message, visit, test or note.", 422);
                await EventAsync(id, kind, body);
            }

            // The new stage, lost reason and follow-up are decided here and written in the one update below.
            string? newStatus = null;
            var lostReason = x.lost_reason;
            var followSet = false;
            var follow = x.follow_up_on;

            // Sending the current stage again is no change and logs no status event.
            if (input.Status is { } s && s != x.status)
            {
                // Admitted is set only through AdmittedAsync, which also links the student id.
                if (s == "admitted") throw new DomainError("invalid", "Use “Admit” — the admission form links the new student to this inquiry.", 422);
                if (!Statuses.ContainsKey(s)) throw new DomainError("invalid", "Unknown stage.", 422);
                if (s == "lost")
                {
                    var reason = (input.LostReason ?? "").Trim();
                    if (reason == "") throw new DomainError("invalid", "Say why it was lost (fee too high, distance, chose another school…). It helps next year.", 422);
                    // Lost clears the follow-up so a closed inquiry never shows as due or overdue.
                    lostReason = Cut(reason, 200); follow = null; followSet = true;
                }
                else lostReason = null;
                newStatus = s;
                await EventAsync(id, "status", Statuses[x.status] + " → " + Statuses[s] + (s == "lost" ? ": " + lostReason : ""));
            }

            // A booked visit or test is stored in UTC, and the follow-up moves to its local day.
            var visitAt = x.visit_at;
            var testAt = x.test_at;
            foreach (var (column, label, when) in new[] { ("visit_at", "Visit", input.VisitAt), ("test_at", "Entry test", input.TestAt) })
            {
                // The stored UTC instant read back in Karachi is "" if the stage has no date yet — and
                // then any picked time is a change from it. Comparing in the form's own shape keeps a
                // second save of the same booking from storing it again.
                var existing = (column == "visit_at" ? x.visit_at : x.test_at) is { } stored
                    ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(stored, DateTimeKind.Utc), Clock.Karachi).ToString("yyyy-MM-dd'T'HH:mm", En)
                    : "";
                // A form time like "2025-03-04 10:30" becomes "2025-03-04T10:30" and is compared
                // with the stored instant shown in Karachi time; only a real change is stored and
                // logged.
                if (!string.IsNullOrEmpty(when) && when.Replace(' ', 'T') != existing)
                {
                    var local = SchoolDates.KarachiAt(when);
                    // The picked wall time is Karachi local. It is marked Unspecified so
                    // ConvertTimeToUtc reads it in Clock.Karachi and not in the server's zone.
                    var boarding = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), Clock.Karachi);
                    if (column == "visit_at") visitAt = boarding; else testAt = boarding;
                    // A new booking moves the callback to the booking's local day. followSet makes
                    // this win over an explicit FollowUpOn in the same save.
                    follow = DateOnly.FromDateTime(local); followSet = true;
                    await EventAsync(id, column == "visit_at" ? "visit" : "test", label + " on " + local.ToString("ddd d MMM, h:mm tt", En) + ".");
                }
            }

            if (input.TestScore is { Length: > 0 } score)
            {
                if (!decimal.TryParse(score, NumberStyles.Number, En, out var percent) || percent < 0 || percent > 100)
                    throw new DomainError("invalid", "The test score is a percentage, 0 to 100.", 422);
                // The score is compared before rounding, so 85.04 against a stored 85.0 counts as
                // a change, is rounded back to 85.0 and logs a "test" event again.
                if (x.test_score != percent) { x.test_score = Math.Round(percent, 1, MidpointRounding.AwayFromZero); await EventAsync(id, "test", "Entry test score " + x.test_score.Value.ToString("0.#", En) + "%."); }
            }

            // An explicit follow-up is applied only when no lost stage or booking already set it,
            // and never to an inquiry that stays or becomes lost. An unparseable date clears the
            // follow-up.
            if (input.FollowUpOn is not null && !followSet && (newStatus ?? x.status) != "lost")
                follow = SchoolDates.TryParse(input.FollowUpOn);

            await db.ExecuteAsync(
                "UPDATE admission_inquiries SET status = @s, lost_reason = @lr, follow_up_on = @f::date, visit_at = @va, test_at = @ta, test_score = @ts, updated_at = now()\n" +
                "WHERE id = @id",
                new { s = newStatus ?? x.status, lr = lostReason, f = follow is { } fo ? SchoolDates.P(fo) : (DateTime?) null, va = visitAt, ta = testAt, ts = x.test_score, id });
        });
    }

    /// <summary>Admitted — call after the admission is committed, once the student's id is known.</summary>
    public async Task AdmittedAsync(Guid id, Guid studentId)
    {
        await new Authorizer(db).RequireAsync("students.admit", null);
        await db.InTransactionAsync(async () =>
        {
            var row = await FindAsync(id, lockRow: true);
            // Repeating the call after admission does nothing, so a retry after a commit is
            // harmless.
            if (row.status == "admitted") return;

            // The student must belong to this campus, so an inquiry cannot be linked to another
            // campus's student.
            var no = await db.ScalarAsync<string?>("SELECT admission_no FROM students WHERE id = @id AND campus_id = @c", new { id = studentId, c = db.Campus })
                ?? throw new DomainError("not_found", "Student not found.", 404);

            await db.ExecuteAsync(
                "UPDATE admission_inquiries SET status = 'admitted', student_id = @s, lost_reason = NULL, follow_up_on = NULL, updated_at = now() WHERE id = @id",
                new { s = studentId, id });

            await EventAsync(id, "status", Statuses[row.status] + " → Admitted as " + no + ".");
        });
    }

    // ── Reads ──────────────────────────────────────────────────────────────────────────────

    private async Task<InquiryRow> FindAsync(Guid id, bool lockRow = false)
    {
        return await db.FirstOrDefaultAsync<InquiryRow>(
            "SELECT * FROM admission_inquiries WHERE campus_id = @c AND id = @id" + (lockRow ? " FOR UPDATE" : ""),
            new { c = db.Campus, id }) ?? throw new DomainError("not_found", "Inquiry not found.", 404);
    }

    /// <summary>
    /// Bodies are cut to 2000 characters. Events default to the current UTC time and to the session
    /// user.
    /// </summary>
    private Task EventAsync(Guid id, string kind, string body, DateTime? at = null) => db.ExecuteAsync(
        "INSERT INTO inquiry_events (id, tenant_id, inquiry_id, kind, body, \"by\", at) VALUES (@id, @t, @q, @k, @b, @u, @at)",
        new { id = Guid.CreateVersion7(), t = db.Tenant, q = id, k = kind, b = Cut(body, 2000), u = (Guid?) db.UserId, at = at ?? Clock.UtcNow.UtcDateTime });

    /// <summary>
    /// This cuts by UTF-16 units, so a cut can fall in the middle of a surrogate pair.
    /// </summary>
    private static string Cut(string s, int n) => s.Length <= n ? s : s[..n];

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
