using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client.Http;

/// <summary>The one set of JSON rules the client reads and writes the server's bodies with.</summary>
public static class Json
{
    /// <summary>
    /// snake_case names (an explicit [JsonPropertyName] wins), numbers readable from strings, nulls
    /// written, dictionary keys as they are, and money (decimal) written as exact text.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = null,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Converters = { new MoneyText() },
    };

    /// <summary>Money goes out as text ("1200.50") and is read from text or a bare number.</summary>
    private sealed class MoneyText : JsonConverter<decimal>
    {
        public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType != JsonTokenType.String ? reader.GetDecimal()
            : decimal.TryParse(reader.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d
            : throw new JsonException("Not an amount: " + reader.GetString());

        public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString(CultureInfo.InvariantCulture));
    }
}
