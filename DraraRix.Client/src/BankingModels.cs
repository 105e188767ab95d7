using System.Text.Json.Serialization;

namespace DraraRix.Client;
/// <summary>One confirmed review line as sent back to the server.</summary>
/// <param name="Id">The line id from the review.</param>
/// <param name="Amount">The line amount confirmed by the user.</param>
public sealed record BankReadyLine(string Id, decimal Amount);
/// <summary>The lines the bank read from a statement.</summary>
public sealed record BankReview(BankStatementInfo Statement,
    [property: JsonPropertyName("list")] IReadOnlyList<BankLine> Lines, [property: JsonPropertyName("records")] PagedList<BankLine>? List = null,
    IReadOnlyList<BankReadyLine>? Ready = null);
/// <summary>One confirmed line the bank could not take.</summary>
public sealed record LineFailure(int Line, string Message);
/// <summary>The result of confirming the bank's read, with the review still to match.</summary>
/// <param name="Confirmed">How many lines were confirmed.</param>
/// <param name="Amount">The total amount confirmed.</param>
/// <param name="Failed">Lines the bank refused.</param>
/// <param name="Message">A plain summary sentence.</param>
/// <param name="Parts">The result spoken as localized sentences.</param>
/// <param name="Review">The remaining review to match.</param>
public sealed record BankLinesConfirmed(int Confirmed, decimal Amount,
    IReadOnlyList<LineFailure> Failed, string Message,
    [property: JsonPropertyName("messages")] IReadOnlyList<ServerMessage> Parts, BankReview Review);

/// <summary>One line matched to an account.</summary>
/// <param name="Message">A plain summary sentence.</param>
/// <param name="Template">The localized message key.</param>
/// <param name="Args">The arguments for the localized message.</param>
/// <param name="Review">The refreshed review.</param>
public sealed record BankLineAssigned(string Message, string Template,
    IReadOnlyDictionary<string, string> Args, BankReview Review);
