using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>A branch-ops message: English text plus the localisable template and args
/// that go with it. When <c>Template</c> and <c>Args</c> are empty, callers
/// show <see cref="Message"/>.</summary>
public sealed record OpsMessage(string Message, string Template,
    IReadOnlyDictionary<string, string> Args)
{
    // The sync page's lines name the three summary, detail and values.
    [JsonPropertyName("summary")] public string? Summary { get => Message; init => Message ??= value!; }
    [JsonPropertyName("detail")] public string? Detail { get => Template; init => Template ??= value!; }
    [JsonPropertyName("values")] public IReadOnlyDictionary<string, string>? Values { get => Args; init => Args ??= value!; }
}

/// <summary>A branch's live connection to its cloud edition.
/// <c>CloudUrl</c> is where the branch reaches it; <c>HostId</c> is the host's identity.</summary>
/// <param name="LastErrorText">Localisable twin of <see cref="LastError"/>; null when
/// there is none.</param>
public sealed record CloudLink(
    string Id,
    string CloudUrl,
    string HostId,
    string ConnectedAt,
    string ConnectedBy,
    string ConnectedByName,
    string LastCheckAt,
    bool LastCheckOk,
    string LastError,
    string SeededAt,
    OpsMessage? LastErrorText = null);
