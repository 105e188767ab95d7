namespace DraraRix.Core.Licensing;

/// <summary>The operator's subscription decision, as far as this database knows it.</summary>
/// <param name="State">active | trial | grace | expired | not_activated | suspended | awaiting_approval | declined | wrong_device | offline_expired | revoked | revoked_pending | tampered.</param>
/// <param name="CanWrite">True → every write is allowed.</param>
/// <param name="Reason">Short code the client banner keys on.</param>
/// <param name="Message">English text, :days already substituted.</param>
/// <param name="Template">The :days template when the message carries one (translation key); null otherwise.</param>
/// <param name="Args">Variables behind <paramref name="Template"/>.</param>
/// <param name="Licence">The key last accepted from the operator.</param>
/// <param name="Judged">UTC instant of this judgement.</param>
/// <param name="DaysLeft">Subscription days remaining; null when there is no expiry.</param>
/// <param name="OfflineDays">Days since the last online confirmation; null when not applicable.</param>
/// <param name="OfflineDaysLeft">Days left before the offline rule closes writing; null when not applicable.</param>
/// <param name="Clock">This computer's clock next to the judging clock.</param>
/// <param name="Banner">The first thing the operator should learn.</param>
/// <param name="Assumed">True for a school that has never been judged by the operator.</param>
public sealed record LicenceState(
    string State,
    bool CanWrite,
    string Reason,
    string Message,
    string? Template,
    IReadOnlyDictionary<string, string> Args,
    LicencePayload? Licence,
    DateTimeOffset Judged,
    int? DaysLeft,
    int? OfflineDays,
    int? OfflineDaysLeft,
    ClockGuard.Reading Clock,
    LicenceBanner Banner,
    bool Assumed = false)
{
    /// <summary>A key from the operator, in a state that does not block its use.</summary>
    public bool Activated
        => Licence is not null && State is not ("not_activated" or "wrong_device" or "revoked");

    /// <summary>The refusal that a store write raises while <see cref="CanWrite"/> is false.</summary>
    public DomainError Refusal()
        => DomainError.Of("licence.restricted", Template ?? Reasons.Text["licence.not_activated"], 403,
                Args.Select(a => (a.Key, (object?)a.Value)).ToArray())
            .WithDetails(new { reason = Reason, state = State });
}
