/*
 * Holds the signed claims of one offline licence as an immutable record. The evaluator reads its
 * status, period, grace and trial dates, Iat and OfflineValidUntil, and Binds delegates device
 * matching to LicenceBinding.
 */
namespace DraraRix.Core.Licensing;

/// <summary>
/// One offline licence: the signed payload claims and entitlements. Immutable.
/// </summary>
public sealed record LicencePayload(
    string Lic, Guid? Account, string School, string Campus, string Status,
    string Edition, string Plan,
    IReadOnlyList<string> Features,
    int? LimitStudents, int? LimitCampuses, int? LimitDevices,
    string DeviceFp, string? Hw, string ActivationId,
    IReadOnlyList<string> Counters,
    DateTimeOffset? PeriodEnd, DateTimeOffset? GraceEnd, DateTimeOffset? TrialEndsAt,
    string? Notice, DateTimeOffset Iat, DateTimeOffset? RefreshAfter,
    DateTimeOffset OfflineValidUntil, string Jti)
{
    public bool Binds(string fingerprint) => LicenceBinding.Matches(DeviceFp, fingerprint);
    /// <summary>
    /// Only checks that the stored fingerprint has exactly 20 characters; its content is not
    /// inspected.
    /// </summary>
    public bool BoundToPrefix => DeviceFp.Length == 20;
}
