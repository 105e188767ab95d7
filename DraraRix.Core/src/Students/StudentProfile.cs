/*
 * Builds the complete student-page model for one student on the session's campus, returning it as
 * one `Result` record. `LoadAsync` checks the view permission, loads the student row, and then
 * calls each private loader in turn. Each loader runs its own query against `db` and builds one
 * panel: guardians, siblings, fees, attendance, published results, documents, timeline, transport
 * and books. Permission checks made early in `LoadAsync` decide which panels are filled. Fee data
 * and sibling balances appear only with "fees.view", the section list only with "students.edit",
 * and the family-guardian picker only with "guardians.link".
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Fees;

namespace DraraRix.Core.Students;

/// <summary>
/// Everything the student page shows in one place: who they are, who they belong with,
/// what they owe, what they have been marked, what they got, and what has happened to
/// their record.
///
/// Fees come from the ledger. A result is shown exactly as published: the card is read from
/// `document_snapshots` at the exam's published version.
/// </summary>
public sealed class StudentProfile
{
    /// <summary>
    /// Shared by every loader; its `Campus` value scopes the student lookup to the current campus.
    /// </summary>
    private readonly CampusSession db;

    public StudentProfile(CampusSession db) { this.db = db; }

    /// <summary>
    /// Returns the whole page in one pass; the order of the awaited calls matters only in that
    /// `auth` and `guardians` must exist before the panels that depend on them.
    /// </summary>
    public async Task<Result> LoadAsync(Guid studentId)
    {
        var auth = new Authorizer(db);
        // The view permission is checked before any student data is read, so a viewer without it
        // never reaches the queries below.
        await auth.RequireAsync("students.view");

        // Active enrollment, section, class, session and family are all LEFT JOINed, so a student
        // with no active enrollment or no family still loads, with those columns null. The
        // `campus_id = @c` filter makes a student from another campus look the same as a missing
        // one.
        var s = await db.FirstOrDefaultAsync<StudentRow>(
            """
SELECT s.id, s.campus_id, s.family_id, s.admission_no, s.full_name, s.full_name_ur, s.father_name, s.gender, s.date_of_birth, s.b_form_no,
       s.previous_school, s.photo_path, s.admitted_on, s.status, s.self_service_enabled, s.updated_at,
       e.roll_no, e.section_id, e.subject_groups::text AS subject_groups_json, sec.name AS section_name, sec.medium, sec.shift, c.name AS class_name,
       a.name AS session_name, a.starts_on AS session_starts, a.ends_on AS session_ends, f.family_code, f.name AS family_name
FROM students s
LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active'
LEFT JOIN sections sec ON sec.id = e.section_id
LEFT JOIN school_classes c ON c.id = sec.class_id
LEFT JOIN academic_sessions a ON a.id = e.session_id
LEFT JOIN families f ON f.id = s.family_id
WHERE s.id = @id AND s.campus_id = @c LIMIT 1
""",
            new { id = studentId, c = db.Campus }) ?? throw new DomainError("student_not_found", "That student is not on this campus.", 404);

        // Fee visibility is decided once here and passed down, so siblings, fees and timeline all
        // agree on whether money is shown.
        var canFees = await auth.CanAsync("fees.view");
        var guardians = await GuardiansAsync(s.id);
        var canEdit = await auth.CanAsync("students.edit");
        var canLink = await auth.CanAsync("guardians.link");

        // With no active enrollment, both names are null and the interpolation gives " ", which
        // `Trim` turns into "".
        var result = new Result(
            Student: s,
            Class: $"{s.class_name} {s.section_name}".Trim(),
            Guardians: guardians,
            Siblings: await SiblingsAsync(s, canFees),
            Fees: canFees ? await FeesAsync(s.id, auth) : null,
            Attendance: await AttendanceAsync(s),
            Results: await ResultsAsync(s.id),
            Documents: await DocumentsAsync(s.id),
            Timeline: await TimelineAsync(s, canFees),
            History: [.. await db.QueryAsync<HistoryLine>(
                "SELECT a.name AS session, c.name || ' ' || sec.name AS section, e.roll_no, e.status " +
                "FROM enrollments e JOIN sections sec ON sec.id = e.section_id JOIN school_classes c ON c.id = sec.class_id JOIN academic_sessions a ON a.id = e.session_id " +
                "WHERE e.student_id = @id ORDER BY a.starts_on DESC", new { id = s.id })],
            Transport: await TransportAsync(s.id),
            Books: await BooksAsync(s.id, 5),
            CanFees: canFees,
            CanCollect: await auth.CanAsync("fees.collect"),
            CanChallan: await auth.CanAsync("challans.issue"),
            CanEdit: canEdit,
            CanLink: canLink,
            Sections: canEdit ? await SectionsAsync(s.campus_id) : [],
            FamilyGuardians: canLink && s.family_id is { } family ? await FamilyGuardiansAsync(family, [.. guardians.Select(g => g.id)]) : []);
        // The history query inside the record lists every enrollment, not only the active one,
        // newest session first.
        return result;
    }

    /// <summary>
    /// Revoked links are left out; primary guardians come first, then the rest by name. `has_login`
    /// and `login_active` only test for guardian memberships. `login_username` takes the first
    /// non-null of login email, phone (only when a login mobile is set), username, email and phone,
    /// from one such membership.
    /// </summary>
    private async Task<List<GuardianRow>> GuardiansAsync(Guid studentId) => [.. await db.QueryAsync<GuardianRow>(
        """
SELECT g.id, gs.id AS link_id, g.full_name, g.full_name_ur, g.phone, g.cnic, gs.relation, gs.is_primary, gs.can_view_attendance, gs.can_view_fees,
       gs.can_view_results, gs.can_pay, gs.can_apply_leave, gs.approved_at,
       EXISTS (SELECT 1 FROM memberships mb WHERE mb.guardian_id = g.id AND mb.kind = 'guardian') AS has_login,
       EXISTS (SELECT 1 FROM memberships mb WHERE mb.guardian_id = g.id AND mb.kind = 'guardian' AND mb.is_active) AS login_active,
       g.email,
       (SELECT coalesce(u.login_email, CASE WHEN u.login_mobile IS NOT NULL THEN u.phone END, u.username, u.email, u.phone)
          FROM memberships mb JOIN users u ON u.id = mb.user_id WHERE mb.guardian_id = g.id AND mb.kind = 'guardian' LIMIT 1) AS login_username
FROM guardian_student gs JOIN guardians g ON g.id = gs.guardian_id
WHERE gs.student_id = @id AND gs.revoked_at IS NULL ORDER BY gs.is_primary DESC, g.full_name
""", new { id = studentId })];

    /// <summary>Brothers and sisters by the family.</summary>
    private async Task<List<SiblingRow>> SiblingsAsync(StudentRow s, bool canFees)
    {
        // A student without a family has no siblings by definition, so no query is run.
        if (s.family_id is not { } family) return [];
        // The student themself is excluded by `s.id <> @id`. A sibling with no active enrollment
        // gets an empty class string through the coalesce.
        var rows = await db.QueryAsync<SiblingRow>(
            """
SELECT s.id, s.full_name, s.admission_no, s.status, coalesce(c.name || ' ' || sec.name, '') AS class
FROM students s LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active'
LEFT JOIN sections sec ON sec.id = e.section_id LEFT JOIN school_classes c ON c.id = sec.class_id
WHERE s.family_id = @f AND s.id <> @id ORDER BY s.admission_no
""", new { f = family, id = s.id });
        var list = rows.ToList();
        if (canFees)
        {
            // Each sibling's payable comes from their own ledger.
            var ledger = new Ledger(db);
            // Each sibling needs its own ledger summary, so this runs one summary call per
            // sibling, in sequence. Without fee permission `payable` stays null.
            foreach (var r in list) r.payable = (await ledger.SummaryAsync(r.id)).Payable;
        }
        return list;
    }

    /// <summary>
    /// The ledger, in the language a parent reads: challans, what is owed, what was paid, and what
    /// was paid toward.
    /// </summary>
    private async Task<FeesPanel> FeesAsync(Guid studentId, Authorizer auth)
    {
        // The summary and dues both come from `Ledger`, so the totals shown here match what fee
        // collection sees.
        var ledger = new Ledger(db);
        var summary = await ledger.SummaryAsync(studentId);
        var today = Clock.Today();
        // A due line's month label uses the period month as "MMM yyyy" in invariant culture. When
        // there is no period month it falls back to the description, then to "—".
        var dues = (await ledger.DuesAsync([studentId]))
            .OrderByDescending(d => d.due_on)
            .Select(d => new DueLine(
                d.id, d.head, d.period_month is { } m ? m.ToString("MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) : d.description ?? "—",
                d.due_on, d.amount, d.concession_amount, d.paid, d.balance,
                State: !Money.IsPositive(d.balance) ? "paid" : d.due_on < today ? "overdue" : d.paid > 0 ? "part" : "due"))
            .ToList();
        // Only the 50 newest postings are loaded. The snapshot join supplies the id of a stored
        // cash or refund receipt when one exists, else null.
        var payments = (await db.QueryAsync<PaymentLine>(
            "SELECT p.id, p.receipt_no, p.kind, p.method, p.amount, p.posting_date, p.posted_at, u.name AS by, d.id AS snapshot_id " +
            "FROM payments p " +
            "LEFT JOIN document_snapshots d ON d.subject_id = p.id AND d.kind IN ('cash_receipt', 'refund_receipt') " +
            "LEFT JOIN users u ON u.id = p.posted_by " +
            "WHERE p.student_id = @id ORDER BY p.posted_at DESC LIMIT 50", new { id = studentId })).ToList();

        // A challan that carries this student's charges without naming the student is found through its lines.
        var challans = (await db.QueryAsync<ChallanLine>(
            "SELECT c.id, c.challan_no, c.issued_on, c.due_on, c.valid_until, c.amount_due, c.late_fee, c.status, c.closed_reason, c.snapshot_id, c.family_id " +
            "FROM challans c WHERE (c.student_id = @student OR EXISTS (SELECT 1 FROM challan_lines cl JOIN fee_charges fc ON fc.id = cl.fee_charge_id WHERE cl.challan_id = c.id AND fc.student_id = @student)) " +
            "ORDER BY c.status = 'issued' DESC, c.issued_on DESC, c.challan_no DESC LIMIT 8", new { student = studentId })).ToList();
        // `expired` is worked out here rather than read from the table. It is true only for an
        // issued challan whose `valid_until` is before today, so a paid or closed challan is never
        // expired.
        foreach (var c in challans) c.expired = c.status == "issued" && c.valid_until < today;

        // Issuing and charging permissions travel with the panel so the fee section can offer its
        // actions without asking again.
        return new FeesPanel(summary, dues, payments, challans,
            CanIssue: await auth.CanAsync("challans.issue"), CanCharge: await auth.CanAsync("fees.assess"));
    }

    /// <summary>
    /// Holds one day's summary from the attendance query; the property names match the SQL aliases
    /// so the mapper fills them.
    /// </summary>
    private sealed class DayRow
    {
        public DateOnly date { get; set; }
        public bool absent { get; set; }
        public bool late { get; set; }
        public bool leave { get; set; }
        public long periods { get; set; }
        public long attended { get; set; }
    }

    /// <summary>
    /// Only submitted registers count. Holidays come from `calendar_days` by campus, so a
    /// holiday on one campus never marks another's sheet.
    /// </summary>
    private async Task<AttendancePanel> AttendanceAsync(StudentRow s)
    {
        // The range runs from the session start to today, or to the session end if it has already
        // passed. Without a session it starts three months back.
        var today = Clock.Today();
        var from = s.session_starts ?? today.AddMonths(-3);
        var to = s.session_ends is { } e && e < today ? e : today;

        // One row per register date. The flags record whether any period that day was absent, late
        // or on leave. `periods` counts marks and `attended` counts present or late marks.
        var days = await db.QueryAsync<DayRow>(
            """
SELECT r.date, bool_or(m.status = 'absent') AS absent, bool_or(m.status = 'late') AS late, bool_or(m.status = 'leave') AS leave,
       count(*) AS periods, count(*) FILTER (WHERE m.status IN ('present', 'late')) AS attended
FROM attendance_marks m JOIN attendance_registers r ON r.id = m.register_id
WHERE m.student_id = @id AND r.status = 'submitted' AND r.date BETWEEN @from::date AND @to::date
GROUP BY r.date ORDER BY r.date
""",
            new { id = s.id, from = from.ToDateTime(TimeOnly.MinValue), to = to.ToDateTime(TimeOnly.MinValue) });
        var day = new Dictionary<DateOnly, string>();
        var count = new Dictionary<string, int> { ["present"] = 0, ["late"] = 0, ["leave"] = 0, ["absent"] = 0 };
        long periods = 0, attended = 0;
        foreach (var row in days)
        {
            // A day's status follows a fixed precedence: absent, then leave, then late, then
            // present. A day with one late period and one absent period counts as "absent".
            var status = row.absent ? "absent" : row.leave ? "leave" : row.late ? "late" : "present";
            day[row.date] = status;
            count[status]++;
            periods += row.periods;
            attended += row.attended;
        }
        // This is the number of distinct submitted days, because each date adds exactly one to one
        // of the four counters.
        var marked = count.Values.Sum();

        // When one date has several holiday rows, the label of the last row returned is kept.
        var holidays = (await db.QueryAsync<(DateOnly date, string label)>(
            "SELECT date, label FROM calendar_days WHERE campus_id = @c AND kind = 'holiday' AND date BETWEEN @from::date AND @to::date",
            new { c = s.campus_id, from = from.ToDateTime(TimeOnly.MinValue), to = to.ToDateTime(TimeOnly.MinValue) }))
            .GroupBy(h => h.date).ToDictionary(g => g.Key, g => g.Last().label);

        var months = new List<Month>();
        var cursor = new DateOnly(from.Year, from.Month, 1);
        var end = new DateOnly(to.Year, to.Month, 1);
        // For a September-to-June session, `end` is 1 June and `end.AddMonths(-5)` is 1 January,
        // so the grid starts in January.
        if (cursor < end.AddMonths(-5)) cursor = end.AddMonths(-5); // show the six most recent months at most
        while (cursor <= end)
        {
            var cells = new List<DayCell?>();
            // Sunday maps to 7 so that Monday is column one. A month starting on a Wednesday (3)
            // gets two empty leading cells, and one starting on a Monday gets none.
            var lead = cursor.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)cursor.DayOfWeek; // Monday-first grid
            for (var i = 0; i < lead - 1; i++) cells.Add(null);
            for (var d = cursor; d.Month == cursor.Month; d = d.AddDays(1))
            {
                var isHoliday = holidays.TryGetValue(d, out var label);
                // A recorded attendance status wins over a holiday on the same date. An unmarked
                // weekday within range shows "unmarked", so gaps in submitted registers stay
                // visible.
                var status = day.TryGetValue(d, out var s2) ? s2
                    : isHoliday ? "holiday"
                    : d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday || d > to ? "none"
                    : "unmarked";
                cells.Add(new DayCell(d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), d.Day, isHoliday ? label : null, status));
            }
            months.Add(new Month(cursor.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture), cells));
            cursor = cursor.AddMonths(1);
        }

        // Both rates are percentages rounded to one decimal place, with halves rounded away from
        // zero, and are null when there is nothing to divide by. With 18 present, 2 late, 1 leave
        // and 3 absent, 20 × 100 / 24 gives 83.3.
        return new AttendancePanel(from, to, count, marked,
            DayRate: marked == 0 ? null : Math.Round((count["present"] + count["late"]) * 100.0 / marked, 1, MidpointRounding.AwayFromZero),
            PeriodRate: periods == 0 ? null : Math.Round(attended * 100.0 / periods, 1, MidpointRounding.AwayFromZero),
            months, [.. day.Where(d => d.Value == "absent").Select(d => d.Key).OrderDescending().Take(5)]);
    }

    /// <summary>The published card — stored verbatim. Never the live computation.</summary>
    private async Task<List<PublishedResult>> ResultsAsync(Guid studentId)
    {
        // A snapshot is kept only when its stored `version` equals the exam's current
        // `published_version`, so an older or unpublished version of a card never appears. Newest
        // exams come first, with a combined exam ahead of others starting the same day.
        var rows = await db.QueryAsync<(Guid id, string data, string exam, int published_version)>(
            """
SELECT d.id, d.data::text AS data, e.name, e.published_version
FROM document_snapshots d JOIN exams e ON e.id = (d.data->>'exam_id')::uuid
WHERE d.kind = 'result_card' AND d.subject_id = @id AND (d.data->>'version')::int = e.published_version
ORDER BY e.starts_on DESC, e.kind = 'combined' DESC
""", new { id = studentId });
        // `Clone` gives each result a `JsonElement` that does not depend on the `JsonDocument`
        // parsed here.
        return [.. rows.Select(r => new PublishedResult(r.id, r.exam, r.published_version, JsonDocument.Parse(r.data).RootElement.Clone()))];
    }

    /// <summary>Every snapshot about this student, their challans and their payments — the record of what was shown, and when.</summary>
    private async Task<List<DocumentLine>> DocumentsAsync(Guid studentId) => [.. await db.QueryAsync<DocumentLine>(
        """
SELECT * FROM (
    SELECT id, kind, created_at, data->>'exam' AS label FROM document_snapshots WHERE subject_type = 'student' AND subject_id = @id
    UNION ALL
    SELECT d.id, d.kind, d.created_at, 'Challan ' || c.challan_no FROM document_snapshots d JOIN challans c ON c.id = d.subject_id
     WHERE d.subject_type = 'challan' AND c.student_id = @id
    UNION ALL
    SELECT d.id, d.kind, d.created_at, 'Receipt ' || p.receipt_no FROM document_snapshots d JOIN payments p ON p.id = d.subject_id
     WHERE d.subject_type = 'payment' AND p.student_id = @id
) x ORDER BY created_at DESC LIMIT 24
""", new { id = studentId })];

    /// <summary>The record of the child — admission, fees and results — as one newest-first list.</summary>
    private async Task<List<TimelineEvent>> TimelineAsync(StudentRow s, bool canFees)
    {
        // Admission is always the first event. It is timed at 08:00 on the admission date with a
        // fixed +05:00 offset, and mentions the previous school only when one is recorded.
        var events = new List<TimelineEvent>
        {
            new(new DateTimeOffset(s.admitted_on.ToDateTime(new TimeOnly(8, 0)), TimeSpan.FromHours(5)), "ph-user-plus", "brand",
                "Admitted", $"Admission no {s.admission_no}" + (string.IsNullOrEmpty(s.previous_school) ? "" : $" · from {s.previous_school}")),
        };
        if (canFees)
        {
            // Only the 12 newest payments are read. Any kind other than "payment" is shown with
            // its absolute amount and a capitalised kind, and has only the receipt number as
            // detail.
            foreach (var p in await db.QueryAsync<(DateTime posted_at, string kind, decimal amount, string receipt_no, string method)>(
                "SELECT posted_at, kind, amount, receipt_no, method FROM payments WHERE student_id = @id ORDER BY posted_at DESC LIMIT 12", new { id = s.id }))
                events.Add(p.kind == "payment"
                    ? new(Utc(p.posted_at), "ph-receipt", "teal", $"Paid {Money.Format(p.amount, true)}", $"Receipt {p.receipt_no} · {p.method.Replace('_', ' ')}")
                    : new(Utc(p.posted_at), "ph-arrow-u-up-left", "amber", $"{Ucfirst(p.kind)} {Money.Format(Math.Abs(p.amount), true)}", p.receipt_no));
            // A challan with no `created_at` is dated at the Unix epoch, so it sorts last in the
            // timeline.
            foreach (var c in await db.QueryAsync<(DateTime? created_at, string challan_no, string status, decimal amount_due)>(
                "SELECT created_at, challan_no, status, amount_due FROM challans WHERE student_id = @id ORDER BY created_at DESC LIMIT 6", new { id = s.id }))
                events.Add(new(Utc(c.created_at ?? DateTime.UnixEpoch), "ph-file-text", "ink", $"Challan {c.challan_no} issued", $"{Money.Format(c.amount_due, true)} · {c.status}"));
        }
        // A publication counts for this student only if they have marks on one of that exam's
        // papers. A version above 1 is labelled as a correction.
        foreach (var r in await db.QueryAsync<(DateTime created_at, string name, int version)>(
            "SELECT rp.created_at, x.name, rp.version FROM result_publications rp JOIN exams x ON x.id = rp.exam_id\n" +
            "WHERE EXISTS (SELECT 1 FROM marks m JOIN exam_papers p ON p.id = m.paper_id WHERE p.exam_id = x.id AND m.student_id = @id)\n" +
            "ORDER BY rp.created_at DESC LIMIT 6", new { id = s.id }))
            events.Add(new(Utc(r.created_at), "ph-exam", "navy", $"Result published · {r.name}", r.version > 1 ? $"Corrected version {r.version}" : "Visible to the family"));
        // Events from all sources are merged, sorted newest first and capped at 20.
        return [.. events.OrderByDescending(e => e.At).Take(20)];
    }

    /// <summary>
    /// Returns the single assignment active today: started on or before today, and either
    /// open-ended or not yet ended. Null means no current transport.
    /// </summary>
    private Task<TransportLine?> TransportAsync(Guid studentId)
    {
        var today = Clock.Today().ToDateTime(TimeOnly.MinValue);
        return db.FirstOrDefaultAsync<TransportLine>(
            "SELECT a.id, a.trip, a.monthly_fee, a.starts_on, r.name AS route, r.vehicle_no, r.vehicle_kind, r.driver_name, r.driver_phone, r.attendant_name,\n" +
            "       s.name AS stop, s.pickup_at::text AS pickup_at, s.drop_at::text AS drop_at\n" +
            "FROM transport_assignments a JOIN transport_routes r ON r.id = a.route_id JOIN transport_stops s ON s.id = a.stop_id\n" +
            "WHERE a.student_id = @id AND a.starts_on <= @today::date AND (a.ends_on IS NULL OR a.ends_on >= @today::date) LIMIT 1",
            new { id = studentId, today });
    }

    /// <summary>
    /// In PostgreSQL `false` sorts before `true`, so loans not yet returned come first, then the
    /// latest due date. `limit` caps the rows, and the page passes 5.
    /// </summary>
    private async Task<List<BookLine>> BooksAsync(Guid studentId, int limit) => [.. await db.QueryAsync<BookLine>(
        "SELECT l.issued_on, l.due_on, l.returned_on, l.outcome, l.fine, l.fine_status, c.accession_no, b.title, b.author\n" +
        "FROM library_loans l JOIN library_copies c ON c.id = l.copy_id JOIN library_books b ON b.id = c.book_id\n" +
        "WHERE l.student_id = @id ORDER BY l.returned_on IS NOT NULL, l.due_on DESC LIMIT @limit",
        new { id = studentId, limit })];

    /// <summary>
    /// The section choices offered for a move are those of the campus's current session. With no
    /// current session the list is empty.
    /// </summary>
    private async Task<List<Choice>> SectionsAsync(Guid campusId)
    {
        var session = await db.ScalarAsync<Guid?>("SELECT id FROM academic_sessions WHERE campus_id = @c AND is_current LIMIT 1", new { c = campusId });
        if (session is null) return [];
        return [.. (await db.QueryAsync<(Guid id, string label)>(
            "SELECT s.id, c.name || ' ' || s.name AS label FROM sections s JOIN school_classes c ON c.id = s.class_id\n" +
            "WHERE s.session_id = @s ORDER BY c.level_order, s.name", new { s = session })).Select(r => new Choice(r.id, r.label))];
    }

    /// <summary>Other guardians on this family's other children, so a sibling's guardian can be linked rather than retyped.</summary>
    private async Task<List<FamilyGuardian>> FamilyGuardiansAsync(Guid familyId, Guid[] linked) => [.. (await db.QueryAsync<(Guid id, string full_name, string phone)>(
        "SELECT DISTINCT g.id, g.full_name, g.phone FROM guardians g JOIN guardian_student gs ON gs.guardian_id = g.id JOIN students s2 ON s2.id = gs.student_id\n" +
        "WHERE s2.family_id = @f AND gs.revoked_at IS NULL AND NOT (g.id = ANY(@linked))", new { f = familyId, linked })).Select(g => new FamilyGuardian(g.id, g.full_name, g.phone))];

    /// <summary>
    /// Only marks the value as UTC without shifting the clock time, which assumes the stored
    /// timestamps are already UTC.
    /// </summary>
    private static DateTimeOffset Utc(DateTime t) => new(DateTime.SpecifyKind(t, DateTimeKind.Utc));

    /// <summary>
    /// Capitalises only the first character, so "refund" becomes "Refund"; an empty string is
    /// returned unchanged.
    /// </summary>
    private static string Ucfirst(string v) => v.Length == 0 ? v : char.ToUpperInvariant(v[0]) + v[1..];

    /// <summary>
    /// Parses a JSON array into the string form of each element. Blank input, any non-array JSON or
    /// malformed JSON all yield an empty list.
    /// </summary>
    private static IReadOnlyList<string> Strings(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Array ? [.. doc.RootElement.EnumerateArray().Select(e => e.ToString())] : [];
        }
        catch (JsonException) { return []; } // a malformed value shows nothing rather than breaking the page
    }

    /// <summary>
    /// Mapped from the wide student query in `LoadAsync`. The enrollment, section, class, session
    /// and family fields are null when there is no active enrollment or family.
    /// </summary>
    public sealed class StudentRow
    {
        public Guid id { get; set; }
        public Guid campus_id { get; set; }
        public Guid? family_id { get; set; }
        public string admission_no { get; set; } = "";
        public string full_name { get; set; } = "";
        public string? full_name_ur { get; set; }
        public string? father_name { get; set; }
        public string? gender { get; set; }
        public DateOnly? date_of_birth { get; set; }
        public string? b_form_no { get; set; }
        public string? previous_school { get; set; }
        public string? photo_path { get; set; }
        public DateOnly admitted_on { get; set; }
        public string status { get; set; } = "";
        public bool self_service_enabled { get; set; }
        public DateTime? updated_at { get; set; }
        public string? roll_no { get; set; }
        public Guid? section_id { get; set; }
        [JsonIgnore] public string? subject_groups_json { get; set; }
        /// <summary>
        /// Computed on each read from the raw JSON column, which is hidden from serialisation so
        /// that only the parsed list is sent.
        /// </summary>
        public IReadOnlyList<string> subject_groups => Strings(subject_groups_json);
        public string? section_name { get; set; }
        public string? medium { get; set; }
        public string? shift { get; set; }
        public string? class_name { get; set; }
        public string? session_name { get; set; }
        public DateOnly? session_starts { get; set; }
        public DateOnly? session_ends { get; set; }
        public string? family_code { get; set; }
        public string? family_name { get; set; }
    }

    /// <summary>
    /// One guardian link for the student. `id` is the guardian and `link_id` is the
    /// `guardian_student` row, so permission flags belong to the link, not to the guardian.
    /// </summary>
    public sealed class GuardianRow
    {
        public Guid id { get; set; }
        public Guid link_id { get; set; }
        public string full_name { get; set; } = "";
        public string? full_name_ur { get; set; }
        public string? phone { get; set; }
        public string? cnic { get; set; }
        public string relation { get; set; } = "";
        public bool is_primary { get; set; }
        public bool can_view_attendance { get; set; }
        public bool can_view_fees { get; set; }
        public bool can_view_results { get; set; }
        public bool can_pay { get; set; }
        public bool can_apply_leave { get; set; }
        public DateTime? approved_at { get; set; }
        public bool has_login { get; set; }
        public bool login_active { get; set; }
        public string? login_username { get; set; }
        /// <summary>
        /// Read-only alias of `login_username`, serialised under the shorter name as well.
        /// </summary>
        public string? login => login_username;
        public string? email { get; set; }
    }


    /// <summary>A brother or sister in the same family.</summary>
    public sealed class SiblingRow
    {
        public Guid id { get; set; }
        public string full_name { get; set; } = "";
        public string admission_no { get; set; } = "";
        public string status { get; set; } = "";
        public string @class { get; set; } = "";
        /// <summary>What they owe; filled only when the viewer may see fees.</summary>
        public decimal? payable { get; set; }
    }

    /// <summary>
    /// `Month` holds the display label built in `FeesAsync`, and `State` holds one of "paid",
    /// "overdue", "part" or "due".
    /// </summary>
    public sealed record DueLine(Guid Id, string Head, string Month, DateOnly DueOn, decimal Amount, decimal Concession, decimal Paid, decimal Balance, string State);

    public sealed class PaymentLine
    {
        public Guid id { get; set; }
        public string receipt_no { get; set; } = "";
        public string kind { get; set; } = "";
        public string method { get; set; } = "";
        public decimal amount { get; set; }
        public DateOnly posting_date { get; set; }
        public DateTime posted_at { get; set; }
        public string? by { get; set; }
        public Guid? snapshot_id { get; set; }
    }

    /// <summary>
    /// Mapped from the challan query. `family_id` is set for a challan raised on the family, which
    /// is why such challans are found through their lines.
    /// </summary>
    public sealed class ChallanLine
    {
        public Guid id { get; set; }
        public string challan_no { get; set; } = "";
        public DateOnly issued_on { get; set; }
        public DateOnly due_on { get; set; }
        public DateOnly valid_until { get; set; }
        public decimal amount_due { get; set; }
        public decimal late_fee { get; set; }
        public string status { get; set; } = "";
        public string? closed_reason { get; set; }
        public Guid? snapshot_id { get; set; }
        public Guid? family_id { get; set; }
        /// <summary>
        /// Set in `FeesAsync` after loading rather than read from the database.
        /// </summary>
        public bool expired { get; set; }
    }

    /// <summary>
    /// `Summary` comes straight from `Ledger.SummaryAsync`, and the two flags are the viewer's
    /// issue and assess permissions.
    /// </summary>
    public sealed record FeesPanel(Ledger.Summary Summary, IReadOnlyList<DueLine> Dues, IReadOnlyList<PaymentLine> Payments, IReadOnlyList<ChallanLine> Challans, bool CanIssue, bool CanCharge);

    /// <summary>One cell of the month grid. <c>Status</c> is "none" on weekends and after the shown range.</summary>
    public sealed record DayCell(string Date, int Day, string? Label, string Status);

    public sealed record Month(string Label, IReadOnlyList<DayCell?> Cells);

    /// <summary>
    /// `Counts` always has the four keys present, late, leave and absent. `DaysMarked` is their
    /// sum. `RecentAbsences` holds at most five dates, newest first.
    /// </summary>
    public sealed record AttendancePanel(DateOnly From, DateOnly To, IReadOnlyDictionary<string, int> Counts, int DaysMarked, double? DayRate, double? PeriodRate, IReadOnlyList<Month> Months, IReadOnlyList<DateOnly> RecentAbsences);

    /// <summary>
    /// `Version` is the exam's published version, which is also the version the snapshot was
    /// filtered on.
    /// </summary>
    public sealed record PublishedResult(Guid SnapshotId, string Exam, int Version, JsonElement Data);

    public sealed class DocumentLine
    {
        public Guid id { get; set; }
        public string kind { get; set; } = "";
        public DateTime? created_at { get; set; }
        public string? label { get; set; }
    }

    /// <summary>
    /// `Icon` and `Tone` are display keys, such as "ph-receipt" with "teal"; `At` is the sort key.
    /// </summary>
    public sealed record TimelineEvent(DateTimeOffset At, string Icon, string Tone, string Title, string Text);

    public sealed class HistoryLine
    {
        public string session { get; set; } = "";
        public string section { get; set; } = "";
        public string? roll_no { get; set; }
        public string status { get; set; } = "";
    }

    public sealed class TransportLine
    {
        public Guid id { get; set; }
        public string route { get; set; } = "";
        public string stop { get; set; } = "";
        public string? trip { get; set; }
        public decimal monthly_fee { get; set; }
        public DateOnly starts_on { get; set; }
        public string? vehicle_no { get; set; }
        public string? vehicle_kind { get; set; }
        public string? driver_name { get; set; }
        public string? driver_phone { get; set; }
        public string? attendant_name { get; set; }
        public string? pickup_at { get; set; }
        public string? drop_at { get; set; }
    }

    public sealed class BookLine
    {
        public string title { get; set; } = "";
        public DateOnly issued_on { get; set; }
        public DateOnly due_on { get; set; }
        public DateOnly? returned_on { get; set; }
        public string? outcome { get; set; }
        public decimal fine { get; set; }
        public string? fine_status { get; set; }
        public int accession_no { get; set; }
        public string? author { get; set; }
    }

    public sealed record Choice(Guid Id, string Label);

    public sealed record FamilyGuardian(Guid Id, string FullName, string? Phone);

    /// <summary>
    /// `Fees` is null without fee permission. `Sections` and `FamilyGuardians` are empty when the
    /// viewer may not edit or link.
    /// </summary>
    public sealed record Result(
        StudentRow Student,
        string Class,
        IReadOnlyList<GuardianRow> Guardians,
        IReadOnlyList<SiblingRow> Siblings,
        FeesPanel? Fees,
        AttendancePanel Attendance,
        IReadOnlyList<PublishedResult> Results,
        IReadOnlyList<DocumentLine> Documents,
        IReadOnlyList<TimelineEvent> Timeline,
        IReadOnlyList<HistoryLine> History,
        TransportLine? Transport,
        IReadOnlyList<BookLine> Books,
        bool CanFees,
        bool CanCollect,
        bool CanChallan,
        bool CanEdit,
        bool CanLink,
        IReadOnlyList<Choice> Sections,
        IReadOnlyList<FamilyGuardian> FamilyGuardians);
}
