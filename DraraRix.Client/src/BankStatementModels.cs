/*
 * Immutable records carry bank statement data to and from JSON: statement headers, a page that
 * combines account options with a paged statement list and an open count and amount, and single
 * statement lines with their challan, student and payment fields.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>Bank statement header.</summary>
public sealed record BankStatementInfo(string Id, string Filename, string BankAccountId, string BankName, string AccountNo, string PeriodFrom, string PeriodTo, DateTimeOffset? CreatedAt, string By, IReadOnlyDictionary<string, CountAmount> Summary);

public sealed record BankPage(IReadOnlyList<BankAccountOption> Accounts,
    [property: JsonPropertyName("statements")] PagedList<BankStatementInfo> List, CountAmount Open)
{
    /// <summary>
    /// JsonIgnore keeps this view of List.Items out of the JSON, so the statements are not written
    /// twice.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<BankStatementInfo> Statements => List.Items;
};
/// <summary>
/// Name is bound to the JSON key full_name, not to its own name.
/// </summary>
public sealed record BankLine(string Id, int LineNo, string TxnDate, string Description, string Reference, decimal Amount, string Status, string ChallanId, string ChallanNo, string DueOn, decimal? Expected, string Note, string StudentId, [property: JsonPropertyName("full_name")] string Name, string AdmissionNo, string PaymentId, string ReceiptNo, bool CanConfirm, bool CanIgnore, bool CanAssign);
