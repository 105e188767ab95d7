using System.Text.Json.Serialization;

namespace DraraRix.Update.Pipe;

/// <summary>
/// The requests the Electron main process sends over the named pipe.
/// </summary>
public sealed record PipeRequest
{
    /// <summary>The operation, one of the names on <see cref="UpdatePipeProtocol" />.</summary>
    [JsonPropertyName("op")] public string Op { get; init; } = "";

    /// <summary>
    /// Every request carries the protocol version, 1, unless the sender sets another.
    /// </summary>
    [JsonPropertyName("protocol")] public int Protocol { get; init; } = UpdatePipeProtocol.Version;

    /// <summary>Present only on <c>hello</c>.</summary>
    [JsonPropertyName("hello")] public AppHello? Hello { get; init; }

    /// <summary>Who asks for the install, on <c>install-now</c>.</summary>
    [JsonPropertyName("by")] public string? By { get; init; }

    /// <summary>Which version the app could not start, on <c>app-failed</c>.</summary>
    [JsonPropertyName("version")] public string? Version { get; init; }

    /// <summary>Why it could not start, on <c>app-failed</c>.</summary>
    [JsonPropertyName("message")] public string? Message { get; init; }
}
