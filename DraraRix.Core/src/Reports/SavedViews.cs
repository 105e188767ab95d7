using System.Data;
using System.Text.Json;
using DraraRix.Core.Data;

namespace DraraRix.Core.Reports;

/// <summary>
/// A view stores a route constant and a whitelisted
/// query map — never a SQL fragment — so a stored view can only ever re-run the
/// canned report behind that route.
/// </summary>
public sealed class SavedViews
{
    /// <summary>Screens that may be saved as views, name → label.</summary>
    public static readonly IReadOnlyDictionary<string, string> Saveable =
        new Dictionary<string, string>
        {
            ["app.reports.collection"]   = "Fee collection",
            ["app.reports.dues"]         = "Fees due & arrears",
            ["app.reports.defaulters"]   = "Defaulters",
            ["app.reports.compare"]      = "Campus comparison",
            ["app.reports.challans"]     = "Challans",
            ["app.reports.subjects"]     = "Subject analysis",
            ["app.reports.teachers"]     = "Teacher load",
            ["app.students"]             = "Students",
        };

    /// <summary>Query keys a report screen actually reads — the whole allow-list.</summary>
    public static readonly IReadOnlyList<string> Params =
    [
        "preset", "from", "to", "campus", "as_of", "family", "section",
        "status", "owes", "sort", "q", "exam", "week", "tab",
    ];

    private CampusSession session;

    public SavedViews(CampusSession db) => session = db;

    /// <summary>One user's own views only — never a tenant-wide list.</summary>
    public async Task<IReadOnlyList<View>> MineAsync() =>
    [
        .. (await session.QueryAsync<Row>(
                "SELECT id, name, route, params::text AS params FROM saved_views " +
                "WHERE user_id = @u ORDER BY name", new { u = session.UserId }))
           .Where(r => Saveable.ContainsKey(r.route))
           .Select(r => new View(r.id, r.name, r.route, Saveable[r.route], Read(r.@params!))),
    ];

    /// <summary>
    /// Save (or update) the caller's view. Re-saving a name overwrites that
    /// saved view. Only the allow-listed query keys are kept, and the encoded
    /// map may not be longer than 2000 characters.
    /// </summary>
    public async Task<View> SaveAsync(
        string route, string name, IReadOnlyDictionary<string, string?>? parameters)
    {
        // Checked before the allow-list so a blank route reports validation_failed rather than
        // not_saveable.
        if (string.IsNullOrWhiteSpace(route))
            throw new DomainError("validation_failed", "The route field is required.", 422);

        // The trimmed name is what gets stored and matched on conflict, so "Dues " and "Dues" are
        // the same view.
        string n = (name ?? "").Trim();
        if (n.Length == 0)
            throw new DomainError("validation_failed", "The name field is required.", 422);
        if ((name ?? "").Length > 80)
            throw new DomainError("validation_failed", "The name field must not be greater than 80 characters.", 422);

        if (!Saveable.ContainsKey(route))
            throw new DomainError("not_saveable", "That screen cannot be saved as a view.", 422);

        // Unknown keys and null values are dropped silently rather than rejected. Key matching is
        // exact and case-sensitive, so "Campus" is not kept.
        var kept = new Dictionary<string, string?>();
        // A null map saves as an empty object "{}".
        foreach (var (key, value) in parameters ?? new Dictionary<string, string?>())
            if (Params.Contains(key) && value is not null) kept[key] = value;

        // The limit applies to the encoded JSON, so quotes and escapes count. {"q":"abc"} is 11
        // characters.
        string json = JsonSerializer.Serialize(kept);
        if (json.Length > 2000)
            throw new DomainError("validation_failed", "The params field must not be greater than 2000 characters.", 422);

        // Re-saving the same name for the same tenant and user updates route and params in place.
        // RETURNING then yields the existing row's id, so the freshly generated id is discarded
        // and created_at keeps its first value.
        Guid id = await session.InTransactionAsync(() => session.ScalarAsync<Guid>(
            """
            INSERT INTO saved_views (id, tenant_id, user_id, route, name, params, created_at, updated_at)
            VALUES (@id, @t, @u, @r, @n, @p::jsonb, now(), now())
            ON CONFLICT (tenant_id, user_id, name) DO UPDATE SET route = EXCLUDED.route, params = EXCLUDED.params, updated_at = EXCLUDED.updated_at
            RETURNING id
            """,
            new { id = Guid.CreateVersion7(), t = session.Tenant, u = session.UserId, r = route, n, p = json }));

        // The view is built from the kept map rather than re-read from the database.
        return new View(id, n, route, Saveable[route], kept);
    }

    /// <summary>Owner-scoped: the user_id predicate means deleting another user's view is a no-op, not an error.</summary>
    public Task DeleteAsync(Guid id) => session.InTransactionAsync(() =>
        session.ExecuteAsync(
            "DELETE FROM saved_views WHERE id = @id AND user_id = @u",
            new { id, u = session.UserId }));

    /// <summary>
    /// Splits a query string into decoded key/value pairs; a repeated key keeps its last value.
    /// </summary>
    public static Dictionary<string, string> ParseQuery(string query)
    {
        var parsed = new Dictionary<string, string>();
        // A null query reads as empty. All leading '?' are removed, and empty segments such as
        // "a=1&&b=2" are skipped.
        foreach (var pair in (query ?? "").TrimStart('?').Split(['&'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first '=' splits; "x=a=b" gives x → "a=b".
            int eq = pair.IndexOf('=');
            // '+' becomes a space before unescaping, so an encoded %2B still decodes to a literal
            // '+'. For example, "a+b%2B" reads as "a b+".
            string key = Uri.UnescapeDataString((eq < 0 ? pair : pair[..eq]).Replace('+', ' '));
            // A key with no '=' maps to an empty string, not null.
            parsed[key] = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
        }
        return parsed;
    }

    /// <summary>
    /// Reads the stored JSON into the flat map the service works with.
    /// A non-object stored value reads as nothing.</summary>
    static Dictionary<string, string> Read(string json)
    {
        var parsed = new Dictionary<string, string>();
        using var doc = JsonDocument.Parse(json);
        // Anything other than an object, such as an array or null, yields an empty map instead of
        // an error.
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return parsed;
        // Non-string values are kept as their raw JSON text, so 5 reads as "5" and true as "true".
        foreach (var prop in doc.RootElement.EnumerateObject())
            parsed[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                ? prop.Value.GetString()!
                : prop.Value.GetRawText();
        return parsed;
    }

    /// <summary>A stored view as written back into the route's query string.</summary>
    public sealed record View(Guid Id, string Name, string Route, string Kind,
                              IReadOnlyDictionary<string, string> Params);

    /// <summary>
    /// Property names match the selected column names so Dapper can map them. params is cast to
    /// text so it arrives as a string.
    /// </summary>
    private sealed class Row
    {
        public Guid id { get; set; }
        public string name { get; set; } = "";
        public string route { get; set; } = "";
        public string @params { get; set; } = "{}";
    }
}
