using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraraRix.Core.Data;

namespace DraraRix.Core.Documents;

/// <summary>
/// Issued documents are frozen: the values, the school's branding and the published layout are
/// stored in <c>document_snapshots</c> on the day of issue, hashed, and every print or reprint
/// reads that row. A later edit to a student, a fee or the branding never changes a paper already
/// handed out. Runs in the caller's transaction.
/// </summary>
public sealed class Snapshots(CampusSession db)
{
    /// <summary>One frozen document: its snapshot id and its kind.</summary>
    public sealed record Frozen(Guid Id, string Kind);

    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>Freezes one document of kind <paramref name="document"/> about the record
    /// (<paramref name="type"/>, <paramref name="recordId"/>). The logo rides along only when asked.</summary>
    public async Task<Frozen> FreezeAsync(string document, string type, Guid recordId, object values, bool logo = false)
    {
        var data = JsonSerializer.Serialize(values, Json);
        var branding = (await BrandingAsync(logo)).ToJsonString();
        var template = await db.FirstOrDefaultAsync<TemplateRow>(
            "SELECT version, layout::text FROM document_templates WHERE kind = @k AND status = 'published' AND (campus_id = @c OR campus_id IS NULL)\n" +
            "ORDER BY campus_id NULLS LAST, version DESC LIMIT 1", new { k = document, c = db.Campus });
        // A student card with no published design freezes the default one, as the card page shows it.
        var layout = template?.layout ?? (document == "student_card" ? IdCardLayouts.Default().ToJsonString()
            : DocumentDesigner.Kinds.Any(k => k.Key == document) ? DocumentDesigner.Default(document).ToJsonString() : "{}");
        var id = Guid.CreateVersion7();
        var sha = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(data + "\n" + branding + "\n" + layout)));
        await db.ExecuteAsync(
            "INSERT INTO document_snapshots (id, tenant_id, campus_id, kind, subject_type, subject_id, data, branding, layout, sha256, template_version, created_at)\n" +
            "VALUES (@id, @t, @c, @k, @st, @sid, @d::jsonb, @b::jsonb, @l::jsonb, @sha, @v, now())",
            new { id, t = db.Tenant, c = db.Campus, k = document, st = type, sid = recordId, d = data, b = branding, l = layout, sha, v = template?.version });
        return new Frozen(id, document);
    }

    /// <summary>The school and campus as documents print them: names, address, phone, colour and,
    /// when asked, the logo. The school's own fields are tenants.settings.branding (display_name,
    /// name_ur, primary_color, logo); the campus's are its row.</summary>
    public async Task<JsonObject> BrandingAsync(bool logo = true)
    {
        var r = await db.FirstOrDefaultAsync<BrandingRow>(
            "SELECT t.name AS school, t.settings::text AS settings, c.name AS campus, c.address, c.phone\n" +
            "FROM tenants t LEFT JOIN campuses c ON c.id = @c WHERE t.id = @t", new { t = db.Tenant, c = db.CampusId });
        var b = (r?.settings is { } s ? JsonNode.Parse(s)?["branding"] as JsonObject : null) ?? new JsonObject();
        return new JsonObject
        {
            ["school_name"] = Sync.PhpJson.Str(b, "display_name") is { Length: > 0 } n ? n : r?.school,
            ["school_name_ur"] = b["name_ur"]?.DeepClone(),
            ["campus_name"] = r?.campus,
            ["campus_address"] = r?.address,
            ["campus_phone"] = r?.phone,
            ["primary_color"] = b["primary_color"]?.DeepClone(),
            ["logo"] = logo ? b["logo"]?.DeepClone() : null,
        };
    }

    private sealed class TemplateRow { public int version { get; set; } public string? layout { get; set; } }

    private sealed class BrandingRow
    {
        public string? school { get; set; }
        public string? settings { get; set; }
        public string? campus { get; set; }
        public string? address { get; set; }
        public string? phone { get; set; }
    }
}
