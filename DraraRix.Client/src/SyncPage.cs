using System.Text.Json;
using System.Text.Json.Serialization;
using System;
using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>
/// Dashboard snapshot — the pending queue, the link state, and whether the
/// cloud is switched on.
/// </summary>
public sealed record SyncPage(SyncSummary Status, CloudLink Link, string Edition,
    [property: JsonPropertyName("cloud_url")] string CloudDefault, [property: JsonPropertyName("supervisor_code")] string Registration,
    [property: JsonPropertyName("platform_address")] bool SyncEnabled,
    [property: JsonPropertyName("last_error")] OpsMessage LastErrorText = null, string PulledAt = null, IReadOnlyList<SyncConflict> Conflicts = null);

/// <summary>One row awaiting a human decision, with its local and cloud values.</summary>
public sealed record SyncConflict(Guid Id, string Table, Guid RowId, string Record,
    IReadOnlyList<string> Fields, string CreatedAt, [property: JsonConverter(typeof(RowText))] IReadOnlyDictionary<string, string> Local,
    [property: JsonConverter(typeof(RowText))] IReadOnlyDictionary<string, string> Cloud);

/// <summary>A conflict's row comes as whole JSON values (numbers, flags, nulls); each column is read as its text.</summary>
internal sealed class RowText : JsonConverter<IReadOnlyDictionary<string, string>>
{
    public override IReadOnlyDictionary<string, string> Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
        JsonElement.ParseValue(ref reader).EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ValueKind switch
        {
            JsonValueKind.String => p.Value.GetString()!,
            JsonValueKind.Null => null!,
            _ => p.Value.GetRawText(),
        });

    public override void Write(Utf8JsonWriter writer, IReadOnlyDictionary<string, string> value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value, options);
}

/// <summary>The caption the connection loop shows once it has worked it out.</summary>
public sealed record SyncConnected(string School, string Campus, string Message, string Template,
    IReadOnlyDictionary<string, string> Args, [property: JsonPropertyName("result")] SyncPage Page);

/// <summary>The page a successful op leaves the screen on.</summary>
public sealed record SyncChanged(string Message, string Template,
    IReadOnlyDictionary<string, string> Args, [property: JsonPropertyName("result")] SyncPage Page);

/// <summary>Outcome of reaching the cloud for a batch.</summary>
public sealed record SyncPushOutcome(int Sent, int Batches, string Error);
