using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Core.Reports;

/// <summary>
/// Small shared helpers for report modules. JsonSerializerDefaults.Web gives camelCase;
/// reports want snake_case, which the options below set once for every module.
/// </summary>
internal static class ReportMath
{
    /// Null when the base is zero (no basis: omit the computed field, keep the raw numerator).
    public static double? Pct(decimal numerator, decimal denominator) =>
        denominator == 0m ? null : (double)Math.Round(numerator * 100m / denominator, 1, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Away-from-zero rounding makes 2.25 become 2.3 rather than the banker's 2.2.
    /// </summary>
    public static double Round1(decimal v) => (double)Math.Round(v, 1, MidpointRounding.AwayFromZero);

    /// Render the fields as one CSV line (quoting cells when needed).
    public static string CsvLine(params IEnumerable<object?> fields) =>
        string.Join(',', fields.Select(CsvField)) + "\n";

    private static string CsvField(object? v) => v switch
    {
        null => "",
        decimal d => Money.Text(d),
        double d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => v.ToString() ?? ""
    } is var s && s.IndexOfAny([',', '"', ' ', '\t', '\n', '\r']) >= 0
        ? $"\"{s.Replace("\"", "\"\"")}\""
        : s;

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = null,
        Converters = { new MoneyText() }
    };

    // Money is written as text and read from either text or a number.
    private sealed class MoneyText : JsonConverter<decimal>
    {
        /// <summary>
        /// Money is accepted as a JSON string or a bare number, but always written back as a
        /// string.
        /// </summary>
        public override decimal Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) =>
            r.TokenType == JsonTokenType.String ? Money.Of(r.GetString()) : r.GetDecimal();
        public override void Write(Utf8JsonWriter w, decimal v, JsonSerializerOptions o) =>
            w.WriteStringValue(Money.Text(v));
    }
}
