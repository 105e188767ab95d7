/*
 * Carries one stored payment as plain settable properties named exactly like its snake_case
 * columns, with nullable Guid and string properties standing for columns that may hold no value.
 */
namespace DraraRix.Core.Fees;

/// <summary>One row of <c>pay_payments</c> (mirrors the table's serialisable columns).</summary>
public sealed class PaymentRow
{
    public Guid id { get; set; }
    public Guid campus_id { get; set; }
    public Guid? family_id { get; set; }
    public Guid student_id { get; set; }
    public Guid? challan_id { get; set; }
    public Guid? cashier_session_id { get; set; }
    /// <summary>
    /// These non-null strings start empty rather than null, so an unset receipt number, kind or
    /// method reads as an empty string.
    /// </summary>
    public string receipt_no { get; set; } = "";
    public string kind { get; set; } = "";
    public string method { get; set; } = "";
    public decimal amount { get; set; }
    public Guid? related_payment_id { get; set; }
    public Guid idempotency_key { get; set; }
    public DateOnly posting_date { get; set; }
    public DateTime posted_at { get; set; }
    public Guid? posted_by { get; set; }
    public Guid? approved_by { get; set; }
    public string? reference { get; set; }
    public string? reason { get; set; }
    public string? payer_name { get; set; }
}
