using System.Globalization;
using System.Text.Json.Nodes;
using Dapper;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Documents;
using DraraRix.Core.Fees;

namespace DraraRix.Core.Students;

/// <summary>
/// Certificates (Roadmap Slice 49): issue a School Leaving Certificate, a Character Certificate or
/// a Bonafide Certificate — numbered from the tenant series, frozen as a numbers-in-words snapshot,
/// and verifiable forever at an unguessable link.
/// </summary>
/// <remarks>
/// <para><b>What "verifiable forever" means for an already-issued paper.</b> The snapshot IS the
/// certificate (Slice 33): what a parent holds is what <c>eb_verify_certificate</c> reads — even after
/// their child is promoted, transferred, or the school changes its address. A VERIFIED result covers
/// the school's words at issue time, not its current state: it answers "is this certificate genuine",
/// not "is this what the school says now". Cancelling leaves the record intact and marks it cancelled,
/// with the reason shown.</para>
///
/// <para><b>What gets stamped on a leaving certificate.</b> The named student (father name is
/// editable in the dialog: rarely needed, but re-issuing the certificate is friction the office
/// avoids), class the child was admitted in, class left, session, date of birth in figures and in
/// words, leaving date, conduct, remarks, dues, and the serial. A student still owing dues gets a
/// leaving certificate only with a waiver reason and the "fees.approve" right.
/// <c>b_form_no</c> and gender are stamped as well.</para>
/// </remarks>
public sealed class Certificates
{
    /// <summary>Kind ⇄ register label. All three are the school's own standard wording.</summary>
    public static readonly IReadOnlyDictionary<string, string> Kinds = new Dictionary<string, string>
    {
        ["leaving"] = "School Leaving Certificate",
        ["character"] = "Character Certificate",
        ["bonafide"] = "Bonafide Certificate",
    };

    /// <summary>Conduct vocabulary, in the order the dialog offers them.</summary>
    public static readonly string[] Conduct = ["Excellent", "Very good", "Good", "Satisfactory"];

    private readonly CampusSession _db;
    public Certificates(CampusSession db) => _db = db;

    private Authorizer Auth => new(_db);

    // ---------- What a print-fresh certificate is drawn from ----------

    public sealed class StudentRow
    {
        public Guid id { get; set; }
        public string admission_no { get; set; } = "";
        public string full_name { get; set; } = "";
        public string? full_name_ur { get; set; }
        public string? father_name { get; set; }
        public string? gender { get; set; }
        public DateOnly? date_of_birth { get; set; }
        public string? b_form_no { get; set; }
        public DateOnly admitted_on { get; set; }
        public string status { get; set; } = "";
    }

    public sealed class HistoryRow
    {
        public string @class { get; set; } = "";
        public string section { get; set; } = "";
        public string status { get; set; } = "";
        public DateOnly starts_on { get; set; }
        public DateOnly? ends_on { get; set; }
        public string? roll_no { get; set; }
        public string session { get; set; } = "";
    }

    /// <summary>One issued certificate as the student's record shows it — and the only thing the
    /// dialog knows about re-issue. Full fields, never <c>SELECT *</c>.</summary>
    public sealed class IssuedRow
    {
        public Guid id { get; set; }
        public string kind { get; set; } = "";
        public string serial_no { get; set; } = "";
        public DateOnly issued_on { get; set; }
        public Guid snapshot_id { get; set; }
        public string status { get; set; } = "";
        public string? dues_waiver { get; set; }
        public string? cancel_reason { get; set; }
        public DateTime created_at { get; set; }
    }

    /// <summary>Everything the certificate dialog knows before it renders: the student, the first
    /// and the last section their years landed in (a leaving pupil's enrollment ends at the year
    /// boundary and the desk still issues their certificate), what they owe right now (a leaving
    /// certificate with dues still owed is issuable only with the waiver), and what was already
    /// issued (so re-issue is the loudest thing on the page).</summary>
    public sealed record Prepared(
        StudentRow Student,
        HistoryRow? First,
        HistoryRow? Last,
        decimal Payable,
        IReadOnlyList<IssuedRow> Issued,
        Defaults Defaults);

    /// <summary>The dialog's defaults — the most recent section's name, never the office's typing.</summary>
    public sealed record Defaults(
        string ClassAdmitted,
        string ClassLeft,
        string LeftOn,
        string Session,
        string Conduct,
        string Reason);

    /// <summary>
    /// Everything a certificate needs to open: who they are, how their years went, what they still
    /// owe, what has been issued. The office reads this once, then decides — "already issued" is the
    /// point of returning the register too, so the prompt can name existing serials instead of being
    /// a bare no.
    /// </summary>
    public async Task<Prepared> PrepareAsync(Guid studentId)
    {
        await Auth.RequireAsync("students.view");
        StudentRow student = await _db.FirstOrDefaultAsync<StudentRow>(
            "SELECT id, admission_no, full_name, full_name_ur, father_name, gender, date_of_birth, b_form_no, admitted_on, status "
            + "FROM students WHERE campus_id = @c AND id = @id", new { c = _db.Campus, id = studentId })
           ?? throw new DomainError("not_found", "Student not found.", 404);

        List<HistoryRow> years = (await _db.QueryAsync<HistoryRow>(
            "SELECT c.name AS class, sec.name AS section, e.status, e.starts_on, e.ends_on, e.roll_no, a.name AS session\n"
            + "FROM enrollments e JOIN sections sec ON sec.id = e.section_id JOIN school_classes c ON c.id = sec.class_id\n"
            + "JOIN academic_sessions a ON a.id = e.session_id WHERE e.student_id = @id ORDER BY e.starts_on",
            new { id = student.id })).ToList();
        // Years are ordered by starts_on, so First is the admission section and Last the most
        // recent one. A student with no enrollments gets nulls here and empty class and session
        // defaults.
        HistoryRow? first = years.FirstOrDefault();
        HistoryRow? last = years.LastOrDefault();

        // Payable is the live balance at the moment of preparing. The certificate freezes only the
        // resulting "Cleared" or "Not cleared" wording.
        Fees.Ledger.Summary due = await new Fees.Ledger(_db).SummaryAsync(student.id);
        IReadOnlyList<IssuedRow> issued = (await _db.QueryAsync<IssuedRow>(
            "SELECT id, kind, serial_no, issued_on, snapshot_id, status, dues_waiver, cancel_reason, created_at FROM certificates WHERE student_id = @id ORDER BY created_at DESC",
            new { id = student.id })).ToList();

        // The leaving date defaults where the child actually left school — the most recent section's
        // end date for a student no longer active — else today.
        DateOnly? endsOn = student.status != "active" ? last?.ends_on : null;
        // ClassLeft joins class and section with a space, e.g. class "5" and section "A" give "5
        // A". An empty section gives just "5".
        Defaults defaults = new(
            ClassAdmitted: first?.@class ?? "",
            ClassLeft: last != null ? last.@class + (last.section != "" ? " " + last.section : "") : "",
            LeftOn: (endsOn ?? Clock.Today()).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Session: last?.session ?? "",
            Conduct: "Good",
            Reason: student.status == "transferred" ? "Transferred to another school"
                  : student.status == "withdrawn" ? "Withdrawn by parents" : "");

        return new Prepared(student, first, last, due.Payable, issued, defaults);
    }

    /// <summary>
    /// One certificate input set — the subset of the dialog the three kinds share. Element-wise
    /// so it deconstructs at every call site.
    /// </summary>
    public sealed record Input(
        string? Conduct = null, string? Remarks = null,
        string? FatherName = null, string? ClassAdmitted = null, string? ClassLeft = null,
        string? Session = null, string? LeftOn = null, string? Reason = null,
        string? DuesWaiver = null, bool MarkLeft = false, string? LeftAs = null, string? Purpose = null);

    public sealed record Issued(Guid Id, string SerialNo, Guid SnapshotId);

    /// <summary>Issue one. Permission: "certificates.issue". The certificate freezes what is
    /// stamped; the source record is never altered (any of it). Leaving one may mark the student
    /// left in the same transaction, and a still-owed dues balance may be waived with a reason
    /// (needs "fees.approve", and the waiver lands on the row that proves who forgave what).</summary>
    public async Task<Issued> IssueAsync(Guid studentId, string kind, Input input)
    {
        await Auth.RequireAsync("certificates.issue");
        // The null check comes first because ContainsKey throws on a null key.
        if (kind == null || !Kinds.ContainsKey(kind))
            throw new DomainError("invalid", "Choose the certificate.", 422);

        // PrepareAsync also demands "students.view", so issuing needs that right as well as
        // "certificates.issue". An unknown student fails here with a 404 before any input is
        // checked.
        Prepared p = await PrepareAsync(studentId);
        StudentRow s = p.Student;
        // A conduct outside the vocabulary, or none at all, is stamped as "Good" rather than
        // rejected.
        string conduct = Conduct.Contains(input.Conduct ?? "Good") ? input.Conduct ?? "Good" : "Good";

        /* The stamped fact set — everything from the form and the roster, validated before the
           transaction opens. The dialog opens prefilled; the office edits only the odd fact
           (father's name, the class the child left). A leaving certificate with dues still owed
           needs a waiver reason and approval rights to issue at all. */
        string? waiver = null;
        bool markLeft = false;
        DateOnly leftOn = default;
        string reason = "";
        if (kind == "leaving")
        {
            // ParseDate runs only for leaving certificates, so leftOn stays at its default for the
            // other kinds and is never stamped for them.
            leftOn = ParseDate(input.LeftOn, "the leaving date");
            reason = (input.Reason ?? "").Trim();
            // The length is counted in runes, so a four-letter reason written in Urdu passes the
            // same as one in English.
            if (Len(reason) < 4) throw new DomainError("invalid", "Give the reason for leaving (e.g. “Parents moved to Islamabad”).", 422);
            // Only a positive balance counts as owed. Zero or a credit stamps "Cleared" and needs
            // no waiver or approval right.
            if (Money.IsPositive(p.Payable))
            {
                waiver = (input.DuesWaiver ?? "").Trim();
                if (waiver == "")
                    throw DomainError.Of("dues_outstanding", "Rs :amount is still payable. Collect it first, or give a reason to issue anyway (needs approval rights).", ("amount", Money.Format(p.Payable, false)));
                // "fees.approve" is checked only when dues are outstanding and a waiver reason was
                // given.
                await Auth.RequireAsync("fees.approve");
            }
            // Only a student who is still active gets marked left. A student already transferred
            // or withdrawn keeps the record they have.
            markLeft = s.status == "active" && input.MarkLeft;
            // Only a leaving certificate still in status 'issued' blocks a new one. Once the
            // earlier one is cancelled, a corrected certificate can be issued. The check runs
            // before the transaction opens and takes no lock.
            bool issuedAlready = await _db.ScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM certificates WHERE student_id = @s AND kind = 'leaving' AND status = 'issued')",
                new { s = s.id });
            if (issuedAlready)
                throw new DomainError("already_issued", "A School Leaving Certificate was already issued. Reprint it, or cancel it with a reason to issue a corrected one.", 422);
        }

        /* Everything source is fixed now: build one data set per kind, then in one transaction mark
           the student left, number and freeze the certificate, insert its row and audit. */
        Dictionary<string, object?> data = new()
        {
            ["kind"] = kind,
            ["title"] = Kinds[kind],
            ["name"] = s.full_name,
            ["name_ur"] = s.full_name_ur,
            ["father_name"] = input.FatherName is { } f && f.Trim() != "" ? f.Trim() : s.father_name,
            ["admission_no"] = s.admission_no,
            ["b_form"] = s.b_form_no,
            ["gender"] = s.gender,
            ["dob"] = s.date_of_birth?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            ["dob_words"] = s.date_of_birth is { } d ? NumberWords.Date(d) : null,
            ["admitted_on"] = s.admitted_on.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            ["class_admitted"] = Cut((input.ClassAdmitted ?? p.Defaults.ClassAdmitted).Trim(), 60),
            ["class_left"] = Cut((input.ClassLeft ?? p.Defaults.ClassLeft).Trim(), 60),
            ["session"] = Cut((input.Session ?? p.Defaults.Session).Trim(), 20),
            ["conduct"] = conduct,
            ["remarks"] = (Cut((input.Remarks ?? "").Trim(), 300)) is { Length: > 0 } rm ? rm : null,
        };
        if (kind == "leaving")
        {
            data["left_on"] = leftOn.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            data["reason"] = Cut(reason, 200);
            // The waiver reason is printed on the certificate itself, as well as stored on the
            // row.
            data["dues"] = Money.IsPositive(p.Payable) ? "Not cleared (waived: " + waiver + ")" : "Cleared";
            // The struck-off date is always the same as the leaving date.
            data["struck_off"] = leftOn.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }
        else if (kind == "bonafide")
        {
            string purpose = (input.Purpose ?? "").Trim();
            if (Len(purpose) < 3) throw new DomainError("invalid", "Say what the certificate is for (e.g. “opening a bank account”, “passport”).", 422);
            data["purpose"] = Cut(purpose, 120);
            data["roll_no"] = p.Last?.roll_no;
        }

        return await _db.InTransactionAsync(async () =>
        {
            if (markLeft)
                await new StudentRecords(_db).LeaveAsync(s.id, input.LeftAs == "transferred" ? "transferred" : "withdrawn", leftOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), (string)data["reason"]!);

            /* Number, freeze, insert. The verify QR prints the id and code; both are known before the
               snapshot exists, so the stamped text and the row agree. */
            string serial = await new Fees.NumberSeries(_db).NextAsync(kind);
            string code = PublicLinks.RandomCode(12);
            // The id is made here rather than by the database so it can go into the frozen text
            // and the verify link before the row exists.
            Guid id = Guid.CreateVersion7();
            data["serial_no"] = serial;
            // Both the stamped issue date and the inserted issued_on come from Clock.Today()
            // inside the transaction.
            data["issued_on"] = Clock.Today().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            data["certificate_id"] = id.ToString();
            data["verify_code"] = code;
            data["verify_url"] = PublicLinks.Certificate(id, code);

            // The snapshot must exist before the insert, because the certificates row stores
            // snap.Id.
            Snapshots.Frozen snap = await new Snapshots(_db).FreezeAsync(kind + "_certificate", "student", s.id, data);
            await _db.ExecuteAsync(
                "INSERT INTO certificates (id, tenant_id, campus_id, student_id, kind, serial_no, issued_on, snapshot_id, verify_code, dues_waiver, issued_by, created_at)\n"
                + "VALUES (@id, @t, @c, @s, @k, @serial, @on::date, @snap, @code, @waiver, @u, now())",
                new { id, t = _db.Tenant, c = _db.Campus, s = s.id, k = kind, serial, on = Clock.Today().ToDateTime(TimeOnly.MinValue), snap = snap.Id, code, waiver, u = _db.UserId });
            await new Audit(_db).RecordAsync("certificate.issued", "student", s.id, waiver, new { kind, serial });
            // The serial and snapshot id are returned so the caller can print at once without
            // reading the row back.
            return new Issued(id, serial, snap.Id);
        }
        , System.Data.IsolationLevel.ReadCommitted);
    }

    /// <summary>Cancel an issued certificate: the row stays for the audit, marked cancelled with the
    /// reason — and its public link shows the cancellation rather than going dead (the snapshot is
    /// immutable; the row's status is the only live bit).</summary>
    public async Task CancelAsync(Guid id, string reason)
    {
        await Auth.RequireAsync("certificates.issue");
        string why = (reason ?? "").Trim();
        if (Len(why) < 4) throw new DomainError("invalid", "Give the reason for cancelling.", 422);

        await _db.InTransactionAsync(async () =>
        {
            // FOR UPDATE makes a second cancel of the same certificate wait for the first. That
            // second call then sees 'cancelled' and is rejected, instead of overwriting the
            // reason.
            var c = await _db.FirstOrDefaultAsync<(Guid Id, Guid StudentId, string Serial, string Status)>(
                "SELECT id, student_id, serial_no, status FROM certificates WHERE campus_id = @c AND id = @id FOR UPDATE",
                new { c = _db.Campus, id });
            // The row type is a value tuple, so a missing certificate comes back as a default
            // tuple rather than null. An empty Id is the not-found signal.
            if (c.Id == Guid.Empty) throw new DomainError("not_found", "Certificate not found.", 404);
            if (c.Status == "cancelled") throw new DomainError("already", "This certificate is already cancelled.", 422);
            await _db.ExecuteAsync(
                "UPDATE certificates SET status = 'cancelled', cancel_reason = @r, cancelled_by = @u, cancelled_at = now() WHERE id = @id",
                new { r = why, u = _db.UserId, id });
            await new Audit(_db).RecordAsync("certificate.cancelled", "student", c.StudentId, reason, new { c.Serial });
        });
    }

    // ---------- The register ----------

    /// <summary>One issued certificate as the register lists it.</summary>
    public sealed class RegisterRow
    {
        public Guid id { get; set; }
        public Guid student_id { get; set; }
        public string kind { get; set; } = "";
        public string serial_no { get; set; } = "";
        public DateOnly issued_on { get; set; }
        public Guid snapshot_id { get; set; }
        public string status { get; set; } = "";
        public string? dues_waiver { get; set; }
        public string? cancel_reason { get; set; }
        public DateTime? cancelled_at { get; set; }
        public DateTime created_at { get; set; }
        public string full_name { get; set; } = "";
        public string admission_no { get; set; } = "";
        public string? father_name { get; set; }
        public string? issuer { get; set; }
    }

    /// <summary>
    /// The certificate register: every certificate issued, filterable by kind and by name,
    /// page-sliced. Newest first; the cancelled ones stay on the list — they were issued, and
    /// the audit trail says so.
    /// </summary>
    public async Task<Register> RegisterAsync(string? kind = null, string? q = null, PageRequest? request = null)
    {
        await Auth.RequireAsync("students.view");
        // An unrecognised kind is treated as no filter rather than as an error, and the echoed
        // Kind comes back null.
        kind = kind != null && Kinds.ContainsKey(kind) ? kind : null;
        // @kind is bound even when null. The SQL casts it to text so that "IS NULL" works for a
        // null parameter.
        DynamicParameters b = new(new { c = _db.Campus, kind });
        string where = Data.ListSearch.Parse(q).Sql(b, ["s.full_name", "s.full_name_ur", "s.father_name"], ["c.serial_no", "s.admission_no"]);
        var page = await Paging.OffsetAsync<RegisterRow>(_db,
            "c.id, c.student_id, c.kind, c.serial_no, c.issued_on, c.snapshot_id, c.status, c.dues_waiver, c.cancel_reason, c.cancelled_at, c.created_at,\n"
            +"s.full_name, s.admission_no, s.father_name, u.name AS issuer",
            "FROM certificates c JOIN students s ON s.id = c.student_id LEFT JOIN users u ON u.id = c.issued_by\n"
            +"WHERE c.campus_id = @c AND (@kind::text IS NULL OR c.kind = @kind) AND " + where,
            "c.created_at DESC, c.id DESC", b, request ?? new PageRequest(1, 20));

        // CanIssue is asked separately, because viewing the register needs only "students.view".
        return new Register(page, kind, Kinds, await Auth.CanAsync("certificates.issue"));
    }

    /// <summary>The register page the staff sees — the matching page of issued certificates (full
    /// filtered count, newest first), which kinds exist, and whether the viewer may issue or cancel.</summary>
    public sealed record Register(Paged<RegisterRow> List, string? Kind, IReadOnlyDictionary<string, string> Kinds, bool CanIssue)
    {
        // JsonIgnore: the dialog's register reload DESERIALIZES into this record, whose constructor
        // only has List/Kind/Kinds/CanIssue parameters — a serialized Rows property would make
        // System.Text.Json throw "cannot be mapped to any constructor parameter" and close the
        // dialog. The rows live in List.Items either way.
        [System.Text.Json.Serialization.JsonIgnore]
        public IReadOnlyList<RegisterRow> Rows { get => List.Items; }
    }

    /// <summary>"Is this certificate genuine" — public, no session. Returns the frozen fact set and
    /// the school's branding as <c>eb_verify_certificate</c> gives them, with the live status for the
    /// cancellation banner.</summary>
    public sealed record Verified(string Kind, string SerialNo, DateOnly IssuedOn, string Status,
        string? CancelReason, JsonObject? Data, JsonObject Branding);
    public async Task<Verified?> VerifyAsync(string id, string? code)
    {
        // A malformed id returns null exactly like an unknown id or a wrong code, so the caller
        // cannot tell which one failed.
        if (!Guid.TryParse(id, out Guid gid)) return null;
        var c = await _db.FirstOrDefaultAsync<VerifyRow>(
            "SELECT kind, serial_no, issued_on, status, cancel_reason, data::text AS data, branding::text AS branding FROM eb_verify_certificate(@id, @code)",
            new { id = gid, code });
        // eb_verify_certificate returns no row unless the id and code match. The cancelled status
        // and reason still come back for a cancelled certificate.
        return c == null ? null : new Verified(c.kind, c.serial_no, c.issued_on, c.status, c.cancel_reason, JsonNode.Parse(c.data)!.AsObject(), JsonNode.Parse(c.branding)!.AsObject());
    }

    /// <summary>One verify read — the eb_verify_certificate columns the banner needs.</summary>
    private sealed class VerifyRow
    {
        public string kind { get; set; } = "";
        public string serial_no { get; set; } = "";
        public DateOnly issued_on { get; set; }
        public string status { get; set; } = "";
        public string? cancel_reason { get; set; }
        /// <summary>
        /// These defaults of "{}" keep JsonNode.Parse from receiving an empty string if a column
        /// comes back without text.
        /// </summary>
        public string data { get; set; } = "{}";
        public string branding { get; set; } = "{}";
    }

    private static DateOnly ParseDate(string? v, string what)
    {
        string s = (v ?? "").Trim();
        // An empty date means today, so a leaving certificate issued without a date is stamped
        // with the day it is issued.
        if (s == "") return Clock.Today();
        // Exact formats are tried first and are day-first. For example, "05/03/2024" is read as 5
        // March, never 3 May. Only when none of them matches does the general invariant-culture
        // parse run.
        if (DateOnly.TryParseExact(s, ["yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly d)) return d;
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt)) return DateOnly.FromDateTime(dt);
        throw DomainError.Of("invalid", "Enter :what.", ("what", what));
    }

    /// <summary>
    /// Runes are counted, so a character outside the Basic Multilingual Plane counts once. Cut
    /// therefore never splits a surrogate pair when trimming to the column limit.
    /// </summary>
    private static int Len(string s) => s.EnumerateRunes().Count();
    private static string Cut(string s, int max) => Len(s) > max ? string.Concat(s.EnumerateRunes().Take(max).Select(r => r.ToString())) : s;
}
