using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Update;

/// <summary>The JSON options every update file, pipe message and HTTP body uses: snake_case, enums as text.</summary>
public static class UpdateJson
{
    public static readonly JsonSerializerOptions Options = Create(indented: false);

    /// <summary>The same options, indented, for the files a person may read.</summary>
    public static readonly JsonSerializerOptions Indented = Create(indented: true);

    private static JsonSerializerOptions Create(bool indented) => new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = null,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
        WriteIndented = indented
    };
}
