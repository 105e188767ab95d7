namespace DraraRix.Core;

/// <summary>
/// A break in a core contract: over-allocation, a locked period, a closed
/// result. The caller has to see a sentence it can show, an amount it can
/// report, or a state it can switch on. The message is English by default
/// and is rendered for the user's language at the edge by looking the
/// <see cref="Template"/> up by <see cref="Code"/>; tests assert on the key,
/// never on the sentence.
/// </summary>
public sealed class DomainError : Exception
{
    /// <summary>
    /// Built this way, the message doubles as the template and Args stays empty. NotFound relies on
    /// this.
    /// </summary>
    public DomainError(string code, string message, int status = 422) : base(message)
    {
        Code = code; Status = status; Template = message;
    }

    public string Code { get; }

    /// <summary>HTTP status for the edge; the same exception must be raisable
    /// from an HTTP handler and from a background job. Default 422 Unprocessable
    /// Entity for rule violations. Use <see cref="Forbidden"/> for 403 when the
    /// failure is a missing permission, or <see cref="DomainError.NotFound"/> for
    /// 404.</summary>
    public int Status { get; }

    /// <summary>The English sentence with its :placeholders, before
    /// <see cref="Args"/> are filled in.</summary>
    public string Template { get; private init; }

    /// <summary>
    /// Defaults to empty so the edge can read Args without a null check.
    /// </summary>
    public IReadOnlyDictionary<string, string> Args { get; private init; } = new Dictionary<string, string>();

    /// <summary>Machine-readable detail the UI needs to act on: a blocking
    /// accountabilities report, the list of alternative sections. i18n never
    /// touches this.</summary>
    public object? Details { get; private set; }

    /// <summary>
    /// Mutates and returns the same instance so it chains inside a throw: throw
    /// DomainError.Of(...).WithDetails(report).
    /// </summary>
    public DomainError WithDetails(object details) { Details = details; return this; }

    /// <summary>
    /// Every arg is turned into a string up front, and null becomes "". A repeated key makes
    /// ToDictionary throw. Message holds the filled sentence while Template keeps the raw one, so
    /// the edge can render it again in another language.
    /// </summary>
    public static DomainError Of(string code, string template, int status, params (string, object?)[] args)
    {
        var a = args.ToDictionary(a => a.Item1, a => a.Item2?.ToString() ?? "");
        return new(code, Text.Fill(template, a), status) { Template = template, Args = a };
    }

    /// <summary>422 Unprocessable Entity, the default status for rule violations.</summary>
    public static DomainError Of(string code, string template, params (string, object?)[] args)
        => Of(code, template, 422, args);

    /// <summary>The 403 a missing permission deserves, so handlers and the
    /// client never have to parse a prose sentence to tell the two apart.</summary>
    public static DomainError Forbidden(string permission)
        => Of("forbidden", "You do not have permission to do this (:permission).", 403, ("permission", permission));

    /// <summary>HTTP 404 for missing resources (e.g. a student or a year-end promotion that doesn't exist).</summary>
    public static DomainError NotFound(string what) => new("not_found", what, 404);
}
