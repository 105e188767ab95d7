namespace DraraRix.Core.Fees;

/// <summary>One ledger posting, per the <c>acct_post_payment</c> JSON contract.
/// Exactly one mode governs where the money lands:
/// <list type="bullet"><item>neither family flag, <see cref="Split" /> absent, <see cref="ChallanId" /> absent → allocate across open charges by priority.</item>
/// <item><see cref="WholeFamily" /> → one payment across the whole family, allocated per child.</item>
/// <item><see cref="Split" /> → <c>student_id</c> → amount (total must equal <c>amount</c>).</item>
/// <item><see cref="ChallanId" /> → honor an online/bank challan's own <c>cp_*</c> codes.</item></list>
/// </summary>
public sealed record PostPayment(
    Guid IdempotencyKey,
    Guid StudentId,
    decimal Amount,
    string Method = "cash",
    bool WholeFamily = false,
    IReadOnlyDictionary<Guid, decimal>? Split = null,
    Guid? ChallanId = null,
    string? Reference = null,
    string? PayerName = null,
    DateOnly? PostingDate = null);
