using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>One gateway payment, joined with the student and parent it came from.</summary>
public sealed record OnlinePaymentRow(
    string Id,
    DateTimeOffset? CreatedAt,
    string StudentId,
    [property: JsonPropertyName("full_name")] string Name,
    string AdmissionNo,
    bool WholeFamily,
    string Parent,
    string Provider,
    /// <summary>The bank's name, falling back to the raw code.</summary>
    string ProviderLabel,
    string TxnRef,
    string ProviderTxn,
    string Status,
    string ResponseMessage,
    DateTimeOffset? PaidAt,
    /// <summary>The student's fee payment, once an approved waiting row has been converted (null while waiting).</summary>
    string PaymentId,
    /// <summary>The printable receipt number of that fee payment.</summary>
    string ReceiptNo,
    decimal Amount,
    [property: JsonPropertyName("can_settle")] bool WaitingReceipt);

/// <summary>The counters on the Online payments tab — the money received on this page, and how the payments were triaged.</summary>
public sealed record OnlineTotals(decimal Received, int Paid, int Waiting, int Declined);

/// <summary>A page of gateway payments, plus what the tab needs beyond the list and the money received.</summary>
public sealed record OnlinePaymentsPage(
    [property: JsonPropertyName("records")] PagedList<OnlinePaymentRow> List,
    /// <summary>The bank labels keyed by their code.</summary>
    [property: JsonPropertyName("providers")] IReadOnlyDictionary<string, string> Labels,
    OnlineTotals Totals,
    [property: JsonPropertyName("can_settle")] bool CanSetup)
{
    /// <summary>
    /// Only a shortcut to the current page's rows from List, so an empty page gives an empty list
    /// here. The Totals counters and the Received sum cover this page alone, so they are not totals
    /// for the whole result set and will change as the user pages through.
    /// </summary>
    public IReadOnlyList<OnlinePaymentRow> Rows => List.Items;
}

/// <summary>The outcome of a Settle-All pass.</summary>
public sealed record OnlineSettled(int Receipts, IReadOnlyList<string> Errors);
