/*
 * One suggested sibling with family and class; Name binds from the "full_name" JSON field.
 */
using System.Text.Json.Serialization;

namespace DraraRix.Client;

public sealed record SiblingSuggestion(string Id, [property: JsonPropertyName("full_name")] string Name,
    string FamilyId, string Family, string Class);
