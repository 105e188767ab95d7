namespace DraraRix.Core.Fees;

/// <summary>The result of a posting — the payment row plus the snapshot it produced.</summary>
public sealed record PostedPayment(PaymentRow Payment, Guid? SnapshotId, bool Replayed = false);
