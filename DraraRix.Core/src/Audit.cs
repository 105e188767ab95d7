using System.Text.Json;
using DraraRix.Core.Data;

namespace DraraRix.Core;

/// <summary>The audit trail. Every change to money, attendance, results, marks. Who, what, why, when.</summary>
public sealed class Audit(CampusSession db)
{
    public Task RecordAsync(string action, string? subjectType = null, Guid? subjectId = null, string? reason = null, object? details = null,
        object? data = null, object? before = null, object? after = null, string? entityType = null)
    {
        // data: is another name for details:, entityType: for subjectType:; before:/after: are kept side by side.
        subjectType ??= entityType;
        details ??= data ?? (before is null && after is null ? null : new { before, after });
        // Never record secrets in the trail itself.
        string json = details is null ? "{}" : JsonSerializer.Serialize(details);
        if (details is not null)
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json) ?? [];
            foreach (var k in dict.Keys.ToList())
                if (Redact.Any(r => string.Equals(r.Replace("_", ""), k.Replace("_", ""), StringComparison.OrdinalIgnoreCase))) dict[k] = JsonSerializer.SerializeToElement("[redacted]");
            json = JsonSerializer.Serialize(dict);
        }

        return db.ExecuteAsync(
            """
            INSERT INTO audit_log (tenant_id, campus_id, user_id, action, subject_type, subject_id, reason, details)
            VALUES (@t, @c, @u, @a, @st, @sid, @r, @d::jsonb)
            """,
            new { t = db.Tenant, c = db.CampusId, u = db.UserId, a = action, st = subjectType, sid = subjectId, r = reason, d = json });
    }

    private static readonly string[] Redact = ["password", "password_confirmation", "token", "secret", "api_key"];
}
