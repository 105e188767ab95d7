using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>The head a payment is credited to, or a refund taken from.</summary>
public sealed record AccountHead(string Id, string Name, string Kind, string SystemKey, bool IsActive, int Sort);

/// <summary>The expense and income heads.</summary>
public sealed record AccountHeads(IReadOnlyList<AccountHead> Expense, IReadOnlyList<AccountHead> Income);

/// <summary>The income-expenditure statement for a period.</summary>
public sealed record IncomeStatement(
    IReadOnlyList<StatementLine> Fees,
    decimal FeeTotal,
    IReadOnlyList<StatementHeadLine> Other,
    decimal OtherTotal,
    decimal Income,
    IReadOnlyList<StatementHeadLine> Expenses,
    decimal ExpenseTotal,
    decimal Surplus,
    decimal DepositsHeld);

/// <summary>A named amount in the statement.</summary>
public sealed record StatementLine(string Name, decimal Amount);

/// <summary>An account head's line in the statement, with its id and a count.</summary>
public sealed record StatementHeadLine(string Id, string Name, decimal Amount, int N);

/// <summary>One month of the income / expense trend.</summary>
public sealed record TrendMonth(string Month, decimal Income, decimal Expense, decimal Surplus);

/// <summary>A payment to be posted, with the key that makes the post safe to retry.</summary>
public sealed class PaymentAttempt
{
    /// <summary>The key sent with the post so that a retried post does not duplicate.</summary>
    public string IdempotencyKey { get; } = Guid.CreateVersion7().ToString();

    /// <summary>
    /// Each instance generates its own idempotency key, so a retry must reuse the same
    /// PaymentAttempt; building a new one for the same payment sends a new key.
    /// </summary>
    public PaymentAttempt(string studentId, decimal amount,
        string method = "cash", bool wholeFamily = false, string? reference = null)
    {
        // Zero and negative amounts are rejected here, before any post is attempted. The check
        // runs on the amount as given, before rounding.
        if (amount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount), "Enter an amount greater than zero.");
        }

        StudentId = studentId;
        // Rounds to two decimal places using decimal.Round's default banker's rounding, so a
        // midpoint goes to the even cent: 10.005 becomes 10.00 and 10.015 becomes 10.02.
        Amount = decimal.Round(amount, 2);
        Method = method;
        WholeFamily = wholeFamily;
        Reference = reference;
    }

    /// <summary>
    /// These values are fixed at construction, so every retry posts the same payment under the same
    /// key.
    /// </summary>
    public string StudentId { get; }
    public decimal Amount { get; }
    public string Method { get; }
    public bool WholeFamily { get; }
    public string? Reference { get; }

    /// <summary>The posted payment, once it has been recorded (any retry returns the same one).</summary>
    public PostedPayment? Result { get; private set; }

    /// <summary>Posts the payment, once; a second call returns the first receipt.</summary>
    public async Task<PostedPayment> PostAsync(DraraRixApi api, CancellationToken ct = default)
        => Result ??= await api.PostPaymentAsync(this, ct).ConfigureAwait(false);
}
