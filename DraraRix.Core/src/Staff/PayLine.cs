/*
 * Pay lines are kept as a name and amount text with an optional auto key. StaffText holds shared
 * helpers: strict number parsing, trimming and cutting text, invariant date formats, converting
 * pay-line lists to and from JSON, and reading or writing one key of a campus's settings JSON.
 * Lines normalises each amount through Money before building a PayLine, and Json writes the list
 * back.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace DraraRix.Core.Staff;

// Earning / deduction line.
public sealed record PayLine(string name, string amount, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? auto = null)
{
    /// <summary>
    /// Parsed from the stored text through Money.Of on every read, so the text stays the stored
    /// form.
    /// </summary>
    [JsonIgnore] public decimal Amount => Money.Of(amount);
}

public sealed record LineInput(string Name, string Amount);

internal static partial class StaffText
{
    private static readonly System.Globalization.CultureInfo En = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// The regex gate accepts only plain decimal or exponent forms before TryParse, so " 1.5e2 "
    /// gives 150 while "1,000" or "$5" give null.
    /// </summary>
    public static decimal? Number(string? s) =>
        s is not null && NumericRe().IsMatch(s) && decimal.TryParse(s.Trim(), System.Globalization.NumberStyles.Float, En, out var d) ? d : null;

    [System.Text.RegularExpressions.GeneratedRegex(@"^\s*[+-]?(\d+(\.\d*)?|\.\d+)([eE][+-]?\d+)?\s*$")]
    private static partial System.Text.RegularExpressions.Regex NumericRe();

    public static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// A negative n makes the slice throw.
    /// </summary>
    public static string Cut(string s, int n) => s.Length <= n ? s : s[..n];

    public static string Jmy(DateOnly d) => d.ToString("d MMM yyyy", En);
    public static string MonthYear(DateOnly d) => d.ToString("MMMM yyyy", En);
    public static string Ym(DateOnly d) => d.ToString("yyyy-MM", En);
    public static string Days(decimal d) => d.ToString("0.#########", En);

    // JSON array → PayLine list preserving literal amount (after Money.Text) and optional auto key.
    public static List<PayLine> Lines(string? json)
    {
        var list = new List<PayLine>();
        if (string.IsNullOrWhiteSpace(json) || JsonNode.Parse(json) is not JsonArray arr) return list;
        foreach (var node in arr)
        {
            if (node is not JsonObject o) continue;
            // A numeric JSON amount falls back to its JSON text, so 12.5 becomes "12.5". A missing
            // amount becomes "0".
            var amt = o["amount"] is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : "0";
            list.Add(new PayLine(o["name"]?.GetValue<string>() ?? "", Money.Text(Money.Of(amt)), o["auto"] is JsonValue a && a.TryGetValue<string>(out var k) ? k : null));
        }
        return list;
    }

    public static string Json(IEnumerable<PayLine> lines) => JsonSerializer.Serialize(lines.ToList());

    // campus.settings key jsonb → object (empty if absent).
    public static async Task<JsonObject> CampusSettingAsync(Data.CampusSession db, string key)
    {
        var set = await db.ScalarAsync<string>("SELECT settings::text FROM campuses WHERE id = @c", new { c = db.Campus });
        // A missing row, empty settings or a non-object value under the key all give an empty
        // object.
        return set is { Length: > 0 } && JsonNode.Parse(set) is JsonObject o && o[key] is JsonObject inner ? inner : [];
    }

    public static async Task SaveCampusSettingAsync(Data.CampusSession db, string key, object value)
    {
        // Row lock taken first. jsonb_set with create true then adds or replaces the single
        // top-level key, leaving other keys as they are.
        await db.ExecuteAsync("SELECT id FROM campuses WHERE id = @c FOR UPDATE", new { c = db.Campus });
        await db.ExecuteAsync(
            "UPDATE campuses SET settings = jsonb_set(coalesce(settings, '{}'::jsonb), @path, @v::jsonb, true), updated_at = now() WHERE id = @c",
            new { c = db.Campus, path = new[] { key }, v = JsonSerializer.Serialize(value) });
    }
}
