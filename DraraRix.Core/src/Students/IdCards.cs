using System.Data;
using System.Globalization;
using System.Text.Json.Nodes;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Documents;

namespace DraraRix.Core.Students;

/// <summary>
/// Student ID cards. A card is a frozen snapshot like everywhere else: reprinting
/// prints the frozen one, and the card's id and code are checked by eb_verify_card.
/// </summary>
public sealed class IdCards(CampusSession db)
{
    private Authorizer Auth => new(db);

    // ---- the campus design ----------------------------------------------------------

    private sealed class TemplateRow
    {
        public Guid id { get; set; }
        public string status { get; set; } = "";
        public string layout { get; set; } = "{}";
        public int version { get; set; }
        public DateTime? published_at { get; set; }
    }

    /// <summary>
    /// Only the tenant-wide design is read here (campus_id IS NULL); with several rows in one
    /// status, the highest version wins.
    /// </summary>
    private Task<TemplateRow?> TemplateAsync(string status, bool forUpdate = false) =>
        db.FirstOrDefaultAsync<TemplateRow>(
            "SELECT id, version, status, layout::text AS layout, published_at FROM document_templates\n" +
            "WHERE kind = 'student_card' AND campus_id IS NULL AND status = @status ORDER BY version DESC LIMIT 1 " +
            (forUpdate ? "FOR UPDATE" : ""), new { status });

    public sealed record Design(JsonObject Layout, string Status, int? Version,
        int? PublishedVersion, DateTimeOffset? PublishedAt);

    /// <summary>The design being edited: the latest draft, else what's live, else the default.</summary>
    public async Task<Design> DesignAsync()
    {
        await Auth.RequireAsync("settings.manage");
        var draft = await TemplateAsync("draft");
        var published = await TemplateAsync("published");
        // The draft wins over the live design, so the editor always reopens unpublished work; the
        // published version and time are still returned for display.
        var chosen = draft ?? published;
        return new Design(
            chosen is null ? IdCardLayouts.Default() : JsonNode.Parse(chosen.layout)!.AsObject(),
            chosen?.status ?? "default", chosen?.version, published?.version, Utc(published?.published_at));
    }

    /// <summary>
    /// Save the design as an UNPUBLISHED draft. Cards are issued against the LIVE design,
    /// so work-in-progress never reaches anyone until Publish — a query on the edit page
    /// must not hand a half-formed design to the whole school.
    /// </summary>
    public async Task<Draft> SaveDraftAsync(JsonNode layout)
    {
        await Auth.RequireAsync("settings.manage");
        var clean = IdCardLayouts.Sanitize(layout);
        return await db.InTransactionAsync(async () =>
        {
            // FOR UPDATE locks an existing draft so two saves at once update it in turn; when no
            // draft exists there is no row to lock.
            var draft = await TemplateAsync("draft", forUpdate: true);
            if (draft is not null)
            {
                await db.ExecuteAsync("UPDATE document_templates SET layout = @l::jsonb, updated_at = now() WHERE id = @id",
                    new { l = clean.ToJsonString(), id = draft.id });
                return new Draft(draft.version, "draft", clean);
            }
            // A new draft takes the next version after every student_card template, including
            // published and archived ones, so versions never repeat; with none yet, the first is
            // 1.
            var version = (await db.ScalarAsync<int?>(
                "SELECT max(version) FROM document_templates WHERE kind = 'student_card' AND campus_id IS NULL")) ?? 0;
            await db.ExecuteAsync(
                "INSERT INTO document_templates (id, tenant_id, campus_id, kind, name, status, version, layout, created_at, updated_at)\n" +
                "VALUES (@id, @t, NULL, 'student_card', 'Student ID card', 'draft', @v, @l::jsonb, now(), now())",
                new { id = Guid.CreateVersion7(), t = db.Tenant, v = version + 1, l = clean.ToJsonString() });
            return new Draft(version + 1, "draft", clean);
        });
    }

    public sealed record Draft(int Version, string Status, JsonObject Layout);

    /// <summary>Make the draft the live design. Old cards keep the layout they were issued with.</summary>
    public async Task<int> PublishAsync()
    {
        await Auth.RequireAsync("settings.manage");
        return await db.InTransactionAsync(async () =>
        {
            // Locking the draft keeps a concurrent save from editing it while it is being
            // published.
            var draft = await TemplateAsync("draft", forUpdate: true)
                ?? throw new DomainError("nothing_to_publish", "There is no unpublished design. Make a change first.");
            // The old live design is archived before the draft is published, so at most one
            // published row is left by this method.
            await db.ExecuteAsync(
                "UPDATE document_templates SET status = 'archived', updated_at = now() WHERE kind = 'student_card' AND campus_id IS NULL AND status = 'published'");
            await db.ExecuteAsync(
                "UPDATE document_templates SET status = 'published', published_by = @u, published_at = now(), updated_at = now() WHERE id = @id",
                new { u = db.UserId, id = draft.id });
            await new Audit(db).RecordAsync("id_card.template_published", "document_template", draft.id,
                null, new { version = draft.version });
            return draft.version;
        });
    }

    // ---- what a card prints ----------------------------------------------------------

    private sealed class CardRow
    {
        public Guid id { get; set; }
        public string full_name { get; set; } = "";
        public string? full_name_ur { get; set; }
        public string admission_no { get; set; } = "";
        public string? father_name { get; set; }
        public DateOnly? date_of_birth { get; set; }
        public string? b_form_no { get; set; }
        public string? gender { get; set; }
        public string? roll_no { get; set; }
        public string? section { get; set; }
        public string? class_name { get; set; }
        public string? session { get; set; }
        public DateOnly? ends_on { get; set; }
        public string? family_code { get; set; }
    }

    /// <summary>Everything a card prints — resolved as text, because that's what gets frozen.</summary>
    public async Task<Dictionary<string, string>> DataForAsync(Guid studentId, DateOnly? validUntil = null)
    {
        var s = await db.FirstOrDefaultAsync<CardRow>(
            "SELECT s.id, s.full_name, s.full_name_ur, s.father_name, s.admission_no, s.date_of_birth, s.b_form_no, s.gender, e.roll_no, sec.name AS section,\n" +
            "       c.name AS class_name, a.name AS session, a.ends_on, f.family_code\n" +
            "FROM students s\n" +
            "LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active'\n" +
            "LEFT JOIN sections sec ON sec.id = e.section_id LEFT JOIN school_classes c ON c.id = sec.class_id\n" +
            "LEFT JOIN academic_sessions a ON a.id = e.session_id LEFT JOIN families f ON f.id = s.family_id\n" +
            "WHERE s.id = @id AND s.campus_id = @c LIMIT 1",
            new { id = studentId, c = db.Campus }) ?? throw new DomainError("student_not_found", "That student is not on this campus.", 404);

        // With several guardians, the primary one is preferred; revoked links are skipped, and no
        // guardian at all prints "—".
        var guardianPhone = (await db.QueryAsync<string>(
            "SELECT g.phone FROM guardian_student gs JOIN guardians g ON g.id = gs.guardian_id\n" +
            "WHERE gs.student_id = @id AND gs.revoked_at IS NULL ORDER BY gs.is_primary DESC LIMIT 1",
            new { id = studentId })).FirstOrDefault();

        // Validity comes from the caller's date, else the end of the active enrollment's session,
        // else one year from today; for example, no active enrollment on 5 Mar 2026 gives 05 Mar
        // 2027.
        var until = validUntil ?? s.ends_on ?? Clock.Today().AddYears(1);
        return new Dictionary<string, string>
        {
            ["student_id"] = s.id.ToString(),
            ["name"] = s.full_name,
            ["name_ur"] = s.full_name_ur!,
            ["father_name"] = s.father_name!,
            ["class"] = $"{s.class_name} {s.section}".Trim(),
            ["roll_no"] = s.roll_no!,
            ["admission_no"] = s.admission_no,
            ["session"] = s.session!,
            ["valid_until"] = Day(until),
            ["valid_until_iso"] = until.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["dob"] = s.date_of_birth is { } d ? Day(d) : "—",
            ["b_form"] = s.b_form_no!,                  // for the school's office, not printed on most cards
            ["guardian_phone"] = guardianPhone ?? "—",
            ["family_code"] = s.family_code!,
            ["gender"] = s.gender!,
        };
    }

    /// <summary>
    /// Issue cards for students. Each is frozen with a random code for its verify link.
    /// Refuses more than 500 at once — one class or a few sections.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> IssueAsync(IReadOnlyList<Guid> studentIds, DateOnly? validUntil = null)
    {
        await Auth.RequireAsync("students.edit");
        if (studentIds.Count == 0) throw new DomainError("no_students", "Choose at least one student.");
        if (studentIds.Count > 500) throw new DomainError("too_many", "Issue at most 500 cards at a time — one class or a few sections.");

        // All cards in one call commit or fail together, so a failure partway leaves no
        // half-issued batch.
        return await db.InTransactionAsync(async () =>
        {
            var ids = new List<Guid>();
            var photos = new StudentPhotos(db);
            var snaps = new Snapshots(db);
            // Distinct keeps a student chosen twice from getting two cards in one issue, but the
            // 500 limit above is checked before duplicates are removed.
            foreach (var sid in studentIds.Distinct())
            {
                var data = await DataForAsync(sid, validUntil);
                data["photo"] = (await photos.DataUriAsync(sid))!;
                // The code is frozen into the card's data, so the verify link printed on a card
                // keeps working only for that snapshot; a reissue gets a new code.
                data["card_code"] = PublicLinks.RandomCode(16); // the verify link's second factor
                ids.Add((await snaps.FreezeAsync("student_card", "student", sid, data)).Id);
            }
            // The audit details hold only the card count, which PageAsync reads back as "cards"
            // for the recent-issues list.
            await new Audit(db).RecordAsync("id_card.issued", "campus", db.Campus, null, new { cards = ids.Count });
            return ids;
        });
    }

    public sealed record Card(Guid Id, string Kind, Guid SubjectId, DateTimeOffset CreatedAt,
        int? TemplateVersion, System.Text.Json.JsonElement Layout, System.Text.Json.JsonElement Data,
        System.Text.Json.JsonElement Branding, string VerifyUrl);

    private sealed class SnapshotRow
    {
        public Guid id { get; set; }
        public string kind { get; set; } = "";
        public Guid subject_id { get; set; }
        public DateTime created_at { get; set; }
        public int? template_version { get; set; }
        public string layout { get; set; } = "{}";
        public string data { get; set; } = "{}";
        public string branding { get; set; } = "{}";
    }

    /// <summary>Frozen student-card snapshots resolved for printing/zipping. Work stays one statement.</summary>
    public async Task<IReadOnlyList<Card>> CardsAsync(IReadOnlyList<Guid> ids)
    {
        await Auth.RequireAsync("students.view");
        // Only the first 500 ids are looked up, matching the issue limit; extra ids are dropped
        // without an error.
        var take = ids.Take(500).ToArray();
        var rows = (await db.QueryAsync<SnapshotRow>(
            "SELECT id, kind, subject_id, created_at, template_version, layout::text AS layout, data::text AS data, branding::text AS branding\n" +
            "FROM document_snapshots WHERE id = ANY(@ids) AND kind = 'student_card' AND campus_id = @c",
            new { ids = take, c = db.Campus })).ToDictionary(r => r.id);

        // Return in the order asked, skipping ids that aren't ours or aren't cards.
        return take.Where(rows.ContainsKey).Select(id => rows[id]).Select(r =>
        {
            var data = System.Text.Json.JsonDocument.Parse(r.data).RootElement;
            // A snapshot without a string card_code still resolves, with an empty code in its
            // verify link.
            var code = data.TryGetProperty("card_code", out var cc) && cc.ValueKind == System.Text.Json.JsonValueKind.String
                ? cc.GetString()! : "";
            return new Card(r.id, r.kind, r.subject_id, new DateTimeOffset(DateTime.SpecifyKind(r.created_at, DateTimeKind.Utc)),
                r.template_version, System.Text.Json.JsonDocument.Parse(r.layout).RootElement, data,
                System.Text.Json.JsonDocument.Parse(r.branding).RootElement,
                PublicLinks.Card(r.id, code));
        }).ToList();
    }

    /// <summary>
    /// Look a card up by its id and its code, from the URL on the card. The checking is
    /// the SQL function, which also returns the tenant-wide branding.
    ///
    /// The answer says what to DO: a card that has been replaced by a newer one has no
    /// student behind it any more, inactive students get shown neither as valid nor
    /// invalid, and time runs on the school's clock.
    /// </summary>
    public sealed record Verified(string State, JsonObject Data, JsonObject Branding,
        DateTimeOffset IssuedAt, string StudentStatus);

    private sealed class VerifyRow
    {
        public Guid subject_id { get; set; }
        public string data { get; set; } = "{}";
        public string branding { get; set; } = "{}";
        public DateTime created_at { get; set; }
        public string student_status { get; set; } = "";
        public Guid? latest_card { get; set; }
    }

    public async Task<Verified?> VerifyAsync(string id, string code)
    {
        if (!Guid.TryParse(id, out var card)) return null;

        var row = await db.FirstOrDefaultAsync<VerifyRow>(
            "SELECT subject_id, data::text AS data, branding::text AS branding, created_at, student_status, latest_card FROM eb_verify_card(@id, @code)",
            new { id = card, code });
        if (row is null) return null;

        var data = JsonNode.Parse(row.data)!.AsObject();
        // A card frozen without valid_until_iso falls back to "9999", which sorts after any
        // yyyy-MM-dd date, so such a card never reads as expired.
        var until = data["valid_until_iso"]?.GetValue<string>() ?? "9999";
        var today = Clock.Today().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The order of checks decides the answer: a card that is no longer the student's latest
        // reads "replaced" even if it is also expired or the student inactive; only the latest
        // card of an active student can be "expired" or "valid".
        var state = row.latest_card is null || row.latest_card != card ? "replaced"
            : row.student_status != "active" ? "inactive"
            : string.CompareOrdinal(until, today) < 0 ? "expired" : "valid";
        return new Verified(state, data, JsonNode.Parse(row.branding)!.AsObject(),
            new DateTimeOffset(DateTime.SpecifyKind(row.created_at, DateTimeKind.Utc)), row.student_status);
    }

    /// <summary>
    /// What the issue page shows between issues, each section with how many students
    /// would end up on a printout — counted in the database, not in the browser that asks.
    /// Sections of an earlier session are history.
    /// </summary>
    public sealed record SectionCount(Guid Id, string Label, int Students);

    /// <summary>One student, for the issue table. LastCard is when a card was last made for them.</summary>
    public sealed record CardStudent(Guid Id, string FullName, string FullNameUr, string AdmissionNo,
        string? PhotoPath, string? RollNo, DateTimeOffset? LastCard);

    private sealed class CardStudentRow
    {
        public Guid id { get; set; }
        public string full_name { get; set; } = "";
        public string? full_name_ur { get; set; }
        public string admission_no { get; set; } = "";
        public string? photo_path { get; set; }
        public string? roll_no { get; set; }
        public DateTime? last_card { get; set; }
    }

    public sealed record RecentIssue(DateTimeOffset At, int Cards, string By);

    /// <summary>
    /// Everything the cards page draws, in one trip: the sections to print
    /// for, the students in the chosen one, and which restrictions apply — the same
    /// restrictions Issue and Design enforce, so a button is never shown that the
    /// server then refuses.
    /// </summary>
    public sealed record Page(
        IReadOnlyList<SectionCount> Sections, Guid? Section, IReadOnlyList<CardStudent> Students,
        JsonObject Layout, Dictionary<string, string>? Preview, JsonObject Branding,
        string PreviewVerifyUrl, bool CanIssue, bool CanDesign, IReadOnlyList<RecentIssue> Recent);

    public async Task<Page> PageAsync(Guid? section)
    {
        await Auth.RequireAsync("students.view");

        // Counted in the database — the campus's sections in the open session, joined to
        // their students, never a count fetched back into the browser.
        var sections = (await db.QueryAsync<(Guid id, string label, int students)>(
            "SELECT s.id, c.name || ' ' || s.name AS label,\n" +
            "       (SELECT count(*)::int FROM enrollments e JOIN students st ON st.id = e.student_id WHERE e.section_id = s.id AND e.status = 'active' AND st.status = 'active') AS students\n" +
            "FROM sections s JOIN school_classes c ON c.id = s.class_id JOIN academic_sessions a ON a.id = s.session_id\n" +
            "WHERE s.campus_id = @c AND a.is_current ORDER BY c.level_order, s.name",
            new { c = db.Campus }))
            .Select(s => new SectionCount(s.id, s.label, s.students)).ToList();

        // With no section asked for, the first section in class order is chosen; no sections at
        // all leaves the student table empty.
        var chosen = section ?? sections.FirstOrDefault()?.Id;
        var students = chosen is null
            ? new List<CardStudent>()
            : (await db.QueryAsync<CardStudentRow>(
                // One statement for the whole table. lpad, not CAST, for the roll
                // numbers — a cast fails on rolls like '12b'.
                "SELECT s.id, s.full_name, s.full_name_ur, s.admission_no, s.photo_path, e.roll_no,\n" +
                "       (SELECT max(d.created_at) FROM document_snapshots d WHERE d.kind = 'student_card' AND d.subject_id = s.id) AS last_card\n" +
                "FROM enrollments e JOIN students s ON s.id = e.student_id\n" +
                "WHERE e.section_id = @sec AND e.status = 'active' AND s.status = 'active' AND s.campus_id = @c\n" +
                "ORDER BY lpad(coalesce(e.roll_no, ''), 12, '0'), s.full_name",
                new { sec = chosen, c = db.Campus }))
                .Select(r => new CardStudent(r.id, r.full_name, r.full_name_ur!, r.admission_no, r.photo_path, r.roll_no, Utc(r.last_card))).ToList();

        // The page draws the CURRENT design — what a card issued now would carry.
        var layoutText = await db.ScalarAsync<string?>(
            "SELECT layout::text FROM document_templates WHERE kind = 'student_card' AND status = 'published' AND (campus_id = @c OR campus_id IS NULL)\n" +
            "ORDER BY campus_id IS NULL, version DESC LIMIT 1", new { c = db.Campus });
        Dictionary<string, string>? preview = null;
        // The preview uses the first student in table order, with that student's real data and
        // photo.
        if (students.Count > 0)
        {
            preview = await DataForAsync(students[0].Id);
            preview["photo"] = (await new StudentPhotos(db).DataUriAsync(students[0].Id))!;
        }

        var recent = (await db.QueryAsync<(DateTime at, string details, string? name)>(
            "SELECT a.created_at, a.details::text AS details, u.name FROM audit_log a LEFT JOIN users u ON u.id = a.user_id\n" +
            "WHERE a.action = 'id_card.issued' AND a.campus_id = @c ORDER BY a.created_at DESC LIMIT 5", new { c = db.Campus }))
            .Select(a => new RecentIssue(Utc(a.at)!.Value, System.Text.Json.Nodes.JsonNode.Parse(a.details)?["cards"]?.GetValue<int>() ?? 0, a.name!)).ToList();

        return new Page(sections, chosen, students,
            layoutText is null ? IdCardLayouts.Default() : System.Text.Json.Nodes.JsonNode.Parse(layoutText)!.AsObject(),
            preview, await new Snapshots(db).BrandingAsync(),
            PublicLinks.CloudUrl.TrimEnd('/') + "/verify/card/preview",
            CanIssue: await Auth.CanAsync("students.edit"), CanDesign: await Auth.CanAsync("settings.manage"), recent);
    }

    /// <summary>What Design needs: the design, a sample student, and the tokens.</summary>
    public sealed record Token(string Key, string Label);

    public sealed record Designer(Design Design,
        IReadOnlyList<IdCardLayouts.Preset> Presets, IReadOnlyList<Token> Tokens,
        Dictionary<string, string> Sample, JsonObject Branding, string SampleVerifyUrl);

    /// <summary>
    /// This reads the design through DesignAsync, so it needs the same settings.manage permission.
    /// </summary>
    public async Task<Designer> DesignerAsync()
    {
        var design = await DesignAsync();
        // The sample is the active student with the lowest admission number; a campus with no
        // active students gets the built-in example instead.
        var first = await db.ScalarAsync<Guid?>(
            "SELECT id FROM students WHERE campus_id = @c AND status = 'active' ORDER BY admission_no LIMIT 1",
            new { c = db.Campus });
        var sample = first is { } sid
            ? await DataForAsync(sid)
            : new Dictionary<string, string> { ["name"] = "Ayesha Khan", ["name_ur"] = "عائشہ خان",
                ["father_name"] = "Imran Khan", ["class"] = "Class 5 A", ["roll_no"] = "01", ["admission_no"] = "A-00001",
                ["session"] = "2026-27", ["valid_until"] = "31 Mar 2027", ["dob"] = "12 Jan 2016",
                ["guardian_phone"] = "0300-1234567", ["family_code"] = "F-00001", ["photo"] = null! };
        // The example data keeps a null photo; only a real student gets a photo looked up.
        if (first is { } id) sample["photo"] = (await new StudentPhotos(db).DataUriAsync(id))!;

        return new Designer(design, IdCardLayouts.Presets(),
            IdCardLayouts.Tokens.Select(t => new Token(t.Token, t.Label)).ToList(), sample,
            await new Snapshots(db).BrandingAsync(),
            PublicLinks.CloudUrl.TrimEnd('/') + "/verify/card/sample");
    }

    // ---- page helpers ---------------------------------------------------------------

    private static string Day(DateOnly d) => d.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Timestamps read back are treated as UTC, whatever Kind the reader gave them.
    /// </summary>
    private static DateTimeOffset? Utc(DateTime? at) => at is { } a ? new DateTimeOffset(DateTime.SpecifyKind(a, DateTimeKind.Utc)) : null;
}
