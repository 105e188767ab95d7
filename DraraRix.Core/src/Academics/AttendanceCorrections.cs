using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Messaging;

namespace DraraRix.Core.Academics;

/// <summary>
/// Corrections to a submitted register.
///
/// A teacher can change a register until a period is over.  After that the
/// record is locked (docs: "the entry about him from that day remain
/// unchanged").  Leaving the locked record alone is right for the record, but
/// in practice things genuinely change afterwards — a child who came late with
/// a note from the parent, a register taken in the wrong row, a submit that
/// left two absent at zero.  This is the way to fix it without reopening and
/// rewriting the whole register.
///
/// Two ways in, same kind of record:
///   • a teacher who may not reopen asks for it — it waits for an administrator;
///   • an administrator with `attendance.correct` corrects directly.
///
/// Both write the same kind of audit row: who changed what, from what to what,
/// and why.  The all, late and absent counts on a student's card count from
/// the mark — they follow the change.  Nothing else is rewritten.
/// </summary>
public sealed class AttendanceCorrections(CampusSession db)
{
    /// <summary>
    /// Must stay in step with the Correction properties, because Dapper maps the columns by name.
    /// changes is cast to text so it lands in a string.
    /// </summary>
    private const string Columns = "id, register_id, requested_by, reason, changes::text AS changes, status, decided_by, decided_at, decision_note, created_at";
    // One select, two shapes of it: the pending ones ride along ahead of
    // the page. The column list lives here, once.
    private const string ListSelect = """
        c.id, c.register_id, c.requested_by, c.reason, c.status, c.decided_by, c.decided_at, c.decision_note, c.created_at, c.changes::text AS changes,
        r.date, r.entry_id, t.period_no::int AS period_no, sub.name AS subject, k.name || ' ' || s.name AS section, u.name AS requester, d.name AS decider
        """;

    private Authorizer Auth { get; } = new(db);

    /// <param name="marks">student id → the status they should have.</param>
    /// <param name="reason">what happened and why it changes.</param>
    public async Task<Correction> RequestAsync(Guid registerId, IReadOnlyDictionary<Guid, string> marks, string reason)
    {
        // A register is only worth correcting to someone who can take one —
        // the same gate that opens an unsubmitted register for writing.
        await Auth.RequireAsync("attendance.mark");

        var reg = await db.FirstOrDefaultAsync<(Guid Id, Guid Section, DateOnly Date, Guid? Entry, string Status)?>(
            "SELECT id, section_id, date, entry_id, status FROM attendance_registers WHERE id = @id AND campus_id = @c",
            new { id = registerId, c = db.Campus })
            ?? throw new DomainError("not_found", "Register not found.", 404);
        if (reg.Status != "submitted")
            throw new DomainError("not_submitted", "This register is not submitted yet — just change it and save.", 422);

        // A null reason counts as empty. Five characters after trimming is the minimum, so "late"
        // is refused and "late." passes.
        var why = (reason ?? "").Trim();
        if (why.Length < 5)
            throw new DomainError("reason_required", "Give a reason for the correction (for example: “late arrival with a note from the parent”).", 422);

        // Reach in exactly as far as the register itself is.
        var attendance = new AttendanceService(db);
        // A period register is checked through its timetable entry and a daily one through its
        // section. Whichever check applies must pass before any mark is read.
        if (reg.Entry is { } entryId)
            await attendance.AuthorizedEntryAsync(entryId, reg.Date);
        else
            await attendance.AuthorizedDailyAsync(reg.Section, reg.Date);

        var current = (await db.QueryAsync<(Guid Student, string Status)>(
            "SELECT student_id, status FROM attendance_marks WHERE register_id = @r", new { r = registerId }))
            .ToDictionary(m => m.Student, m => m.Status);

        var changes = new List<Change>();
        foreach (var (student, status) in marks)
        {
            if (!AttendanceService.Statuses.Contains(status))
                throw new DomainError("bad_status", "Use present, absent, late or leave.", 422);
            // Every student named must already have a mark on this register. A correction edits
            // marks and never adds them.
            if (!current.TryGetValue(student, out var before))
                throw new DomainError("not_on_register", "A student in the correction is not on this register.", 422);
            // Marks that already hold the asked status are dropped. A request where every mark
            // matches fails as no_changes, and so does an empty map.
            if (before != status)
                changes.Add(new Change(student, before, status));
        }
        if (changes.Count == 0) throw new DomainError("no_changes", "Nothing was changed.", 422);

        // The version 7 id is time-ordered, so new rows sort roughly by creation time.
        var id = Guid.CreateVersion7();
        await db.InTransactionAsync(async () =>
        {
            await db.ExecuteAsync(
                """
                INSERT INTO attendance_corrections (id, tenant_id, campus_id, register_id, requested_by, reason, changes, status, created_at, updated_at)
                VALUES (@id, @t, @c, @r, @u, @why, @ch::jsonb, 'pending', now(), now())
                """,
                new { id, t = db.Tenant, c = db.Campus, r = registerId, u = db.UserId, why, ch = JsonSerializer.Serialize(changes) });
            await new Audit(db).RecordAsync("attendance.correction_requested", "attendance_register", registerId, why, new { changes = changes.Count });
        });

        // Runs after the insert's transaction has committed. If approval then fails, the pending
        // row and its audit entry stay behind for an administrator to decide.
        if (await Auth.CanAsync("attendance.correct"))
            await ApproveAsync(id, "Corrected directly");

        // Reads back by id alone, without the campus filter, so the result carries the status
        // after any direct approval above: "approved" for an administrator, "pending" for a
        // teacher.
        return await db.FirstOrDefaultAsync<Correction>(
            "SELECT id, register_id, requested_by, reason, changes::text AS changes, status, decided_by, decided_at, decision_note, created_at FROM attendance_corrections WHERE id = @id",
            new { id });
    }

    public async Task ApproveAsync(Guid id, string? note = null)
    {
        await Auth.RequireAsync("attendance.correct");
        await db.InTransactionAsync(async () =>
        {
            // FOR UPDATE holds the row until the transaction ends. Two administrators approving at
            // once are serialised, and the second one sees a non-pending status and stops.
            var c = await db.FirstOrDefaultAsync<Correction>(
                $"SELECT {Columns} FROM attendance_corrections WHERE id = @id AND campus_id = @c FOR UPDATE",
                new { id, c = db.Campus })
                ?? throw new DomainError("not_found", "Correction not found.", 404);
            // Checked under the lock, so marks are rewritten at most once per correction.
            if (c.status != "pending") throw new DomainError("already_decided", "This correction was already decided.", 422);

            // The changes were stored as the request saw them. The update sets each mark to "to"
            // without checking that it still reads "from".
            var changes = c.Changes();

            // The family saw the original mark the moment it was saved, so the
            // correction is told to them as "on call", not "absent".
            foreach (var ch in changes)
            {
                await db.ExecuteAsync(
                    "UPDATE attendance_marks SET status = @s, updated_at = now() WHERE register_id = @r AND student_id = @st",
                    new { s = ch.to, r = c.register_id, st = ch.student_id });
                // The register is read again for every change, though every change reads the same
                // row. Only the date is used, to find that day's family messages.
                var (_, date, _) = await db.FirstOrDefaultAsync<(Guid Section, DateOnly Date, Guid? Entry)>(
                    "SELECT section_id, date, entry_id FROM attendance_registers WHERE id = @r", new { r = c.register_id });
                // Rewrites the text of messages already stored for that student, day and register
                // scope. [..^1] drops the last character of each word form before replacing. The
                // second replace only matches messages that contain "did not attend".
                await db.ExecuteAsync(
                    """
                    UPDATE guardian_notifications SET body = replace(replace(body, @from, @to), 'did not attend', 'were on call')
                    WHERE student_id = @s AND occurred_on = @d AND scope = 'attendance' AND refer_type = 'attendance_register'
                    """,
                    new { from = AttendanceService.Words(ch.from)[..^1], to = AttendanceService.Words(ch.to)[..^1], s = ch.student_id, d = date });
            }

            await db.ExecuteAsync(
                "UPDATE attendance_corrections SET status = 'approved', decided_by = @u, decided_at = now(), decision_note = @n, updated_at = now() WHERE id = @id",
                new { id, u = db.UserId, n = note });
            await new Audit(db).RecordAsync("attendance.correction_approved", "attendance_correction", id, note);
            // Sent inside the transaction, before commit. forceSms with Sms on Auto is left to the
            // router to resolve.
            await new Notifier(db).NotifyAsync(c.requested_by, "Your attendance correction was accepted",
                $"The register you asked to change ({c.reason}) now shows the new marking. {note}".Trim(),
                new() { Email = NotificationRouter.Yes, InApp = NotificationRouter.Yes, Sms = NotificationRouter.Auto, Whatsapp = NotificationRouter.Auto, Push = NotificationRouter.Auto },
                "notifications", "attendance_correction", id, forceSms: true);
        });
    }

    public async Task RejectAsync(Guid id, string note)
    {
        await Auth.RequireAsync("attendance.correct");
        var why = (note ?? "").Trim();
        if (why.Length < 3) throw new DomainError("note_required", "Tell the teacher why the correction was not accepted.", 422);

        await db.InTransactionAsync(async () =>
        {
            // The status = 'pending' guard makes the update and the decided check one step. Zero
            // rows means the correction is missing, on another campus, or already decided, and all
            // three give the same error.
            if (await db.ExecuteAsync(
                    "UPDATE attendance_corrections SET status = 'rejected', decided_by = @u, decided_at = now(), decision_note = @n, updated_at = now() WHERE id = @id AND campus_id = @c AND status = 'pending'",
                    new { id, c = db.Campus, u = db.UserId, n = why }) == 0)
                throw new DomainError("already_decided", "This correction was already decided.", 422);
            // Audits the note as given, while the stored decision_note is the trimmed one.
            await new Audit(db).RecordAsync("attendance.correction_rejected", "attendance_correction", id, note);
        });
    }

    public async Task<IReadOnlyList<Row>> ListAsync(int limit = 50)
    {
        // The limit is held to 1–100 and applies only to the decided page. Pending rows are always
        // returned in full, so the list can be longer than the limit.
        var p = await InboxAsync(null, new PageRequest(1, Math.Clamp(limit, 1, 100)));
        return [.. p.Pending, .. p.Decided.Items];
    }

    /// <summary>Corrections, the undecided ones first: every one of them said
    /// to someone, who has to do something, and a backlog that scrolls away
    /// below an answered one is a backlog nobody sees. An administrator sees
    /// the campus's; a teacher sees the ones they asked for. The decided part
    /// is its own page, searchable by class, subject, who asked, the reason
    /// and who decided.</summary>
    public async Task<Inbox> InboxAsync(string? q, PageRequest decided)
    {
        await Auth.RequireAsync("attendance.mark");
        // Without attendance.correct, a user sees only the corrections they requested.
        var scoped = !await Auth.CanAsync("attendance.correct");

        const string From = """
            FROM attendance_corrections c JOIN attendance_registers r ON r.id = c.register_id
            JOIN sections s ON s.id = r.section_id JOIN school_classes k ON k.id = s.class_id
            LEFT JOIN timetable_entries t ON t.id = r.entry_id LEFT JOIN subjects sub ON sub.id = t.subject_id
            LEFT JOIN users u ON u.id = c.requested_by LEFT JOIN users d ON d.id = c.decided_by
            WHERE c.campus_id = @c
            """;
        // Appended after the WHERE in From, so it must begin with AND.
        var mine = scoped ? "AND c.requested_by = @u" : "";
        var pending = (await db.QueryAsync<Row>(
            $"SELECT {ListSelect} {From} {mine} AND c.status = 'pending' ORDER BY c.created_at DESC",
            new { c = db.Campus, u = db.UserId })).ToList();

        var p = new DynamicParameters(new { c = db.Campus, u = db.UserId });
        // The search term narrows only the decided page. Pending rows are always listed
        // unfiltered.
        var term = ListSearch.Parse(q).Sql(p, ["(k.name || ' ' || s.name)", "sub.name", "u.name", "c.reason", "d.name"]);
        // The order ends in c.id, so rows with the same created_at keep a stable order across
        // pages.
        var page = await Paging.OffsetAsync<Row>(db, ListSelect,
            $"{From} {mine} AND c.status <> 'pending' AND {term}", "c.created_at DESC, c.id DESC", p, decided);

        var both = new List<Row>(pending.Count + page.Items.Count);
        both.AddRange(pending);
        both.AddRange(page.Items);
        // Fills both lists in place, because Inbox holds the same Row objects as both.
        await FillAsync(both);
        return new Inbox(pending, page);
    }

    private async Task FillAsync(List<Row> rows)
    {
        // Every row's changes are collected first, so all the names come back in one query.
        var all = rows.SelectMany(r => JsonSerializer.Deserialize<List<Change>>(r.changes) ?? []).ToList();
        var names = (await db.QueryAsync<(Guid Id, string Name)>(
            "SELECT id, full_name FROM students WHERE id = ANY(@ids)", new { ids = all.Select(a => a.student_id).Distinct().ToArray() }))
            .ToDictionary(n => n.Id, n => n.Name);
        foreach (var r in rows)
            r.items = (JsonSerializer.Deserialize<List<Change>>(r.changes) ?? [])
                .Select(ch => new ChangeItem(ch.student_id, ch.from, ch.to,
                    names.GetValueOrDefault(ch.student_id, "—"))).ToList();
    }

    public sealed class Correction
    {
        public Guid id { get; set; }
        public Guid register_id { get; set; }
        public Guid requested_by { get; set; }
        public string reason { get; set; } = "";
        public string changes { get; set; } = "[]";
        public string status { get; set; } = "pending";
        public Guid? decided_by { get; set; }
        public DateTime? decided_at { get; set; }
        public string? decision_note { get; set; }
        public DateTime? created_at { get; set; }

        public IReadOnlyList<Change> Changes() =>
            JsonSerializer.Deserialize<List<Change>>(changes) ?? [];
    }

    /// <summary>What the table shows for one — the correction plus the register, the
    /// class and who asked, so nobody has to guess which day changed.</summary>
    public sealed class Row
    {
        public Guid id { get; set; }
        public Guid register_id { get; set; }
        public Guid requested_by { get; set; }
        public Guid? decided_by { get; set; }
        public DateOnly date { get; set; }
        public Guid? entry_id { get; set; }
        public int? period_no { get; set; }
        public string? subject { get; set; }
        public string section { get; set; } = "";
        public string? requester { get; set; }
        public string reason { get; set; } = "";
        public string status { get; set; } = "";
        /// <summary>
        /// Raw JSON is kept for FillAsync but left out of the response. items carries the readable
        /// form.
        /// </summary>
        [JsonIgnore]
        public string changes { get; set; } = "[]";
        /// <summary>Each change with the student's name beside it.</summary>
        public IReadOnlyList<ChangeItem> items { get; set; } = [];
        public string? decider { get; set; }
        public DateTime? decided_at { get; set; }
        public string? decision_note { get; set; }
        public DateTime? created_at { get; set; }
    }

    /// <summary>Pending first in full, decided behind its own page — a correction
    /// that nobody acted on must not age off the screen.</summary>
    public sealed record Inbox(IReadOnlyList<Row> Pending, Paged<Row> Decided);

    /// <summary>One student's move, named for the screen.</summary>
    public sealed record ChangeItem(Guid student_id, string from, string to, string name);
    /// <summary>
    /// Serialized as stored. The property names are the jsonb keys, so renaming one breaks reading
    /// older rows.
    /// </summary>
    public sealed record Change(Guid student_id, string from, string to);
}
