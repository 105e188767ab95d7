using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DraraRix.Core.Data;

namespace DraraRix.Core.Access;

/// <summary>
/// One person's left-menu layout, owned by them.
///
/// It hides chrome and nothing else: every endpoint behind a page still
/// asks RequirePerm for itself. What this account has is what guards, stated
/// anyway, because a guard a form can forget is not a guard.
/// </summary>
public sealed partial class MenuPreferences(CampusSession db)
{
    /// <summary>
    /// The key column value for this preference in user_preferences.
    /// </summary>
    public const string Key = "menu";

    /// <summary>Far above any real layout; far below what a row should cost.</summary>
    public const int MaxBytes = 32 * 1024;
    /// <summary>
    /// Caps apply in order of appearance: extra groups or items past a cap are dropped, not
    /// rejected.
    /// </summary>
    public const int MaxGroups = 40;
    public const int MaxItemsPerGroup = 200;
    /// <summary>Across groups and the two lists, so one save cannot enumerate the tree.</summary>
    public const int MaxItems = 400;

    /// <summary>
    /// Group keys: a lowercase letter then up to 31 of a-z, 0-9, _ or -, at most 32 characters.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9_-]{0,31}$")] private static partial Regex GroupKey();
    /// <summary>
    /// Item ids also allow dots and run to 80 characters.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9._-]{0,79}$")] private static partial Regex ItemId();

    /// <summary>The saved layout, or null for this account's first visit.</summary>
    public async Task<JsonObject> GetAsync()
    {
        // Read by user and key only; the tenant comes into the upsert key, not this filter.
        var raw = await db.FirstOrDefaultAsync<string>(
            "SELECT value::text FROM user_preferences WHERE user_id = @u AND key = @k",
            new { u = db.UserId, k = Key });
        // Stored JSON that is not an object reads as null, the same as no saved layout.
        return raw is null ? null : JsonNode.Parse(raw) as JsonObject;
    }

    /// <summary>
    /// One upsert per account. Replaced wholesale: the editor always holds
    /// the whole layout, and "merge" would only ever resurrect something the
    /// person had already put away.
    /// </summary>
    public async Task<JsonObject> SaveAsync(JsonElement? layout)
    {
        // Sanitizing before the sign-in check means a bad layout reports 422 even when
        // unauthenticated.
        var clean = Sanitize(layout);
        var user = db.UserId ?? throw new DomainError("unauthenticated", "Sign in first.", 401);
        // The conflict target includes the tenant, so one user gets one menu row per tenant.
        await db.InTransactionAsync(async () => await db.ExecuteAsync(
            """
            INSERT INTO user_preferences (id, tenant_id, user_id, key, value, created_at, updated_at)
            VALUES (@id, @t, @u, @k, @v::jsonb, now(), now())
            ON CONFLICT (tenant_id, user_id, key) DO UPDATE SET value = EXCLUDED.value, updated_at = EXCLUDED.updated_at
            """,
            new { id = Guid.CreateVersion7(), t = db.Tenant, u = user, k = Key, v = clean.ToJsonString() }),
            IsolationLevel.ReadCommitted);
        return clean;
    }

    public Task ResetAsync() => db.InTransactionAsync(
        async () => await db.ExecuteAsync("DELETE FROM user_preferences WHERE user_id = @u AND key = @k",
            new { u = db.UserId, k = Key }),
        IsolationLevel.ReadCommitted);

    /// <summary>Validates shape, de-duplicates, and caps. Static so the rules are testable without a database.</summary>
    public static JsonObject Sanitize(JsonElement? layout)
    {
        // Only version 1 is accepted; a missing, non-integer or other v is rejected outright, and
        // the size limit counts characters of the raw text.
        if (layout is not { ValueKind: JsonValueKind.Object } o
            || o.GetRawText().Length > MaxBytes
            || !o.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number
            || !v.TryGetInt32(out var ver) || ver != 1)
            throw new DomainError("validation_failed", "The layout is not valid.", 422);

        // The shape of each field too: a request that is not {v:1, ...}
        // must not come back dressed as a layout another save could have written.
        foreach (var (name, kind) in new[] {
            ("groups", JsonValueKind.Array), ("hidden", JsonValueKind.Array),
            ("favourites", JsonValueKind.Array), ("collapsed", JsonValueKind.Object) })
            if (o.TryGetProperty(name, out var field)
                && field.ValueKind != JsonValueKind.Null && field.ValueKind != kind)
                throw new DomainError("validation_failed", "The layout is not valid.", 422);

        // GetProperty throws outside Object, and an element that is not an
        // object has no "key"/"items" to read; a null in "groups" is the
        // same shape of mistake and would throw past ValueKind != Object.
        var groups = new JsonArray();
        // Group keys are unique across the layout; a later repeat of a key is dropped whole.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        // Items are unique across all groups, so an id stays in the first group that lists it.
        var items = new HashSet<string>(StringComparer.Ordinal);
        if (o.TryGetProperty("groups", out var gs) && gs.ValueKind == JsonValueKind.Array)
            foreach (var g in gs.EnumerateArray())
            {
                // Skipped malformed groups do not count toward MaxGroups.
                if (groups.Count >= MaxGroups) break;
                if (g.ValueKind != JsonValueKind.Object || !g.TryGetProperty("key", out var gk)
                    || gk.ValueKind != JsonValueKind.String) continue;
                var key = gk.GetString();
                // "favourites" is the least-dismissable bucket; a row that
                // carried the same key would shadow it after a round trip.
                if (!GroupKey().IsMatch(key) || key == "favourites" || !keys.Add(key)) continue;
                var its = new JsonArray();
                if (g.TryGetProperty("items", out var gi) && gi.ValueKind == JsonValueKind.Array)
                    foreach (var id in Ids(gi))
                    {
                        // Both the per-group and the overall item cap apply; once MaxItems is
                        // reached, later groups are kept but empty.
                        if (its.Count >= MaxItemsPerGroup || items.Count >= MaxItems) break;
                        if (items.Add(id)) its.Add(id);
                    }
                groups.Add(new JsonObject { ["key"] = key, ["items"] = its });
            }

        var collapsed = new JsonObject();
        if (o.TryGetProperty("collapsed", out var co) && co.ValueKind == JsonValueKind.Object)
            foreach (var p in co.EnumerateObject())
            {
                // Count > MaxGroups admits one entry past the group cap, 41 in all.
                if (collapsed.Count > MaxGroups) break;
                if (GroupKey().IsMatch(p.Name) && p.Value.ValueKind is JsonValueKind.True or JsonValueKind.False
                    && !collapsed.ContainsKey(p.Name))
                    collapsed[p.Name] = p.Value.GetBoolean();
            }

        // Hidden and favourites are capped separately from groups, so an id may appear in a group
        // and in either list.
        return new JsonObject
        {
            ["v"] = 1,
            ["groups"] = groups,
            ["hidden"] = List(o, "hidden"),
            ["favourites"] = List(o, "favourites"),
            ["collapsed"] = collapsed,
        };
    }

    private static JsonArray List(JsonElement o, string name)
    {
        var out_ = new JsonArray();
        // Missing or wrongly-typed lists become empty arrays, so the saved layout always has all
        // five fields.
        if (!o.TryGetProperty(name, out var a) || a.ValueKind != JsonValueKind.Array) return out_;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in Ids(a))
        {
            if (out_.Count >= MaxItems) break;
            if (seen.Add(id)) out_.Add(id);
        }
        return out_;
    }

    /// <summary>Only well-formed menu ids, kept in the order they were given.</summary>
    private static IEnumerable<string> Ids(JsonElement array) =>
        array.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString())
            .Where(s => ItemId().IsMatch(s));
}
