/*
 * Holds one text in English and Urdu, serialized as "en" and "ur".
 */
namespace DraraRix.Client;

public sealed record Bilingual(
    [property: System.Text.Json.Serialization.JsonPropertyName("en")] string En,
    [property: System.Text.Json.Serialization.JsonPropertyName("ur")] string Ur
);
