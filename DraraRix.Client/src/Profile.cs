/*
 * Immutable records grouping a profile's fee data: payments, challans, and a container joining a
 * summary, dues, payments, challans and two flags.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace DraraRix.Client
{
    /// <summary>
    /// Dates are held as strings, except PostedAt, which keeps an offset-aware timestamp.
    /// </summary>
    public sealed record ProfilePayment(
        string Id,
        string ReceiptNo,
        string Kind,
        string Method,
        decimal Amount,
        string PostingDate,
        System.DateTimeOffset PostedAt,
        string By,
        string SnapshotId);

    /// <summary>
    /// Amounts use decimal, so currency values avoid binary floating-point rounding.
    /// </summary>
    public sealed record ProfileChallan(
        string Id,
        string ChallanNo,
        string IssuedOn,
        string DueOn,
        string ValidUntil,
        decimal AmountDue,
        decimal LateFee,
        string Status,
        string ClosedReason,
        string SnapshotId,
        string FamilyId,
        bool Expired);

    /// <summary>
    /// The lists are typed as IReadOnlyList, which exposes no add or remove members.
    /// </summary>
    public sealed record ProfileFees(
        Summary Summary,
        System.Collections.Generic.IReadOnlyList<ProfileDue> Dues,
        System.Collections.Generic.IReadOnlyList<ProfilePayment> Payments,
        System.Collections.Generic.IReadOnlyList<ProfileChallan> Challans,
        bool CanIssue,
        bool CanCharge);
}
