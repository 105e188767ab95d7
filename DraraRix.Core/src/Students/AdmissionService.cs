using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Fees;
using DraraRix.Core.Licensing;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Students;

/// <summary>
/// The data-entry core. A desk officer keys one *student* — demographics, the section, optionally
/// the family and guardians — and this service turns that into a real enrollment.
///
/// Admission is the one doorway the plan limits guard: an over-limit, expired-trial or cancelled
/// account stops new admissions, while fee collection has no plan check here at all.
///
/// Every row is stamped onto the campus, and the writes are ordered family → student →
/// enrollment → guardian links.
/// </summary>
public sealed partial class AdmissionService(CampusSession db)
{
    private readonly CampusSession db = db;

    private Authorizer Auth => new(db);
    private Outbox Outbox => new(db);

    // ------------------------------------------------------------------ admit

    public sealed record Admission(
        string FullName, Guid SectionId,
        string? FullNameUr = null, string? FatherName = null, string? Gender = null,
        DateOnly? DateOfBirth = null, string? AdmissionNo = null, DateOnly? AdmittedOn = null,
        string? RollNo = null,
        // Family: point at an existing one by id, or name a new one.
        Guid? FamilyId = null, string? FamilyName = null,
        string? PreviousSchool = null, IReadOnlyList<string>? SubjectGroups = null);

    public sealed record Admitted(Guid Id, string AdmissionNo, Guid? FamilyId);

    /// <summary>
    /// Admit one student and return them. Auto-codes the admission number only when the caller
    /// left it out — a sequential number like <c>A-00047</c>. Guardian links are attached as
    /// given; admission itself checks only <c>students.admit</c>. With <paramref name="assess"/>
    /// the student's fees are assessed straight away.
    /// </summary>
    public async Task<Admitted> AdmitAsync(Admission data,
        IReadOnlyList<StudentRecords.GuardianLink>? guardians = null, bool assess = true)
    {
        await Auth.RequireAsync("students.admit");
        await LicenceGuard.RequireWritableAsync(db, "admission");

        // The doorway for the student plan cap: a plan allows a fixed number of *active*
        // students, and an expired trial or cancelled account may admit none (collections and
        // reporting are unaffected — only admitting a new one).
        await AssertCanAdmitAsync();

        var campus = db.Campus;
        // One transaction: a failure between the family insert and the student insert must not
        // leave a family with no child behind.
        return await db.InTransactionAsync(async () =>
        {
            // Only sections on the current campus are accepted, so a section id from another
            // campus fails with section_not_found rather than enrolling the child there.
            var f = await db.FirstOrDefaultAsync<SectionRow>(
                "SELECT id, session_id, class_id FROM sections WHERE id = @id AND campus_id = @c",
                new { id = data.SectionId, c = campus });
            var section = f ?? throw new DomainError("section_not_found", "Choose a section on this campus.", 422);
            var admittedOn = data.AdmittedOn ?? Clock.Today();

            var familyId = data.FamilyId;
            // An explicit family id must belong to this campus; when it is given, FamilyName is
            // ignored and no new family is created.
            if (familyId is { } existingFamily && !await db.ScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM families WHERE id = @f AND campus_id = @c)",
                    new { f = existingFamily, c = campus }))
                throw new DomainError("family_not_found", "Choose a family on this campus.", 422);
            // With neither a family id nor a family name the student is inserted with a null
            // family_id.
            if (familyId is null && !string.IsNullOrEmpty(data.FamilyName))
            {
                familyId = Guid.CreateVersion7();
                await db.ExecuteAsync(
                    "INSERT INTO families (id, tenant_id, campus_id, family_code, name, created_at, updated_at) "
                    + "VALUES (@id, @t, @c, @code, @n, now(), now())",
                    new
                    {
                        id = familyId, t = db.Tenant, c = campus,
                        code = await NextCodeAsync("families", "family_code", "F"),
                        n = data.FamilyName,
                    });
                await Outbox.UpsertAsync("families", familyId.Value);
            }

            // A caller-supplied admission number is used as given and only checked for duplicates
            // below; it is not required to match the A-nnnnn pattern.
            var admissionNo = data.AdmissionNo ?? await NextCodeAsync("students", "admission_no", "A");
            if (await db.ScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM students WHERE campus_id = @c AND admission_no = @no)",
                    new { c = campus, no = admissionNo }))
                throw DomainError.Of("duplicate_admission_no",
                    "Admission number :no is already used on this campus.", ("no", admissionNo));

            // Roll numbers are unique per section. Two children can't both be admitted
            // "Roll 01", and the desk officer deserves telling exactly why rather than a
            // Postgres message.
            var roll = string.IsNullOrWhiteSpace(data.RollNo) ? null : data.RollNo.Trim();
            if (roll is not null && await db.ScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM enrollments WHERE section_id = @s AND roll_no = @r)",
                    new { s = section.id, r = roll }))
            {
                // Only purely numeric roll numbers count toward the suggestion, so "12A" is
                // ignored; with rolls 01, 02 and 07 taken the message offers 08, not the first
                // gap.
                var next = (await db.ScalarAsync<int?>(
                    "SELECT max(roll_no::int) FROM enrollments WHERE section_id = @s AND roll_no ~ '^[0-9]+$'",
                    new { s = section.id }) ?? 0) + 1;
                // The suggestion is padded to two digits, so 8 becomes "08" while 123 stays "123".
                throw DomainError.Of("roll_taken",
                    "Roll number :roll is already given in this section. The next free number is :next.",
                    ("roll", roll), ("next", next.ToString("00", CultureInfo.InvariantCulture)));
            }

            var id = Guid.CreateVersion7();
            await db.ExecuteAsync(
                """
                INSERT INTO students (id, tenant_id, campus_id, family_id, admission_no, full_name, full_name_ur, father_name, gender, date_of_birth, previous_school,
                      admitted_on, created_at, updated_at)
                VALUES (@id, @t, @c, @f, @no, @n, @ur, @father, @g, @dob::date, @prev, @on::date, now(), now())
                """,
                new
                {
                    id, t = db.Tenant, c = campus, f = familyId, no = admissionNo, n = data.FullName,
                    ur = data.FullNameUr, father = data.FatherName, g = data.Gender,
                    dob = data.DateOfBirth?.ToDateTime(TimeOnly.MinValue),
                    prev = data.PreviousSchool,
                    on = admittedOn.ToDateTime(TimeOnly.MinValue),
                });
            await Outbox.UpsertAsync("students", id);

            // The enrollment is what places them in a section — and therefore with a class
            // teacher, in a timetable, in attendance — so it is written in the same admission.
            var enrollment = Guid.CreateVersion7();
            await db.ExecuteAsync(
                "INSERT INTO enrollments (id, tenant_id, campus_id, student_id, session_id, section_id, roll_no, starts_on, subject_groups, created_at, updated_at)\n"
                + "VALUES (@id, @t, @c, @s, @sess, @sec, @roll, @on::date, @groups::jsonb, now(), now())",
                new
                {
                    id = enrollment, t = db.Tenant, c = campus, s = id,
                    sess = section.session_id, sec = section.id, roll,
                    on = admittedOn.ToDateTime(TimeOnly.MinValue),
                    groups = System.Text.Json.JsonSerializer.Serialize(
                        data.SubjectGroups ?? Array.Empty<string>()),
                });
            await Outbox.UpsertAsync("enrollments", enrollment);

            // Guardians are linked to the new student as given.
            var records = new StudentRecords(db);
            // Guardian links are written after the student and enrollment rows because they
            // reference the new student id.
            foreach (var link in guardians ?? Array.Empty<StudentRecords.GuardianLink>())
                await records.LinkGuardianAsync(id, link);

            // The money story starts here, not at a separate manual step: the fees are assessed
            // on admission, so the desk can show what the child owes the moment they are named.
            if (assess)
                await new FeeAssessment(db).OnAdmissionAsync(id, section.session_id, section.class_id, admittedOn);

            await new Audit(db).RecordAsync("student.admitted", "student", id, null, new { admissionNo });

            return new Admitted(id, admissionNo, familyId);
        }, IsolationLevel.ReadCommitted);
    }

    // ------------------------------------------------------------------ codes

    /// <summary>The next sequential code for a prefix — A-00046 follows A-00045.</summary>
    private async Task<string> NextCodeAsync(string table, string column, string prefix)
    {
        // Two admissions assigning "the next number" at once would race; the transaction-scoped
        // advisory lock serializes them until the enclosing commit or rollback.
        await db.ExecuteAsync("SELECT pg_advisory_xact_lock(hashtext(@k))", new { k = $"{db.Campus}:{table}" });
        // The regex filter keeps hand-typed codes such as "A-12B" or "X-00009" out of the max;
        // only prefix-dash-digits codes count.
        var n = await db.ScalarAsync<int?>(
            $"SELECT max(substring({column} from '[0-9]+')::int) FROM {table} WHERE campus_id = @c AND {column} ~ @re",
            new { c = db.Campus, re = $"^{prefix}-[0-9]+$" });
        // The number is padded to five digits and grows past that when needed: 45 gives A-00046
        // and 99999 gives A-100000.
        return $"{prefix}-{(n ?? 0) + 1:00000}";
    }

    private sealed class SectionRow
    {
        public Guid id { get; set; }
        public Guid session_id { get; set; }
        public Guid class_id { get; set; }
    }

    // ------------------------------------------------------------------ the plan doorway

    private sealed record PlanRow(string code, string name, int? students);

    /// <remarks>Used when the <c>plan_catalog</c> table is empty.</remarks>
    private static readonly PlanRow[] BuiltInPlans =
    [
        new("basic", "Basic", 200), new("standard", "Standard", 600),
        new("network", "Network", 1500), new("enterprise", "Enterprise", null),
    ];

    /// <summary>
    /// The sole subscription gate on admission: an expired trial or a cancelled account, or any
    /// plan at its student allowance, may not add an active student (fee collection has no such
    /// check). <paramref name="adding"/> is how many students the caller is about to add.
    /// </summary>
    public async Task AssertCanAdmitAsync(int adding = 1)
    {
        // With no tenant row every field comes back null, so the account is treated as an
        // unexpired trial on the Trial allowance.
        var (plan, trialEndsAt, paidThrough, status) = await db.FirstOrDefaultAsync<(string?, DateTime?, DateOnly?, string?)>(
            "SELECT plan_code, trial_ends_at, paid_through, billing_status FROM tenants WHERE id = @id",
            new { id = db.Tenant });
        // An active account whose paid-through date has passed counts as past due; a trial past
        // its end date has expired.
        var state = status ?? "trial";
        // Past-due accounts are not blocked here; only trial_expired and cancelled stop admission.
        if (state == "active" && paidThrough is { } paid && paid < Clock.Today())
            state = "past_due";
        // The stored trial end is read as UTC before comparing, so an Unspecified kind from the
        // driver is not shifted by the local zone.
        if (state == "trial" && trialEndsAt is { } trialEnds
            && DateTime.SpecifyKind(trialEnds, DateTimeKind.Utc) < Clock.UtcNow.UtcDateTime)
            state = "trial_expired";
        if (state is "trial_expired" or "cancelled")
            throw new DomainError("subscription_inactive", state == "trial_expired"
                ? "The free trial has ended. Fees, receipts and every record keep working; choose a plan (Settings → Subscription) to admit new students."
                : "The subscription is cancelled. Records and fee collection keep working; renew to admit new students.", 402);

        PlanRow chosen;
        // A trial is always held to 1500 active students, whatever the catalog says.
        if ((plan ?? "trial") == "trial") chosen = new("trial", "Trial", 1500);
        else
        {
            var cat = (await db.QueryAsync<PlanRow>("SELECT code, name, students FROM plan_catalog ORDER BY sort")).ToList();
            if (cat.Count == 0) cat = [.. BuiltInPlans];
            // An unknown plan code falls back to "basic" in the catalog, then to the first
            // built-in plan, so a mistyped code is capped rather than unlimited.
            chosen = cat.FirstOrDefault(p => p.code == plan) ?? cat.FirstOrDefault(p => p.code == "basic") ?? BuiltInPlans[0];
        }
        // A null allowance means unlimited, as with the built-in enterprise plan.
        if (chosen.students is not { } limit) return;

        // The count has no campus filter, so the allowance applies across every active student the
        // query can see, not per campus.
        var active = await db.ScalarAsync<int>("SELECT count(*)::int FROM students WHERE status = 'active'");
        // With a 200 limit and 199 active, adding one passes (200) but adding two fails (201).
        if (active + adding > limit)
            throw DomainError.Of("plan_limit",
                "Your :plan plan includes :limit active students and you have :usage. Move to a larger plan to admit more — nothing else is affected.",
                402, ("plan", chosen.name), ("limit", limit), ("usage", active));
    }

    // ------------------------------------------------------------------ desk

    public sealed record DeskAdmission(
        string FullName, Guid? SectionId, string? FullNameUr = null, string? FatherName = null, string? Gender = null,
        string? DateOfBirth = null, string? BFormNo = null, string? PreviousSchool = null,
        string? RollNo = null, string? SubjectGroup = null, string? AdmittedOn = null,
        Guid? FamilyId = null, string? FamilyName = null,
        IReadOnlyList<Guid>? GuardianIds = null, NewGuardian? Guardian = null,
        IReadOnlyCollection<string>? Rights = null);

    public sealed record NewGuardian(string FullName, string? Relation = null, string? Phone = null, string? Cnic = null);

    /// <summary>
    /// Admit one child from the desk form: check what was typed, then admit exactly as
    /// <see cref="AdmitAsync"/> does. A guardian picked from the family's list comes with their
    /// <i>own</i> stored relation; a typed-new one defaults to "father".
    /// </summary>
    public async Task<Admitted> AdmitFromDeskAsync(DeskAdmission f)
    {
        var name = (f.FullName ?? "").Trim();
        if (name.Length == 0) throw Invalid("The full name field is required.");
        if (name.Length > 120) throw Invalid("The full name field must not be greater than 120 characters.");
        // Only the student's own name is trimmed before measuring; these three are measured as
        // typed.
        if ((f.FullNameUr ?? "").Length > 120 || (f.FatherName ?? "").Length > 120 || (f.FamilyName ?? "").Length > 120)
            throw Invalid("A name must not be longer than 120 characters.");

        var gender = Blank(f.Gender);
        if (gender is not (null or "M" or "F")) throw Invalid("The selected gender is invalid.");
        DateOnly? dob = null;
        if (Blank(f.DateOfBirth) is { } d)
        {
            // A date of today or later is refused; the birth date must be strictly in the past.
            if (!DateOnly.TryParse(d, CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) || v >= Clock.Today())
                throw Invalid("The date of birth field must be a date before today.");
            dob = v;
        }
        if ((f.BFormNo ?? "").Trim().Length > 20) throw Invalid("The b form no field must not be greater than 20 characters.");
        if ((f.PreviousSchool ?? "").Length > 160) throw Invalid("The previous school field must not be greater than 160 characters.");
        if (f.SectionId is not { } sectionId || sectionId == Guid.Empty) throw Invalid("The section id field is required.");
        if ((f.RollNo ?? "").Length > 12) throw Invalid("The roll no field must not be greater than 12 characters.");
        if ((f.SubjectGroup ?? "").Length > 30) throw Invalid("The subject group field must not be greater than 30 characters.");
        DateOnly? admittedOn = null;
        if (Blank(f.AdmittedOn) is { } a)
        {
            if (!DateOnly.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.None, out var v)) throw Invalid("The admitted on field must be a valid date.");
            admittedOn = v;
        }

        var g = f.Guardian;
        var guardianName = Blank(g?.FullName);
        // At least one guardian is required, either picked by id or typed new.
        if (guardianName is null && f.GuardianIds is not { Count: > 0 }) throw Invalid("Name at least one guardian (the parent or person responsible).");
        if (guardianName is not null && guardianName.Length > 120) throw Invalid("The guardian name must not be greater than 120 characters.");
        var relation = Blank(g?.Relation);
        if (relation is not null && !StudentRecords.Relations.Contains(relation)) throw Invalid("The selected guardian relation is invalid.");
        if ((g?.Phone ?? "").Trim().Length > 20) throw Invalid("The guardian phone must not be greater than 20 characters.");
        var cnic = Blank(g?.Cnic);
        if (cnic is not null && !CnicPattern().IsMatch(cnic)) throw Invalid("The guardian CNIC format is invalid.");

        // Only rights the system knows are kept, in the system's own order; unknown strings sent
        // by the form are dropped.
        var rights = StudentRecords.Rights.Where(r => f.Rights is not null && f.Rights.Contains(r)).ToList();
        var links = new List<StudentRecords.GuardianLink>();
        foreach (var gid in f.GuardianIds ?? Array.Empty<Guid>())
        {
            // A picked guardian must already be linked to some student on this campus; any one
            // link's relation is taken, or "guardian" when it is null.
            var known = await db.FirstOrDefaultAsync<(bool found, string? relation)>(
                "SELECT true, gs.relation FROM guardian_student gs JOIN students s ON s.id = gs.student_id\n"
                + "WHERE gs.guardian_id = @g AND s.campus_id = @c LIMIT 1", new { g = gid, c = db.Campus });
            if (!known.found) throw Invalid("The selected guardian is invalid.");
            var rel = known.relation ?? "guardian";
            // The first link in the list becomes primary, so a picked guardian outranks a
            // typed-new one.
            links.Add(new(gid, null, null, null, rel, links.Count == 0, rights));
        }
        if (guardianName is not null)
            links.Add(new(null, guardianName, Blank(g!.Phone), cnic, Blank(g.Relation) ?? "father", links.Count == 0, rights));

        // The outer transaction lets the b-form update commit or roll back together with the
        // admission.
        return await db.InTransactionAsync(async () =>
        {
            // Without a family id a new family is always named, from the family name, else
            // "<father> family", else "<child> family", so desk admissions always start a family.
            var admitted = await AdmitAsync(new Admission(
                name, sectionId, Blank(f.FullNameUr), Blank(f.FatherName), gender, dob,
                AdmissionNo: null, AdmittedOn: admittedOn, RollNo: f.RollNo,
                FamilyId: f.FamilyId, FamilyName: f.FamilyId is null
                    ? Blank(f.FamilyName) ?? (Blank(f.FatherName) ?? name) + " family" : null,
                PreviousSchool: Blank(f.PreviousSchool),
                SubjectGroups: Blank(f.SubjectGroup) is { } group ? [group] : []), links);

            var bForm = Blank(f.BFormNo);
            if (bForm is not null)
            {
                // The b-form number is written after admission because Admission has no field for
                // it.
                await db.ExecuteAsync("UPDATE students SET b_form_no = @b, updated_at = now() WHERE id = @id",
                    new { b = bForm, id = admitted.Id });
                await Outbox.UpsertAsync("students", admitted.Id);
            }
            return admitted;
        }, IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// The admitted student's first fee card, issued today: due in a week, void after the
    /// fortnight. Fees need not have been assessed yet, so a clerk can complete an admission
    /// before any fee rules exist.
    /// </summary>
    public Task<ChallanService.ChallanRow> FirstChallanAsync(Guid studentId)
    {
        var issued = Clock.Today();
        return new ChallanService(db).IssueAsync(studentId, issued.AddDays(7), issued.AddDays(14));
    }

    /// <summary>
    /// The register: most recent first, optionally narrowed by a search. Only a student with an
    /// active enrollment shows a section.
    /// </summary>
    public async Task<Register> RegisterAsync(string? q = null, PageRequest? request = null)
    {
        await Auth.RequireAsync("students.view");
        // An empty search leaves out the lookup clause entirely, so every student on the campus is
        // listed.
        var search = ListSearch.Parse(q);
        // Search words are bound as an array, never pasted into the SQL; "id" is the stable
        // final tiebreak.
        var page = await Paging.OffsetAsync<RegisterDbRow>(db,
            """
            s.id, s.admission_no, s.full_name, s.full_name_ur, s.father_name, s.admitted_on, s.status, e.roll_no, f.family_code,
            coalesce(c.name || ' ' || sec.name, '') AS section
            """,
            "FROM students s\n"
            + "LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active'\n"
            + "LEFT JOIN sections sec ON sec.id = e.section_id LEFT JOIN school_classes c ON c.id = sec.class_id\n"
            + "LEFT JOIN families f ON f.id = s.family_id\n"
            + "WHERE s.campus_id = @c "
            + (search.IsEmpty ? "" : "AND s.id IN (SELECT eb_student_find(@c, @words))"),
            "s.admitted_on DESC, s.admission_no DESC, s.id",
            new { c = db.Campus, words = search.Words.ToArray() },
            request ?? new PageRequest());

        // The same rows and total, mapped onto the public shape — no second query.
        var paged = page.Map(r => new RegisterRow(r.id, r.admission_no, r.full_name, r.full_name_ur,
            r.father_name, r.admitted_on, r.status, r.roll_no, r.family_code, r.section));
        // The admit permission is checked only to show or hide the admit action; viewing needs
        // students.view alone.
        var canAdmit = await Auth.CanAsync("students.admit");
        return new Register(paged, canAdmit);
    }

    /// <summary>The ten columns the register query selects, named as Dapper maps them.</summary>
    private sealed class RegisterDbRow
    {
        public Guid id { get; set; }
        public string admission_no { get; set; } = "";
        public string full_name { get; set; } = "";
        public string? full_name_ur { get; set; }
        public string? father_name { get; set; }
        public DateOnly admitted_on { get; set; }
        public string status { get; set; } = "";
        public string? roll_no { get; set; }
        public string? family_code { get; set; }
        public string section { get; set; } = "";
    }
    public sealed record RegisterRow(
        Guid Id, string AdmissionNo, string FullName, string? FullNameUr, string? FatherName,
        DateOnly AdmittedOn, string Status, string? RollNo, string? FamilyCode, string Section);

    /// <summary>The register page: one page of rows and whether this person may admit.</summary>
    public sealed record Register(Paged<RegisterRow> List, bool CanAdmit)
    {
        /// <summary>
        /// Rows is a convenience alias kept out of JSON so the items are not serialised twice.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public IReadOnlyList<RegisterRow> Rows => List.Items;
    }

    /// <summary>
    /// What the desk form offers to pick from: the current session's sections with their subject
    /// groups and, when a family code is given, that family with its guardians and the children
    /// already admitted.
    /// </summary>
    public async Task<DeskForm> FormAsync(string? familyCode)
    {
        await Auth.RequireAsync("students.admit");
        // Groups are read from timetable entries, so a section with no grouped timetable offers an
        // empty list.
        var groups = (await db.QueryAsync<(Guid sectionId, string group)>(
                "SELECT DISTINCT section_id, group_key FROM timetable_entries WHERE group_key IS NOT NULL ORDER BY group_key"))
            .GroupBy(x => x.sectionId)
            .ToDictionary(x => x.Key, x => (IReadOnlyList<string>)x.Select(y => y.group).ToList());

        var sections = (await db.QueryAsync<(Guid id, string label, string? medium, string? shift)>(
                "SELECT s.id, c.name || ' ' || s.name AS label, s.medium, s.shift FROM sections s JOIN school_classes c ON c.id = s.class_id\n"
                + "JOIN academic_sessions a ON a.id = s.session_id WHERE s.campus_id = @c AND a.is_current ORDER BY c.level_order, s.name",
                new { c = db.Campus }))
            .Select(s => new DeskSection(s.id, s.label, s.medium, s.shift, groups.GetValueOrDefault(s.id) ?? Array.Empty<string>()))
            .ToList();

        DeskFamily? family = null;
        var guardians = new List<DeskGuardian>();
        var siblings = new List<DeskSibling>();
        if (!string.IsNullOrWhiteSpace(familyCode))
        {
            // Family codes are matched case-insensitively and trimmed, so "f-00012" finds F-00012.
            var found = await db.FirstOrDefaultAsync<(Guid id, string? code, string name)>(
                "SELECT id, family_code, name FROM families WHERE campus_id = @c AND lower(family_code) = @code LIMIT 1",
                new { c = db.Campus, code = familyCode.Trim().ToLowerInvariant() });
            // A missing family comes back as the default tuple with an empty id, which is treated
            // as not found.
            if (found.id != Guid.Empty)
            {
                family = new DeskFamily(found.id, found.code, found.name);
                // Revoked links are left out, and DISTINCT folds a guardian shared by several
                // siblings into one entry unless their relations differ.
                guardians = (await db.QueryAsync<(Guid id, string name, string? phone, string? relation)>(
                        "SELECT DISTINCT g.id, g.full_name, g.phone, gs.relation FROM guardians g\n"
                        + "JOIN guardian_student gs ON gs.guardian_id = g.id JOIN students s ON s.id = gs.student_id\n"
                        + "WHERE s.family_id = @f AND gs.revoked_at IS NULL",
                        new { f = found.id }))
                    .Select(g => new DeskGuardian(g.id, g.name, g.phone, g.relation)).ToList();
                siblings = (await db.QueryAsync<(string name, string? admissionNo)>(
                        "SELECT full_name, admission_no FROM students WHERE family_id = @f ORDER BY admission_no",
                        new { f = found.id }))
                    .Select(s => new DeskSibling(s.name, s.admissionNo)).ToList();
            }
        }

        // Today is sent as an invariant yyyy-MM-dd string so the form's date default does not
        // depend on server culture.
        return new DeskForm(sections, family, guardians, siblings, StudentRecords.Rights, StudentRecords.Relations,
            Clock.Today().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>Everything the admission form offers to pick from, in one go.</summary>
    public sealed record DeskForm(
        IReadOnlyList<DeskSection> Sections, DeskFamily? Family, IReadOnlyList<DeskGuardian> Guardians,
        IReadOnlyList<DeskSibling> Siblings, IReadOnlyList<string> Rights, IReadOnlyList<string> Relations,
        string Today);

    public sealed record DeskSection(Guid Id, string Label, string? Medium, string? Shift, IReadOnlyList<string> Groups);
    public sealed record DeskFamily(Guid Id, string? FamilyCode, string Name);
    public sealed record DeskGuardian(Guid Id, string FullName, string? Phone, string? Relation);
    public sealed record DeskSibling(string FullName, string? AdmissionNo);

    private static DomainError Invalid(string message) => new("validation_failed", message, 422);

    /// <summary>The empty-means-none forms put in the boxes.</summary>
    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    [GeneratedRegex(@"^\d{5}-?\d{7}-?\d$")]
    private static partial Regex CnicPattern();
}
