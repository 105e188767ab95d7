/*
 * Immutable records for an import's detail view and the counts returned after committing it.
 */
using System.Text.Json.Serialization;

namespace DraraRix.Client;

public sealed record ImportDetail(ImportPreview Import, IReadOnlyList<ImportRow> Rows,
    IReadOnlyDictionary<int, ImportRowResult> Results);

/// <summary>
/// The JSON names message_key and message_values map to Template and Args.
/// </summary>
public sealed record ImportCommitted(int Imported, int Skipped, int Failed,
    string Message, [property: JsonPropertyName("message_key")] string Template,
    [property: JsonPropertyName("message_values")] IReadOnlyDictionary<string, string> Args);
