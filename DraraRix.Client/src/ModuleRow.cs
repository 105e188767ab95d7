using System.Text.Json.Serialization;

namespace DraraRix.Client;

// One module row off the switchboard. Needs names the module it
// depends on.

public sealed record ModuleRow(
    string Key,
    string Name,
    string Description,
    string Needs,
    [property: JsonPropertyName("enabled")] bool On);
