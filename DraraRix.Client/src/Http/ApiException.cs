using System.Text.Json;

namespace DraraRix.Client.Http;

/// <summary>
/// Every way a call can fail, in one type: the server's refusal (its code, sentence, template and
/// args), and a network failure, timeout or unreadable body, so the desktop catches only this.
/// </summary>
public class ApiException : Exception
{
    public ApiException(string code, string message, int status = 0, string? template = null,
        IReadOnlyDictionary<string, string>? args = null, JsonElement? details = null,
        bool outcomeUnknown = false, Exception? inner = null)
        : base(message, inner)
    {
        Code = code;
        Status = status;
        Template = template;
        Args = args;
        Details = details;
        OutcomeUnknown = outcomeUnknown;
    }

    /// <summary>The server's error code ("validation_failed", "licence.required" …), or the client's own
    /// ("network", "timeout", "bad_response"). Never null.</summary>
    public string Code { get; }

    /// <summary>The HTTP status; 0 when no answer came back.</summary>
    public int Status { get; }

    public string? Template { get; }

    public IReadOnlyDictionary<string, string>? Args { get; }

    public JsonElement? Details { get; }

    /// <summary>A write that may have reached the server before the failure: check before sending it again.</summary>
    public bool OutcomeUnknown { get; }
}

/// <summary>A 403, and for the leave calls any 4xx refusal (see <see cref="LeaveClient"/>).</summary>
public sealed class ForbiddenException : ApiException
{
    public ForbiddenException(string code, string message, int status, string? template = null,
        IReadOnlyDictionary<string, string>? args = null, JsonElement? details = null)
        : base(code, message, status, template, args, details) { }
}
