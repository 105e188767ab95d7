/*
 * Reads and writes platform-wide settings groups, kept as JSON objects in the platform_settings
 * table with one row per group key. GroupAsync loads a group's saved JSON and overlays it on the
 * built-in defaults, so callers get every default key and no others. PayToAsync and ContactAsync
 * build display records from that merged view, adding a grouped IBAN and link forms of the phone
 * and WhatsApp numbers. TakeFromCloudAsync goes the other way: it copies known keys with string or
 * number values from a snapshot into the table, replacing each group it writes.
 */
using System.Text.Json.Nodes;

using DraraRix.Core.Data;

namespace DraraRix.Core.Platform;

/// <summary>
/// Platform-wide brand and payment settings. Stored as editable key/value JSON groups:
/// <list type="bullet">
/// <item><c>general</c> — product/company names, support contacts, address</item>
/// <item><c>payments</c> — bank/JazzCash/Easypaisa account details shown to schools for settling invoices</item>
/// </list>
/// Reads overlay saved values on defaults.
/// </summary>
public static class PlatformSettings
{
    /// <summary>
    /// These groups and keys set the whole schema. Both GroupAsync and TakeFromCloudAsync iterate
    /// them, so a setting not listed here is never returned or imported.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Defaults =
        new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            ["general"] = new Dictionary<string, string>
            {
                ["product_name"] = "DraraRix",
                ["company_name"] = "Fenrelia Technologies",
                ["tagline"] = "School & college management software for Pakistan",
                ["email"] = "support@drararix.example",
                ["phone"] = "",
                ["whatsapp"] = "",
                ["address"] = "",
                ["office_hours"] = "Mon–Sat, 9 am – 6 pm",
                ["footer_about"] = "DraraRix by Fenrelia Technologies: offline-first school and college management for Pakistan.",
            },
            ["payments"] = new Dictionary<string, string>
            {
                ["bank_name"] = "Meezan Bank",
                ["account_title"] = "Fenrelia Technologies",
                ["account_no"] = "",
                ["iban"] = "",
                ["jazzcash"] = "",
                ["jazzcash_title"] = "",
                ["easypaisa"] = "",
                ["easypaisa_title"] = "",
                ["instructions"] = "Send the exact amount, quoting the invoice number, then enter the transaction reference. We confirm within a few working hours.",
            },
        };

    public static async Task<IReadOnlyDictionary<string, string>> GroupAsync(CampusSession db, string group)
    {
        // An unknown group name throws KeyNotFoundException here, before any query runs.
        var defaults = Defaults[group];
        var json = await db.ScalarAsync<string?>(
            "SELECT value::text FROM platform_settings WHERE key = @k", new { k = group });

        var saved = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(json))
        {
            try
            {
                if (JsonNode.Parse(json) is JsonObject obj)
                {
                    // Null entries, nested objects and arrays are skipped, so only JSON scalar
                    // values are kept.
                    foreach (var (key, node) in obj)
                    {
                        if (node is JsonValue v)
                        {
                            // GetValue<string>() on a non-string value throws, so any other
                            // value is rendered to its JSON text instead.
                            saved[key] = v.GetValueKind() == System.Text.Json.JsonValueKind.String
                                ? v.GetValue<string>()
                                : v.ToJsonString();
                        }
                    }
                }
            }
            catch (System.Text.Json.JsonException) { /* corrupt settings → fall back to defaults */ }
        }
        // A saved empty string counts as unset, so clearing a field restores its default. For
        // example, a saved bank_name of "" yields "Meezan Bank".
        return defaults.ToDictionary(d => d.Key, d => saved.TryGetValue(d.Key, out var v) && v != "" ? v : d.Value);
    }

    public sealed record PayTo(string BankName, string AccountTitle, string AccountNo, string Iban, string IbanGrouped,
        string Jazzcash, string JazzcashTitle, string Easypaisa, string EasypaisaTitle, string Instructions)
    {
        /// <summary>
        /// The bank name and account title have non-empty defaults, so only the account number or
        /// the IBAN decides whether bank details exist.
        /// </summary>
        public bool HasBank => AccountNo != "" || Iban != "";
    }

    public static async Task<PayTo> PayToAsync(CampusSession db)
    {
        var p = await GroupAsync(db, "payments");
        return new PayTo(p["bank_name"], p["account_title"], p["account_no"], p["iban"], Grouped(p["iban"]),
            p["jazzcash"], p["jazzcash_title"], p["easypaisa"], p["easypaisa_title"], p["instructions"]);
    }

    public sealed record Contact(string Phone, string PhoneLink, string Whatsapp, string WhatsappLink,
        string Email, string OfficeHours);

    public static async Task<Contact> ContactAsync(CampusSession db)
    {
        var g = await GroupAsync(db, "general");
        // Non-digits are stripped first, so "0300-0000000" becomes "03000000000". The next line
        // then turns the leading local "0" into country code 92, giving "923000000000".
        var wa = new string(g["whatsapp"].Where(char.IsAsciiDigit).ToArray());
        if (wa.StartsWith("03", StringComparison.Ordinal)) wa = "92" + wa[1..];
        // The phone link keeps only '+' and digits, so "+92 51 000 0000" becomes "+92510000000".
        var ph = new string(g["phone"].Where(c => c == '+' || char.IsAsciiDigit(c)).ToArray());
        return new Contact(g["phone"], ph, g["whatsapp"],
            wa == "" ? "" : "https://wa.me/" + wa, g["email"], g["office_hours"]);
    }

    /// <summary>
    /// Splits the string into space-separated chunks of four, where the last chunk may be shorter.
    /// (Length + 3) / 4 is a ceiling division, so "PK36MEZN00" (10 chars) gives 3 chunks: "PK36
    /// MEZN 00". An empty string yields "".
    /// </summary>
    public static string Grouped(string iban) =>
        string.Join(' ', Enumerable.Range(0, (iban.Length + 3) / 4)
            .Select(i => iban.Substring(i * 4, Math.Min(4, iban.Length - i * 4))));

    /// <summary>
    /// Takes the platform settings groups from a cloud snapshot into a POOL database. Returns
    /// groups taken.
    /// </summary>
    public static async Task<int> TakeFromCloudAsync(CampusSession pdb, JsonNode? settings)
    {
        // A null or non-object snapshot takes nothing and returns 0.
        if (settings is not JsonObject groups) return 0;
        var n = 0;
        foreach (var (group, defaults) in Defaults)
        {
            // A group that is missing from the snapshot or is not an object leaves its stored row
            // untouched and is not counted.
            if (groups[group] is not JsonObject g) continue;
            var values = new JsonObject();
            foreach (var key in defaults.Keys)
                if (g[key] is JsonValue v &&
                    v.GetValueKind() is System.Text.Json.JsonValueKind.String or System.Text.Json.JsonValueKind.Number)
                {
                    // Numbers are stored as their JSON text, and every value is cut to at most
                    // 1000 characters.
                    var s = v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString();
                    values[key] = s.Length > 1000 ? s[..1000] : s;
                }
            // The upsert replaces the whole group value. Keys dropped from the snapshot disappear
            // from the row, and GroupAsync then falls back to their defaults.
            await pdb.ExecuteAsync("""
                INSERT INTO platform_settings (key, value, updated_at) VALUES (@k, @v::jsonb, @now)
                ON CONFLICT (key) DO UPDATE SET value = EXCLUDED.value, updated_at = EXCLUDED.updated_at
                """, new { k = group, v = values.ToJsonString(), now = Clock.UtcNow.UtcDateTime });
            // A group is counted once it is written, even if none of its keys qualified and an
            // empty object was stored.
            n++;
        }
        return n;
    }
}
