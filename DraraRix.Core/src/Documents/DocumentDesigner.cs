/*
 * Edits, publishes and previews the per-kind layouts of printed documents, and reads and saves the
 * school's branding. Each layout is a JSON object built from the static Kinds catalogue.
 * CurrentAsync picks what the editor shows, and SaveDraftAsync merges an edit into that and hands
 * it to StoreDraftAsync, which keeps at most one draft row per kind by updating it in place.
 * PublishAsync then promotes that draft. Every public entry point that touches the database checks
 * "settings.manage", and the branding methods work on the tenant's settings JSON and the session's
 * campus row.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraraRix.Core.Access;
using DraraRix.Core.Data;

namespace DraraRix.Core.Documents;

/// <summary>
/// How each printed document is laid out, one kind at a time: the copies it prints, the pieces it
/// shows, its page and its own texts. A design is kept in document_templates like the ID card's
/// (tenant-wide, campus_id NULL): an edit is a draft, publishing archives the live one, and with
/// no row at all the built-in layout stands. The school's name, colour and logo live in the
/// tenant's settings under "branding"; the campus address and phone on the campus.
/// </summary>
public sealed class DocumentDesigner(CampusSession db)
{
    /// <summary>
    /// A fresh Authorizer on every access, bound to the same session, so permission checks always
    /// see the current user and tenant.
    /// </summary>
    private Authorizer Auth => new(db);

    public sealed record Option(string Key, string Label);

    public sealed record Copy(string Key, string Label);

    /// <summary>One document kind: its names, the show options, the copies, and the page it prints on.</summary>
    public sealed record Kind(string Key, string Name, string Icon, IReadOnlyList<Option> Options,
        IReadOnlyList<Copy> Copies, string[] Papers, string[] Orientations, int[] PerSheet, string[] Signatures);

    /// <summary>The flags every document offers on top of its own.</summary>
    private static readonly Option[] Common =
    [
        new("school_address", "School address in the header"), new("school_phone", "School phone number in the header"),
        new("signatures", "Signature lines"), new("footer_note", "Document number and “DraraRix” footer line"),
    ];

    /// <summary>
    /// Puts the kind's own flags first and the shared ones after, so every kind's Options ends with
    /// the same four keys in the order of Common.
    /// </summary>
    private static IReadOnlyList<Option> With(params Option[] own) => [.. own, .. Common];

    /// <summary>The kinds a school can design. The first paper, orientation and count are the defaults.</summary>
    public static readonly IReadOnlyList<Kind> Kinds =
    [
        new("bank_challan", "Bank challan", "building-bank",
            With(new("fee_rows", "Fee lines"), new("late_fee", "Late fee after the due date"),
                new("bank_details", "Bank account details"), new("instructions", "Instructions")),
            [new("bank", "Bank copy"), new("school", "School copy"), new("student", "Student copy")],
            ["A4", "Legal", "Letter"], ["landscape", "portrait"], [3, 1, 2], ["Depositor", "Bank officer & stamp"]),
        new("cash_receipt", "Cash receipt", "receipt",
            With(new("fee_rows", "Fee lines"), new("balance_after", "Balance after this payment")),
            [new("student", "Student copy"), new("office", "Office copy")],
            ["A4", "A5", "Letter", "80mm", "58mm"], ["portrait", "landscape"], [2, 1, 4], ["Paid by", "Cashier"]),
        new("result_card", "Result card", "certificate", With(new Option("grade_scale", "Grade scale")),
            [new("student", "Result card")],
            ["A4", "A5", "Letter", "Legal"], ["portrait"], [1], ["Class teacher", "Principal", "Parent / guardian"]),
        new("admit_card", "Admit card", "id-badge",
            With(new("photo", "Photo"), new("urdu_names", "Names in Urdu"), new("rules", "Exam rules")),
            [new("student", "Admit card")],
            ["A4", "Letter", "Legal"], ["portrait", "landscape"], [2, 1, 4], ["Student", "Class teacher", "Exam controller"]),
        new("payslip", "Payslip", "cash", With(new Option("amount_in_words", "Amount in words")),
            [new("employee", "Payslip")],
            ["A4", "A5", "Letter"], ["portrait", "landscape"], [2, 1], ["Employee", "Accounts", "Principal / Owner"]),
        new("admission_form", "Admission form", "forms",
            With(new("photo", "Photo"), new("urdu_names", "Names in Urdu"), new("guardians", "Guardians"),
                new("fees", "Fees"), new("rights", "Guardian rights"), new("office_box", "Office use box"),
                new("declaration", "Declaration"), new("checklist", "Documents checklist"), new("fields", "Extra fields")),
            [new("office", "Office copy"), new("guardian", "Guardian copy")],
            ["A4", "Letter", "Legal"], ["portrait"], [1], ["Parent / guardian", "Admission officer", "Principal"]),
    ];

    /// <summary>
    /// Unknown keys become a 404 DomainError. Most methods call this first, so a bad kind fails
    /// before any permission check or query.
    /// </summary>
    public static Kind KindOf(string kind) => Kinds.FirstOrDefault(k => k.Key == kind)
        ?? throw new DomainError("not_found", "There is no such document to design.", 404);

    /// <summary>
    /// Fixed choice lists shared by every kind. Pick ignores any value outside them rather than
    /// failing.
    /// </summary>
    private static readonly string[] Margins = ["narrow", "normal", "wide"], FontSizes = ["small", "normal", "large"],
        Headers = ["logo_left", "centred", "none"], Styles = ["standard", "primary", "board"];

    /// <summary>The built-in layout of a kind: every copy, every piece shown, the first page choices.</summary>
    public static JsonObject Default(string kind)
    {
        // Throws for an unknown kind, so every later index into Papers, Orientations and PerSheet
        // is on a real catalogue entry.
        var k = KindOf(kind);
        // Every flag in "show" starts true and every copy starts with an empty Urdu label. For a
        // cash receipt, paper is "A4", orientation "portrait" and per_sheet 2.
        var layout = new JsonObject
        {
            ["schema"] = 2, ["paper"] = k.Papers[0], ["orientation"] = k.Orientations[0], ["per_sheet"] = k.PerSheet[0],
            ["margins"] = "normal", ["font_size"] = "normal", ["header"] = "logo_left", ["footer_text"] = "",
            ["signatures"] = new JsonArray([.. k.Signatures.Select(s => (JsonNode)s)]),
            ["show"] = new JsonObject(k.Options.Select(o => KeyValuePair.Create(o.Key, (JsonNode?)true))),
            ["copies"] = new JsonArray([.. k.Copies.Select(c => (JsonNode)new JsonObject { ["key"] = c.Key, ["label"] = c.Label, ["label_ur"] = "" })]),
        };
        // Keys only some kinds carry. SaveDraftAsync treats a key's presence as the sign that the
        // kind takes that setting.
        if (kind is "bank_challan" or "admission_form") layout["instructions"] = "";
        if (kind == "result_card") layout["style"] = "standard";
        if (kind == "admission_form") { layout["checklist"] = new JsonArray(); layout["fields"] = new JsonArray(); }
        return layout;
    }

    // ---- the designs --------------------------------------------------------------------

    private sealed class TemplateRow
    {
        /// <summary>
        /// Lower-case names match the selected column names, which Dapper maps onto these
        /// properties.
        /// </summary>
        public Guid id { get; set; }
        public string status { get; set; } = "";
        /// <summary>
        /// The query casts jsonb to text, so the layout arrives as a JSON string that callers
        /// parse.
        /// </summary>
        public string layout { get; set; } = "{}";
        public int version { get; set; }
    }

    /// <summary>
    /// Only tenant-wide rows (campus_id NULL) count. Of several rows with one status, the highest
    /// version wins. With forUpdate the row is locked until the surrounding transaction ends, so
    /// this must then run inside InTransactionAsync.
    /// </summary>
    private Task<TemplateRow?> TemplateAsync(string kind, string status, bool forUpdate = false) =>
        db.FirstOrDefaultAsync<TemplateRow>(
            "SELECT id, version, status, layout::text AS layout FROM document_templates\n" +
            "WHERE kind = @kind AND campus_id IS NULL AND status = @status ORDER BY version DESC LIMIT 1 " +
            (forUpdate ? "FOR UPDATE" : ""), new { kind, status });

    /// <summary>
    /// Default travels beside Layout so the editor can compare a design against the built-in one.
    /// PublishedVersion is null while nothing is live.
    /// </summary>
    public sealed record State(JsonObject Layout, string Status, int? PublishedVersion, JsonObject Default);

    public sealed record Draft(int Version, string Status, JsonObject Layout);

    /// <summary>What the editor opens: the draft, else what is live, else the built-in layout.</summary>
    public async Task<State> CurrentAsync(string kind)
    {
        // Validates the kind before the permission check, so a bad kind gives not_found even
        // without the permission.
        KindOf(kind);
        await Auth.RequireAsync("settings.manage");
        var draft = await TemplateAsync(kind, "draft");
        var published = await TemplateAsync(kind, "published");
        // A draft wins over the live design. Status becomes "draft", "published" or "default".
        var chosen = draft ?? published;
        return new State(chosen is null ? Default(kind) : JsonNode.Parse(chosen.layout)!.AsObject(),
            chosen?.status ?? "default", published?.version, Default(kind));
    }

    public sealed record CopyInput(bool? Enabled, string? Label, string? LabelUr);

    /// <summary>One edit. A null part keeps what the design holds.</summary>
    public sealed record DraftInput(
        Dictionary<string, CopyInput>? Copies, Dictionary<string, bool>? Show, string? Instructions, string? Style,
        string? Paper, string? Orientation, int? PerSheet, string? Margins, string? FontSize,
        string? Header, string? FooterText, List<string>? Signatures, Dictionary<string, string>? Lists);

    /// <summary>
    /// Saves the edit as the kind's draft, on top of the design being edited. Values a kind does not
    /// offer keep the design's own; the bank's copy of a challan and a kind's only copy always print.
    /// </summary>
    public async Task<Draft> SaveDraftAsync(string kind, DraftInput input)
    {
        var k = KindOf(kind);
        // The base is whatever CurrentAsync chose, and that call also performs the permission
        // check.
        var layout = (await CurrentAsync(kind)).Layout;
        var defaults = Default(kind);
        // A stored layout missing a key, e.g. one saved before a setting existed, gets the
        // built-in value. DeepClone is needed because a node can belong to only one parent.
        foreach (var (key, value) in defaults)
            if (!layout.ContainsKey(key)) layout[key] = value?.DeepClone();

        if (input.Copies is not null)
        {
            // The stored copies indexed by key, so labels the input leaves out can be carried
            // over.
            var before = layout["copies"]!.AsArray().OfType<JsonObject>().ToDictionary(c => (string?)c["key"] ?? "");
            var copies = new JsonArray();
            // Copies are rebuilt in the catalogue's order, whatever order the input or the stored
            // layout had.
            foreach (var c in k.Copies)
            {
                var given = input.Copies.GetValueOrDefault(c.Key);
                // A kind with a single copy, and the bank copy of a challan, cannot be switched
                // off; Enabled false on them is ignored.
                var locked = k.Copies.Count == 1 || (kind == "bank_challan" && c.Key == "bank");
                // No entry in the input keeps the copy only if the design already had it. An entry
                // drops it only when Enabled is false and it is not locked. E.g. for a challan,
                // {bank: off, school: off} drops only the school copy, and the student copy stays
                // if it was there.
                if (given is null ? !before.ContainsKey(c.Key) : given.Enabled == false && !locked) continue;
                // A copy re-enabled after being dropped has no old entry, so its label falls back
                // to the catalogue's.
                var old = before.GetValueOrDefault(c.Key);
                copies.Add(new JsonObject
                {
                    ["key"] = c.Key,
                    ["label"] = Cut(given?.Label?.Trim() is { Length: > 0 } l ? l : (string?)old?["label"] ?? c.Label, 40),
                    ["label_ur"] = Cut(given?.LabelUr?.Trim() ?? (string?)old?["label_ur"] ?? "", 40),
                });
            }
            layout["copies"] = copies;
        }
        if (input.Show is not null)
        {
            // Only the kind's own option keys are written; other keys in the input are ignored.
            var show = layout["show"] as JsonObject ?? new JsonObject();
            foreach (var o in k.Options)
                if (input.Show.TryGetValue(o.Key, out var on)) show[o.Key] = on;
            layout["show"] = show;
        }
        // Applies only when the layout has an instructions key, so a kind without one cannot gain
        // it through an edit.
        if (input.Instructions is not null && layout.ContainsKey("instructions"))
            layout["instructions"] = Cut(input.Instructions.Trim(), 1000);
        // An unknown style is silently ignored, like the other choices.
        if (input.Style is not null && kind == "result_card" && Styles.Contains(input.Style)) layout["style"] = input.Style;
        if (input.Lists is not null && kind == "admission_form")
            foreach (var (key, text) in input.Lists)
                if (key is "checklist" or "fields")
                    layout[key] = new JsonArray([.. text.Split('\n').Select(i => Cut(i.Trim(), 80)).Where(i => i.Length > 0).Take(12)
                        .Select(i => (JsonNode)i)]);

        // Each choice must be one the kind offers. A paper a kind does not list leaves the stored
        // one in place, with no error.
        Pick(layout, "paper", input.Paper, k.Papers);
        Pick(layout, "orientation", input.Orientation, k.Orientations);
        // Per-sheet counts follow the same rule, checked against the kind's own list.
        if (input.PerSheet is { } n && k.PerSheet.Contains(n)) layout["per_sheet"] = n;
        Pick(layout, "margins", input.Margins, Margins);
        Pick(layout, "font_size", input.FontSize, FontSizes);
        Pick(layout, "header", input.Header, Headers);
        // An empty or blank string clears the footer text; null leaves it as stored.
        if (input.FooterText is not null) layout["footer_text"] = Cut(input.FooterText.Trim(), 200);
        if (input.Signatures is not null)
        {
            // The number of signature lines stays what the design already has; extra input entries
            // are dropped.
            var names = layout["signatures"]!.AsArray().Select(x => (string?)x ?? "").ToList();
            // Position by position, a blank or missing entry keeps the existing name. ["Paid
            // by","Cashier"] with input ["", "Accountant", "X"] becomes ["Paid by","Accountant"].
            layout["signatures"] = new JsonArray([.. names.Select((name, i) =>
                (JsonNode)Cut(i < input.Signatures.Count && input.Signatures[i]?.Trim() is { Length: > 0 } s ? s : name, 40))]);
        }
        // A thermal roll prints one slip at a time, upright.
        if ((string?)layout["paper"] is "80mm" or "58mm") { layout["orientation"] = "portrait"; layout["per_sheet"] = 1; }
        // Marks the merged layout with the current schema, whatever the stored one said.
        layout["schema"] = 2;

        // Stores the merge, so an edit never changes the live design until PublishAsync.
        return await StoreDraftAsync(kind, k.Name, layout);
    }

    /// <summary>
    /// Checks the permission again because ResetAsync reaches here without going through
    /// CurrentAsync.
    /// </summary>
    private async Task<Draft> StoreDraftAsync(string kind, string name, JsonObject layout)
    {
        await Auth.RequireAsync("settings.manage");
        return await db.InTransactionAsync(async () =>
        {
            // The lock keeps a concurrent publish or save from changing this draft row between the
            // read and the update.
            var draft = await TemplateAsync(kind, "draft", forUpdate: true);
            if (draft is not null)
            {
                // An existing draft is overwritten in place and keeps its version number.
                await db.ExecuteAsync("UPDATE document_templates SET layout = @l::jsonb, updated_at = now() WHERE id = @id",
                    new { l = layout.ToJsonString(), id = draft.id });
                return new Draft(draft.version, "draft", layout);
            }
            // Versions never repeat within a kind: a new draft follows every row, archived ones too.
            var version = (await db.ScalarAsync<int?>(
                "SELECT max(version) FROM document_templates WHERE kind = @kind AND campus_id IS NULL", new { kind })) ?? 0;
            // The new row gets a time-ordered Version 7 Guid and the version after the kind's
            // highest.
            await db.ExecuteAsync(
                "INSERT INTO document_templates (id, tenant_id, campus_id, kind, name, status, version, layout, created_at, updated_at)\n" +
                "VALUES (@id, @t, NULL, @kind, @name, 'draft', @v, @l::jsonb, now(), now())",
                new { id = Guid.CreateVersion7(), t = db.Tenant, kind, name, v = version + 1, l = layout.ToJsonString() });
            // E.g. with versions 1 (archived) and 2 (published) stored, the new draft is version
            // 3.
            return new Draft(version + 1, "draft", layout);
        });
    }

    /// <summary>Makes the draft the live design. Documents already issued keep the layout they froze.</summary>
    public async Task<int> PublishAsync(string kind)
    {
        // Checks the kind, then the permission, before anything is read.
        KindOf(kind);
        await Auth.RequireAsync("settings.manage");
        return await db.InTransactionAsync(async () =>
        {
            // Locks the draft row so it cannot be discarded or rewritten while it is promoted.
            var draft = await TemplateAsync(kind, "draft", forUpdate: true)
                ?? throw new DomainError("nothing_to_publish", "There is no unpublished design. Make a change first.");
            // Archiving runs before promoting. Done the other way round, this statement would also
            // catch the row just published.
            await db.ExecuteAsync(
                "UPDATE document_templates SET status = 'archived', updated_at = now() WHERE kind = @kind AND campus_id IS NULL AND status = 'published'",
                new { kind });
            // Records who published and when on the promoted row itself.
            await db.ExecuteAsync(
                "UPDATE document_templates SET status = 'published', published_by = @u, published_at = now(), updated_at = now() WHERE id = @id",
                new { u = db.UserId, id = draft.id });
            // Audits inside the same transaction, so the record and the status change commit
            // together.
            await new Audit(db).RecordAsync("document.template_published", "document_template", draft.id,
                null, new { kind, version = draft.version });
            // The caller gets the version that is now live.
            return draft.version;
        });
    }

    /// <summary>Drops the draft; the live design (or the built-in one) is what the editor shows again.</summary>
    public async Task DiscardAsync(string kind)
    {
        // Validates the kind and the permission before deleting.
        KindOf(kind);
        await Auth.RequireAsync("settings.manage");
        // Removes every draft row of the kind; with none, nothing changes and no error is raised.
        await db.InTransactionAsync(() => db.ExecuteAsync(
            "DELETE FROM document_templates WHERE kind = @kind AND campus_id IS NULL AND status = 'draft'", new { kind }));
    }

    /// <summary>The built-in layout becomes the draft; nothing changes for new documents until it is published.</summary>
    public Task<Draft> ResetAsync(string kind) => StoreDraftAsync(kind, KindOf(kind).Name, Default(kind));

    /// <summary>
    /// Layout is the design under edit; Data and Branding come from the stored document as it was
    /// issued.
    /// </summary>
    public sealed record Preview(Guid Id, string Kind, string SubjectType, Guid SubjectId, DateTimeOffset CreatedAt,
        string Sha256, JsonElement Layout, JsonElement Data, JsonElement Branding);

    /// <summary>The campus's latest real document of the kind, drawn with the design being edited; null when none was issued.</summary>
    public async Task<Preview?> PreviewAsync(string kind)
    {
        // Uses the draft when there is one, so the preview shows unpublished changes; this call
        // also checks the permission.
        var state = await CurrentAsync(kind);
        // Unlike the designs, which are tenant-wide, the sample document is taken from the
        // session's own campus.
        var doc = await db.FirstOrDefaultAsync<(Guid id, string subject_type, Guid subject_id, string data, string branding, DateTime created_at, string sha256)>(
            "SELECT id, subject_type, subject_id, data::text, branding::text, created_at, sha256 FROM document_snapshots\n" +
            "WHERE kind = @kind AND campus_id = @c ORDER BY created_at DESC LIMIT 1", new { kind, c = db.Campus });
        // With no matching row Dapper gives the default tuple, whose id is Guid.Empty; that is
        // read as nothing issued.
        if (doc.id == Guid.Empty) return null;
        // created_at is labelled UTC before it becomes a DateTimeOffset.
        return new Preview(doc.id, kind, doc.subject_type, doc.subject_id,
            new DateTimeOffset(DateTime.SpecifyKind(doc.created_at, DateTimeKind.Utc)), doc.sha256,
            JsonSerializer.SerializeToElement(state.Layout), JsonDocument.Parse(doc.data).RootElement,
            JsonDocument.Parse(doc.branding).RootElement);
    }

    // ---- branding -----------------------------------------------------------------------

    public sealed record Branding(string? SchoolName, string? SchoolNameUr, string? CampusName, string? CampusAddress,
        string? CampusPhone, string? PrimaryColor, string? LogoDataUri, string? LogoSha256);

    /// <summary>
    /// Nulls and blanks mean "keep the stored value"; no logo is carried here.
    /// </summary>
    public sealed record BrandingInput(string? SchoolName, string? SchoolNameUr, string? PrimaryColor,
        string? CampusAddress, string? CampusPhone);

    /// <summary>
    /// The LEFT JOIN keeps the tenant row when the session's campus has no row, leaving the three
    /// campus fields null.
    /// </summary>
    private async Task<(string name, JsonObject settings, string? campus, string? address, string? phone)> ReadAsync()
    {
        var row = await db.FirstOrDefaultAsync<(string name, string? settings, string? campus, string? address, string? phone)>(
            "SELECT t.name, t.settings::text, c.name, c.address, c.phone FROM tenants t LEFT JOIN campuses c ON c.id = @c WHERE t.id = @t",
            new { t = db.Tenant, c = db.Campus });
        // Null or non-object settings become an empty object, so callers can index "branding"
        // without checks.
        return (row.name, JsonNode.Parse(row.settings ?? "{}") as JsonObject ?? new JsonObject(), row.campus, row.address, row.phone);
    }

    /// <summary>
    /// Combines the tenant's branding settings with the session campus's name, address and phone.
    /// </summary>
    public async Task<Branding> BrandingAsync()
    {
        var (name, settings, campus, address, phone) = await ReadAsync();
        // A missing or malformed "branding" node reads as empty, so every field falls back to
        // null.
        var b = settings["branding"] as JsonObject ?? new JsonObject();
        // A stored display name overrides the tenant's own name.
        return new Branding((string?)b["display_name"] ?? name, (string?)b["name_ur"], campus, address, phone,
            (string?)b["primary_color"], (string?)b["logo"], (string?)b["logo_sha256"]);
    }

    /// <summary>
    /// Saves what was given; a blank field keeps the stored value. The logo must be a PNG, JPEG or
    /// WebP image and is kept as a data URI with its sha256.
    /// </summary>
    public async Task SaveBrandingAsync(BrandingInput input, byte[]? logo, bool removeLogo)
    {
        // Checks the permission before any validation.
        await Auth.RequireAsync("settings.manage");
        // A blank colour counts as not given, and a non-blank one must match #RRGGBB exactly.
        var color = Trim(input.PrimaryColor);
        if (color is not null && !System.Text.RegularExpressions.Regex.IsMatch(color, "^#[0-9A-Fa-f]{6}$"))
            throw new DomainError("validation_failed", "Pick the colour as #RRGGBB.", 422);
        // The file's first bytes decide the MIME type. A WebP file must be longer than 12 bytes,
        // with "RIFF" at the start and "WEBP" at byte 8. Anything else fails here, before the
        // transaction opens, so nothing is written.
        string? mime = logo is null ? null
            : logo.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47 }) ? "image/png"
            : logo.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }) ? "image/jpeg"
            : logo.Length > 12 && logo.AsSpan(0, 4).SequenceEqual("RIFF"u8) && logo.AsSpan(8, 4).SequenceEqual("WEBP"u8) ? "image/webp"
            : throw new DomainError("logo_unreadable", "That file is not a PNG, JPEG or WebP image.", 422);

        // Settings are read again inside the transaction, so keys saved elsewhere meanwhile are
        // kept when the whole object is written back.
        await db.InTransactionAsync(async () =>
        {
            var (_, settings, _, _, _) = await ReadAsync();
            var b = settings["branding"] as JsonObject ?? new JsonObject();
            // Names are trimmed and cut to 120 characters; blank input keeps the stored value.
            if (Trim(input.SchoolName) is { } n) b["display_name"] = Cut(n, 120);
            if (Trim(input.SchoolNameUr) is { } u) b["name_ur"] = Cut(u, 120);
            if (color is not null) b["primary_color"] = color;
            // Removal runs before the new logo is applied, so when both are given the new logo
            // stays.
            if (removeLogo) { b.Remove("logo"); b.Remove("logo_sha256"); }
            if (logo is not null)
            {
                b["logo"] = $"data:{mime};base64,{Convert.ToBase64String(logo)}";
                // The hash is of the raw file bytes, written as lower-case hex.
                b["logo_sha256"] = Convert.ToHexStringLower(SHA256.HashData(logo));
            }
            settings["branding"] = b;
            await db.ExecuteAsync("UPDATE tenants SET settings = @s::jsonb, updated_at = now() WHERE id = @t",
                new { s = settings.ToJsonString(), t = db.Tenant });
            // The campus row is updated only if an address or phone was given; coalesce keeps
            // whichever of the two is null.
            if (Trim(input.CampusAddress) is not null || Trim(input.CampusPhone) is not null)
                await db.ExecuteAsync(
                    "UPDATE campuses SET address = coalesce(@a, address), phone = coalesce(@p, phone), updated_at = now() WHERE id = @c",
                    new { a = Trim(input.CampusAddress), p = Trim(input.CampusPhone), c = db.Campus });
            // An audit entry is recorded on every save, even one that changed nothing.
            await new Audit(db).RecordAsync("settings.branding_saved", "campus", db.Campus);
        });
    }

    /// <summary>
    /// Writes only an allowed value; null or unknown values leave the field untouched.
    /// </summary>
    private static void Pick(JsonObject layout, string field, string? value, string[] allowed)
    {
        if (value is not null && allowed.Contains(value)) layout[field] = value;
    }

    /// <summary>
    /// Whitespace-only counts as absent: "  " gives null and " Main St " gives "Main St".
    /// </summary>
    private static string? Trim(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Truncates by UTF-16 length: Cut("abcdef", 4) is "abcd", and shorter strings are returned
    /// unchanged.
    /// </summary>
    private static string Cut(string s, int max) => s.Length <= max ? s : s[..max];
}
