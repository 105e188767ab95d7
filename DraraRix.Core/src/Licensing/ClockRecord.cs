using System.Text.Json.Nodes;

namespace DraraRix.Core.Licensing;

/// <summary>
/// A clock record: <c>MaxSeen</c> is the highest time seen and <c>Mac</c> is the code kept with it.
/// </summary>
public sealed record ClockRecord(long MaxSeen, string Mac)
{
    /// <summary>The record as JSON, carrying <c>max_seen</c> and <c>mac</c>.</summary>
    public JsonObject ToJson() => new() { ["max_seen"] = MaxSeen, ["mac"] = Mac };

    /// <summary>Null when the node is not a record with both fields.</summary>
    public static ClockRecord? From(JsonNode n)
    {
        // A missing field, a field of the wrong JSON kind, or a number that does not fit a long
        // all give null. Extra fields are ignored.
        if (n is not JsonObject o ||
            o["max_seen"] is not JsonValue m || !m.TryGetValue<long>(out var max) ||
            o["mac"] is not JsonValue c || !c.TryGetValue<string>(out var mac)) return null;
        // Mac is taken as stored. Nothing here checks it against MaxSeen.
        return new ClockRecord(max, mac);
    }
}
