/*
 * Record shapes for saved and decided message replies and for section labels.
 */
using System.Text.Json.Serialization;
namespace DraraRix.Client;

/// <summary>
/// MessageArgs reads back Args, and its init fills Args only while Args is still null, so a value
/// already given to Args wins over message_args.
/// </summary>
public sealed record SavedItem(string Id, string Message, string Template, IReadOnlyDictionary<string, string> Args)
{
    /// <summary>The users and roles replies name the args <c>message_args</c>.</summary>
    [JsonPropertyName("message_args")] public IReadOnlyDictionary<string, string>? MessageArgs { get => Args; init => Args ??= value!; }
}
public sealed record Decided(string Id, string Status, string Message, string Template, IReadOnlyDictionary<string, string> Args);
public sealed record SectionLabel(string Id, string Label);
