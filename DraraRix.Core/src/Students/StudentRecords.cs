using System.Text.RegularExpressions;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Students;

/// <summary>
/// Student records and guardians. People keep one record
/// across transfers and years; a guardian’s contact details are theirs, while
/// which children each of them may see is set — per child, per guardian — by
/// the rights on the link.
/// </summary>
public sealed partial class StudentRecords
{
    public static readonly string[] Rights = { "can_view_attendance", "can_view_fees", "can_view_results", "can_pay", "can_apply_leave" };
    public static readonly string[] Relations = { "father", "mother", "guardian", "other" };

    private readonly CampusSession db;

    public StudentRecords(CampusSession db) { this.db = db; }

    private Authorizer Auth => new(db);
    private Audit Audit => new(db);
    private Outbox Outbox => new(db);

    private async Task<StudentRow> StudentAsync(Guid id, bool forUpdate = false)
    {
        var student = await db.FirstOrDefaultAsync<StudentRow>(
            "SELECT id, full_name, full_name_ur, father_name, gender, date_of_birth, b_form_no, previous_school, admitted_on, status\n" +
            "FROM students WHERE id = @id AND campus_id = @c " + (forUpdate ? "FOR UPDATE" : ""),
            new { id, c = db.Campus });
        // A student on another campus is reported as not found, the same as one that does not
        // exist, so every caller is confined to db.Campus.
        return student ?? throw new DomainError("not_found", "That student was not found on this campus.", 404);
    }

    /// <summary>Who the student is. Phone and address are the guardian’s and are edited with them.</summary>
    public async Task UpdateDetailsAsync(Guid id, Details input)
    {
        await Auth.RequireAsync("students.edit");

        // A name that is only whitespace counts as empty and is refused.
        var name = (input.FullName ?? "").Trim();
        if (name.Length == 0)
            throw new DomainError("name_required", "The student’s name is required.", 422);

        // A CHECK constraint would say "students_gender_check"; over a form the
        // blank means "not recorded".
        string? gender = input.Gender is "M" or "F" ? input.Gender : null;
        DateOnly? dob = null;
        var rawDob = (input.DateOfBirth ?? "").Trim();
        if (rawDob.Length > 0)
        {
            // The date is parsed with the invariant culture, so the office's locale does not
            // change how day and month are read. A date after Clock.Today() is rejected the same
            // way as text that does not parse.
            if (!DateOnly.TryParse(rawDob, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDob) || parsedDob > Clock.Today())
                throw new DomainError("invalid", "The date of birth is not a valid past date.", 422);
            dob = parsedDob;
        }

        // The B-Form number is printed in the CRC's own grouping — 35202-1234567-8.
        var bform = NonDigits().Replace(input.BFormNo ?? "", "");
        // All non-digits were stripped first, so any grouping or spacing is accepted. Only the
        // count of digits is checked: none at all means no B-Form number, otherwise it must be
        // exactly 13.
        if (bform.Length > 0 && bform.Length != 13)
            throw new DomainError("invalid", "A B-Form (CRC) number has 13 digits.", 422);

        await db.InTransactionAsync(async () =>
        {
            var student = await StudentAsync(id, forUpdate: true);
            // The values as they were before the update, read under the row lock, so the audit
            // entry shows what the edit replaced.
            var before = new { student.full_name, student.full_name_ur, student.father_name, student.gender, dob = student.date_of_birth?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), student.b_form_no, student.previous_school };

            await db.ExecuteAsync(
                "UPDATE students SET full_name = @name, full_name_ur = @ur, father_name = @father, gender = @gender, date_of_birth = @dob::date, b_form_no = @bform,\n       previous_school = @prev, updated_at = now()\nWHERE id = @id",
                new
                {
                    student.id,
                    name,
                    ur = Blank(input.FullNameUr),
                    father = Blank(input.FatherName),
                    gender,
                    dob = dob?.ToDateTime(TimeOnly.MinValue),
                    bform = bform.Length > 0 ? $"{bform[..5]}-{bform[5..12]}-{bform[12..]}" : null,
                    prev = Blank(input.PreviousSchool)
                });
            await Outbox.UpsertAsync("students", student.id);
            await Audit.RecordAsync("student.updated", "student", student.id, null, new { before });
        });
    }

    public sealed record Details(
        string FullName,
        string? FullNameUr = null,
        string? FatherName = null,
        string? Gender = null,
        string? DateOfBirth = null,
        string? BFormNo = null,
        string? PreviousSchool = null);

    /// <summary>
    /// Move to another section of the same session — a class change or
    /// regrouping. The enrolment row is *updated*: enrolment is current state,
    /// the move is where it is recorded. Fees, the ledger and attendance all
    /// keep pointing at the student.
    /// </summary>
    public async Task MoveSectionAsync(Guid id, Guid sectionId, string rollNo, string reason)
    {
        await Auth.RequireAsync("students.edit");

        // The reason must have at least 4 characters once trimmed. It is saved on the audit entry,
        // not on the enrolment row.
        if ((reason ?? "").Trim().Length < 4)
            throw new DomainError("reason_required", "Write why the student is moving — it is kept with the record.", 422);

        await db.InTransactionAsync(async () =>
        {
            // The student row is not locked here. Only the active enrolment below is locked, and
            // the whole move is an update to that one row.
            var student = await StudentAsync(id);
            var current = await db.FirstOrDefaultAsync<(Guid id, Guid session_id, Guid section_id)>(
                "SELECT id, session_id, section_id FROM enrollments WHERE student_id = @s AND status = 'active' LIMIT 1 FOR UPDATE",
                new { s = student.id });
            // If no active enrolment exists, the tuple comes back as its default, so an empty id
            // means the student is not enrolled.
            if (current.id == Guid.Empty)
                throw new DomainError("not_enrolled", "The student is not enrolled this session.", 422);

            // The target section must belong to the session of the current enrolment, so a move
            // can never cross sessions.
            var to = await db.ScalarAsync<Guid?>(
                "SELECT id FROM sections WHERE id = @id AND session_id = @sess", new { id = sectionId, sess = current.session_id });
            if (to is null)
                throw new DomainError("invalid", "Choose a section of the same session.", 422);
            if (to.Value == current.section_id)
                throw new DomainError("invalid", "The student is already in that section.", 422);

            var roll = string.IsNullOrWhiteSpace(rollNo) ? null : rollNo.Trim();
            // A blank roll number is stored as null and skips this check. Any other roll number
            // must be unused in the target section, whatever the status of the enrolment holding
            // it.
            if (roll is not null && await db.ScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM enrollments WHERE section_id = @sec AND roll_no = @roll)",
                    new { sec = to.Value, roll }))
                throw DomainError.Of("roll_taken", "Roll number :roll is already used in that section.", ("roll", roll));

            // The same enrolment id is kept, so fees, the ledger and attendance that point at the
            // student, not at the section, stay where they are.
            await db.ExecuteAsync(
                "UPDATE enrollments SET section_id = @to, roll_no = @roll, updated_at = now() WHERE id = @id",
                new { to = to.Value, roll, id = current.id });
            await Outbox.UpsertAsync("enrollments", current.id);

            await Audit.RecordAsync("student.section_changed", "student", student.id, reason,
                new { from = current.section_id, to = to.Value });
        });
    }

    /// <summary>
    /// The student leaves — withdrawn or transferred. The ledger is history
    /// and never edited; the enrolment closes and the unpaid, unbilled fees
    /// falling after the last day are cancelled — a child who is not at
    /// school owes nothing new. Billed or paid fees stay, the challan having
    /// been handed over.
    /// </summary>
    public async Task<int> LeaveAsync(Guid id, string status, string on, string reason)
    {
        await Auth.RequireAsync("students.edit");

        if (status is not ("withdrawn" or "transferred"))
            throw new DomainError("invalid", "Choose whether the student left or moved to another school.", 422);
        if ((reason ?? "").Trim().Length < 4)
            throw new DomainError("reason_required", "Write the reason for leaving — it is kept with the record.", 422);
        // The last day is parsed with the invariant culture. onText is that day written back as
        // yyyy-MM-dd, for the cancel reason and the audit entry.
        if (!DateOnly.TryParse((on ?? "").Trim(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day))
            throw new DomainError("invalid", "Choose the last day at school.", 422);
        var onText = day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        // This transaction is asked for at ReadCommitted. The row locks taken below keep other
        // writers off the rows that are read.
        return await db.InTransactionAsync(async () =>
        {
            var student = await StudentAsync(id, forUpdate: true);
            // Only an active student can leave, so calling this twice fails the second time
            // instead of closing things again.
            if (student.status != "active")
                throw new DomainError("not_active", "This student has already left.", 422);
            // The last day may equal the admission day, but it may not come before it.
            if (day < student.admitted_on)
                throw new DomainError("invalid", "The leaving date cannot be before admission.", 422);
            var date = day.ToDateTime(TimeOnly.MinValue);

            // A child can be enrolled in only the *current* session, but the
            // rule is written in terms of enrolments so it holds if that ever
            // changes.
            foreach (var e in await db.QueryAsync<Guid>(
                "SELECT id FROM enrollments WHERE student_id = @s AND status = 'active' FOR UPDATE",
                new { s = student.id }))
            {
                await db.ExecuteAsync(
                    "UPDATE enrollments SET status = @st, ends_on = @on::date, updated_at = now() WHERE id = @id",
                    new { st = status, on = date, id = e });
                await Outbox.UpsertAsync("enrollments", e);
            }

            // The student takes the same status as the enrolments, withdrawn or transferred, so
            // the check at the top refuses any later leaving.
            await db.ExecuteAsync("UPDATE students SET status = @st, updated_at = now() WHERE id = @id", new { st = status, id = student.id });
            await Outbox.UpsertAsync("students", student.id);

            // Unpaid, unbilled charges after the last day. A billed one is
            // in someone's hand; an overpayment would be allocated against a
            // cancelled charge.
            var cancel = (await db.QueryAsync<Guid>(
                    "SELECT fc.id FROM fee_charges fc\n" +
                    "WHERE fc.student_id = @s AND fc.status = 'active' AND fc.due_on > @on::date AND (fc.period_month IS NULL OR fc.period_month > @on::date)\n" +
                    "  AND NOT EXISTS (SELECT 1 FROM payment_allocations pa WHERE pa.fee_charge_id = fc.id)\n" +
                    "  AND NOT EXISTS (SELECT 1 FROM challan_lines cl JOIN challans ch ON ch.id = cl.challan_id WHERE cl.fee_charge_id = fc.id AND ch.status = 'issued')\n" +
                    "FOR UPDATE OF fc",
                    new { s = student.id, on = date }))
                .ToList();
            // Each charge is cancelled on its own row and queued in the outbox on its own. The
            // returned count is the number cancelled, and it is zero when there was nothing to
            // cancel.
            foreach (var f in cancel)
            {
                await db.ExecuteAsync(
                    "UPDATE fee_charges SET status = 'cancelled', cancelled_reason = @r, updated_at = now() WHERE id = @id",
                    new { r = "Left school on " + onText + ": " + reason, id = f });
                await Outbox.UpsertAsync("fee_charges", f);
            }

            await Audit.RecordAsync("student.left", "student", student.id, reason,
                new { status, onText, charges = cancel.Count });
            return cancel.Count;
        }, System.Data.IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Link a guardian to this student, creating the guardian when no
    /// existing one is given. The link carries the per-child rights.
    /// </summary>
    public async Task<Guid> LinkGuardianAsync(Guid studentId, GuardianLink g)
    {
        await Auth.RequireAsync("guardians.link");

        // A relation not in Relations is stored as "guardian" and does not raise an error.
        var relation = Relations.Contains(g.Relation) ? g.Relation : "guardian";
        var wanted = g.Rights ?? Array.Empty<string>();
        // The dictionary always holds all five rights, so the indexing below cannot fail.
        // Requested names that are not in Rights are dropped, and a null list grants none.
        var rights = Rights.ToDictionary(r => r, r => wanted.Contains(r));

        // A name is needed only when a new guardian is being created. When an existing GuardianId
        // is given, FullName is ignored.
        if (g.GuardianId is null && (g.FullName ?? "").Trim().Length == 0)
            throw new DomainError("name_required", "Give the guardian’s name.", 422);
        // This confirms the student is on this campus before anything is written. The
        // existing-guardian lookup below goes by id alone.
        await StudentAsync(studentId);

        return await db.InTransactionAsync(async () =>
        {
            Guid guardian;
            if (g.GuardianId is { } existing)
            {
                guardian = await db.ScalarAsync<Guid?>("SELECT id FROM guardians WHERE id = @id", new { id = existing })
                           ?? throw DomainError.NotFound("That guardian was not found.");
            }
            else
            {
                // A new guardian is created at tenant level, not campus level, with blank phone
                // and CNIC stored as null.
                guardian = Guid.CreateVersion7();
                await db.ExecuteAsync(
                    "INSERT INTO guardians (id, tenant_id, full_name, phone, cnic, created_at, updated_at) VALUES (@id, @t, @n, @p, @cnic, now(), now())",
                    new { id = guardian, t = db.Tenant, n = g.FullName.Trim(), p = Blank(g.Phone), cnic = Blank(g.Cnic) });
                await Outbox.UpsertAsync("guardians", guardian);
            }

            // Other primary links of the same student are cleared first, under lock, so there is
            // at most one primary guardian per student after the insert.
            if (g.IsPrimary)
            {
                foreach (var other in await db.QueryAsync<Guid>(
                             "SELECT id FROM guardian_student WHERE student_id = @s AND is_primary FOR UPDATE",
                             new { s = studentId }))
                {
                    await db.ExecuteAsync("UPDATE guardian_student SET is_primary = false, updated_at = now() WHERE id = @id", new { id = other });
                    await Outbox.UpsertAsync("guardian_student", other);
                }
            }

            var link = Guid.CreateVersion7();
            // approved_by and approved_at are filled in at creation, so a link made here already
            // counts as approved when a family login is checked for.
            await db.ExecuteAsync(
                "INSERT INTO guardian_student (id, tenant_id, guardian_id, student_id, relation, is_primary, can_view_attendance, can_view_fees, can_view_results, can_pay,\n                              can_apply_leave, approved_by, approved_at, created_at, updated_at)\nVALUES (@id, @t, @g, @s, @rel, @primary, @a, @f, @r, @p, @l, @u, now(), now(), now())",
                new
                {
                    id = link,
                    t = db.Tenant,
                    g = guardian,
                    s = studentId,
                    rel = relation,
                    primary = g.IsPrimary,
                    a = rights["can_view_attendance"],
                    f = rights["can_view_fees"],
                    r = rights["can_view_results"],
                    p = rights["can_pay"],
                    l = rights["can_apply_leave"],
                    u = db.UserId
                });
            await Outbox.UpsertAsync("guardian_student", link);

            await Audit.RecordAsync("guardian.linked", "student", studentId, null, new { guardian, relation });
            return link;
        }, System.Data.IsolationLevel.ReadCommitted);
    }

    public sealed record GuardianLink(Guid? GuardianId, string? FullName, string? Phone, string? Cnic, string Relation, bool IsPrimary, IReadOnlyCollection<string>? Rights = null);

    /// <summary>
    /// Set exactly which of the five guardian permissions this link carries.
    /// Only one guardian per student is primary.
    /// </summary>
    public async Task SetRightsAsync(Guid linkId, IReadOnlyCollection<string> rights, bool primary)
    {
        await Auth.RequireAsync("guardians.link");

        await db.InTransactionAsync(async () =>
        {
            var link = await db.FirstOrDefaultAsync<LinkRow>(
                "SELECT id, guardian_id, student_id FROM guardian_student WHERE id = @id AND revoked_at IS NULL FOR UPDATE",
                new { id = linkId })
                       ?? throw DomainError.NotFound("Not found.");
            // The link is found by id alone, so this check is what restricts the change to
            // students on this campus.
            await StudentAsync(link.student_id);

            // Other primary links of the same student are cleared first, under lock, so there is
            // at most one primary guardian per student after the update.
            if (primary)
            {
                foreach (var other in await db.QueryAsync<Guid>(
                             "SELECT id FROM guardian_student WHERE student_id = @s AND id <> @id AND is_primary FOR UPDATE",
                             new { s = link.student_id, id = link.id }))
                {
                    await db.ExecuteAsync("UPDATE guardian_student SET is_primary = false, updated_at = now() WHERE id = @id", new { id = other });
                    await Outbox.UpsertAsync("guardian_student", other);
                }
            }

            // Any right missing from the list is switched off. This replaces the whole set, it
            // does not add to it, and a null list clears all five.
            var set = Rights.ToDictionary(r => r, r => rights is not null && rights.Contains(r));
            await db.ExecuteAsync(
                "UPDATE guardian_student SET can_view_attendance = @a, can_view_fees = @f, can_view_results = @r, can_pay = @p, can_apply_leave = @l, is_primary = @primary,\n       updated_at = now()\nWHERE id = @id",
                new
                {
                    id = link.id,
                    a = set["can_view_attendance"],
                    f = set["can_view_fees"],
                    r = set["can_view_results"],
                    p = set["can_pay"],
                    l = set["can_apply_leave"],
                    primary
                });
            await Outbox.UpsertAsync("guardian_student", link.id);

            await Audit.RecordAsync("guardian.rights_changed", "student", link.student_id, null,
                new { guardian = link.guardian_id, a = set["can_view_attendance"], f = set["can_view_fees"], r = set["can_view_results"], p = set["can_pay"], l = set["can_apply_leave"] });
        });
    }

    /// <summary>Revoke the link — guardians leave families. The row is kept
    /// with the reason.</summary>
    public async Task RevokeGuardianAsync(Guid linkId, string reason)
    {
        // The reason is checked before authorization, so a short reason is refused even for a
        // caller without the permission.
        var why = (reason ?? "").Trim();
        if (why.Length < 4)
            throw new DomainError("reason_required", "Write why the guardian is removed.", 422);
        await Auth.RequireAsync("guardians.link");

        await db.InTransactionAsync(async () =>
        {
            var link = await db.FirstOrDefaultAsync<LinkRow>(
                           "SELECT id, guardian_id, student_id FROM guardian_student WHERE id = @id AND revoked_at IS NULL FOR UPDATE",
                           new { id = linkId })
                       ?? throw DomainError.NotFound("Not found.");
            // A guardian of several children may have no link left to *this*
            // campus — the row would be there and the record invisible.
            if (!await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM students WHERE id = @s AND campus_id = @c)", new { s = link.student_id, c = db.Campus }))
                throw DomainError.NotFound("Not found.");

            await db.ExecuteAsync(
                "UPDATE guardian_student SET revoked_at = now(), revoked_reason = @r, updated_at = now() WHERE id = @id",
                new { r = why, id = link.id });
            await Outbox.UpsertAsync("guardian_student", link.id);
            await Audit.RecordAsync("guardian.revoked", "student", link.student_id, why,
                new { guardian = link.guardian_id });
        });
    }

    /// <summary>
    /// Give an existing guardian (one already linked to a child) a family-portal
    /// login with the password the office chose.
    ///
    /// The login identifier may be an email or a mobile number; when neither
    /// is given, the contact on the guardian's record is used.
    /// </summary>
    /// <returns>the user id, so the caller can send the invitation email</returns>
    public async Task<Guid> FamilyLoginAsync(Guid guardianId, string? email, string? phone, string password, string? legacyUsername = null)
    {
        await Auth.RequireAsync("guardians.link");

        password ??= "";
        // Only a link that is not revoked and has been approved, to a child on this campus, lets a
        // login be made.
        if (!await db.ScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM guardian_student gs JOIN students s ON s.id = gs.student_id\n" +
                "               WHERE gs.guardian_id = @g AND gs.revoked_at IS NULL AND gs.approved_at IS NOT NULL AND s.campus_id = @c)",
                new { g = guardianId, c = db.Campus }))
            throw new DomainError("not_linked", "Link the guardian to a child first — a login alone gives access to nothing.", 422);

        // A guardian can have only one guardian membership across all tenants, because the check
        // is not limited to db.Tenant.
        if (await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM memberships WHERE guardian_id = @g AND kind = 'guardian')", new { g = guardianId }))
            throw new DomainError("has_login", "This guardian already has a login.", 422);

        var g = await db.FirstOrDefaultAsync<GuardianContact>("SELECT full_name, phone, email FROM guardians WHERE id = @id", new { id = guardianId })
                ?? throw DomainError.NotFound("Not found.");
        // No contact supplied: keep the one on the record, under the same rule
        // — a number that is not a mobile was never a keyed login.
        var contact = !string.IsNullOrWhiteSpace(email) || !string.IsNullOrWhiteSpace(phone)
                      || (legacyUsername is not null && (legacyUsername.Contains('@') || LoginIdentifier.Mobile(legacyUsername) is not null))
            ? LoginIdentifier.Clean(email, phone, legacyUsername)
            : LoginIdentifier.Clean(email: LoginIdentifier.Email(g.email), phone: LoginIdentifier.Mobile(g.phone) is not null ? g.phone : null, null);
        // The password length is checked after the contact is resolved, so a bad contact is
        // reported first.
        if (password.Length < 8)
            throw new DomainError("weak_password", "Use at least 8 characters for the password.", 422);
        // The uniqueness check runs outside the transaction. AssertKeyedAsync below checks again
        // once the user row exists.
        await LoginIdentifier.AssertFreeAsync(db, contact);

        return await db.InTransactionAsync(async () =>
        {
            // Lock the guardian while the account is made.
            await db.ExecuteAsync("SELECT 1 FROM guardians WHERE id = @id FOR UPDATE", new { id = guardianId });

            var user = Guid.CreateVersion7();
            await db.ExecuteAsync(
                "INSERT INTO users (id, name, email, password, phone, created_at, updated_at) VALUES (@id, @n, @e, @p, @phone, now(), now())",
                new { id = user, n = g.full_name, e = contact.Email, p = SignIn.HashPassword(password), phone = contact.Phone });

            // The membership ties the user to this tenant as the guardian. Only then is the
            // guardian row pointed at the user.
            await db.ExecuteAsync(
                "INSERT INTO memberships (tenant_id, user_id, kind, guardian_id, created_at, updated_at) VALUES (@t, @u, 'guardian', @g, now(), now())",
                new { t = db.Tenant, u = user, g = guardianId });
            await LoginIdentifier.AssertKeyedAsync(db, user, contact);
            await db.ExecuteAsync("UPDATE guardians SET user_id = @u, updated_at = now() WHERE id = @g", new { u = user, g = guardianId });

            await Outbox.UpsertAsync("guardians", guardianId);
            // The audit entry records the email, or the phone in display form when there is no
            // email. The password is never recorded.
            await Audit.RecordAsync("guardian.login_created", "guardian", guardianId, null, new { email = contact.Email ?? LoginIdentifier.Display(contact.Phone) });
            return user;
        }, System.Data.IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// The contact a guardian signs in with. Reported back in the form the
    /// office keyed, so what is shown here is what the guardian is told to
    /// use.
    /// </summary>
    public async Task<string?> LoginOfAsync(Guid userId)
    {
        var u = await db.FirstOrDefaultAsync<LoginRow>("SELECT username, email, phone, login_email, login_mobile FROM users WHERE id = @id", new { id = userId });
        // The order of preference is: the keyed login email, then the phone in display form if a
        // mobile login exists, then the legacy username, then a form derived from the email and
        // phone. The result is null when the user does not exist.
        return u is null ? null : u.login_email ?? (u.login_mobile is not null ? LoginIdentifier.Display(u.phone) : null) ?? u.username ?? LoginIdentifier.Shown(u.email, u.phone, null);
    }

    private async Task<MembershipRow> FamilyMembershipAsync(Guid guardianId)
    {
        await Auth.RequireAsync("guardians.link");
        // Unlike the check when a login is created, this one does not need the link to be
        // approved, so reset and on/off still work on an unapproved link.
        if (!await db.ScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM guardian_student gs JOIN students s ON s.id = gs.student_id\n" +
                "               WHERE gs.guardian_id = @g AND gs.revoked_at IS NULL AND s.campus_id = @c)",
                new { g = guardianId, c = db.Campus }))
            throw new DomainError("not_linked", "Link the guardian to a child first — a login alone gives access to nothing.", 422);
        // A missing membership is reported as no login yet, so reset and on/off cannot create one.
        return await db.FirstOrDefaultAsync<MembershipRow>(
                   "SELECT id, user_id FROM memberships WHERE guardian_id = @g AND kind = 'guardian' LIMIT 1",
                   new { g = guardianId })
               ?? throw new DomainError("no_login", "This guardian has no login yet.", 422);
    }

    /// <summary>
    /// Reset a guardian's family-portal password. The sign-in identifier never
    /// changes; the office sets a fresh password. Every device a guardian had
    /// signed in on is signed out with it.
    /// </summary>
    public async Task<string> ResetFamilyLoginAsync(Guid guardianId, string password)
    {
        password ??= "";
        // The same 8-character minimum as at creation. It is checked before authorization, which
        // happens inside FamilyMembershipAsync.
        if (password.Length < 8)
            throw new DomainError("weak_password", "Use at least 8 characters for the password.", 422);

        var m = await FamilyMembershipAsync(guardianId);

        return await db.InTransactionAsync(async () =>
        {
            // The identifier is read before the password changes. It is returned so the office can
            // tell the guardian what to sign in with.
            var username = await LoginOfAsync(m.user_id) ?? throw DomainError.NotFound("Not found.");

            await db.ExecuteAsync("UPDATE users SET password = @p, updated_at = now() WHERE id = @id",
                new { p = SignIn.HashPassword(password), id = m.user_id });
            // Every device token still open for the user is revoked, so every old session ends
            // with the password change.
            await db.ExecuteAsync("UPDATE device_tokens SET revoked_at = now() WHERE user_id = @u AND revoked_at IS NULL", new { u = m.user_id });
            await Audit.RecordAsync("guardian.login_reset", "guardian", guardianId);
            return username;
        }, System.Data.IsolationLevel.ReadCommitted);
    }

    /// <summary>Switch a guardian's portal access on or off. Switching off signs
    /// them out of every device; off again, in again, the data never moves.</summary>
    public async Task SetFamilyLoginActiveAsync(Guid guardianId, bool active)
    {
        var m = await FamilyMembershipAsync(guardianId);

        await db.InTransactionAsync(async () =>
        {
            // Only the membership is switched. The user, the guardian and the links are left
            // unchanged, so switching back on restores the same access.
            await db.ExecuteAsync("UPDATE memberships SET is_active = @a, updated_at = now() WHERE id = @id", new { a = active, id = m.id });
            // Device tokens are revoked only when switching off. Switching on leaves the guardian
            // to sign in again.
            if (!active) await db.ExecuteAsync("UPDATE device_tokens SET revoked_at = now() WHERE user_id = @u AND revoked_at IS NULL", new { u = m.user_id });
            await Audit.RecordAsync(active ? "guardian.login_on" : "guardian.login_off", "guardian", guardianId);
        });
    }

    /// <summary>
    /// Whitespace-only text is stored as null, and anything else is trimmed.
    /// </summary>
    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    [GeneratedRegex("[^0-9]")] private static partial Regex NonDigits();

    private sealed class StudentRow
    {
        public Guid id { get; set; }
        public string full_name { get; set; } = "";
        public string? full_name_ur { get; set; }
        public string? father_name { get; set; }
        public string? gender { get; set; }
        public DateOnly? date_of_birth { get; set; }
        public string? b_form_no { get; set; }
        public string? previous_school { get; set; }
        public DateOnly admitted_on { get; set; }
        public string status { get; set; } = "";
    }

    private sealed class LinkRow
    {
        public Guid id { get; set; }
        public Guid guardian_id { get; set; }
        public Guid student_id { get; set; }
    }

    private sealed class GuardianContact
    {
        public string? phone { get; set; }
        public string? email { get; set; }
        public string full_name { get; set; } = "";
    }

    private sealed class LoginRow
    {
        public string? username { get; set; }
        public string? email { get; set; }
        public string? phone { get; set; }
        public string? login_email { get; set; }
        public string? login_mobile { get; set; }
    }

    private sealed class MembershipRow { public Guid id { get; set; } public Guid user_id { get; set; } }
}
