/*
 * Turns a licence payload, a device fingerprint and a guarded clock reading into a LicenceState,
 * running blocking checks in a fixed order so that the first failing check decides the result.
 * Evaluate checks a missing payload, then device binding, revocation, tampering, status and
 * expiry, and finally the offline window. Every outcome, blocked or not, is built by Make, which
 * works out the remaining days and picks at most one banner. A blocked result gets a red banner
 * with its reason text. Otherwise the amber banners are tried in order: clock behind, grace, trial
 * ending, then offline.
 */
namespace DraraRix.Core.Licensing;

/// <summary>
/// The licence truth table. Pure: payload + fingerprint + the authoritative time (already
/// passed through <see cref="ClockGuard"/>) → verdict. No I/O and no wall clock.
/// The caller passes <paramref name="clock"/>; its <c>Judged</c> time is used, never
/// DateTimeOffset.Now, and <see cref="LicenceState.At"/> carries that same time.
/// </summary>
public static class LicenceEvaluator
{
    /// <summary>
    /// Compared with the rounded-up days left, so 2.4 days remaining counts as 3 and already
    /// triggers the warning.
    /// </summary>
    public const int TrialWarnDays = 3;
    /// <summary>
    /// Compared with whole days since Iat, rounded down, so 19.9 days counts as 19 and shows no
    /// banner yet.
    /// </summary>
    public const int OfflineWarnDays = 20; // amber from day 20

    public static LicenceState Evaluate(
        LicencePayload? payload,
        string fingerprint,
        Guid? tenant,
        ClockGuard.Reading clock,
        DateTimeOffset? revokedAt = null,
        bool tampered = false)
    {
        var at = clock.Judged;   // never the wall clock past the guard.
        if (payload is null)
            return Blocked("not_activated", "licence.not_activated");
        // Binding is checked before revocation, so a token on the wrong device reports
        // wrong_device even if it is also revoked.
        if (!payload.Binds(fingerprint))
            return Blocked("wrong_device", "licence.wrong_device", payload);
        // A token minted at or before the revocation stamp is dead; a later
        // (re)activation (Iat > revokedAt) supersedes it.
        if (revokedAt is { } ra && ra >= payload.Iat)
            return Blocked("revoked", "licence.revoked", payload);
        if (tampered)
            return Blocked("tampered", "licence.tampered", payload);

        // A trial is a trial end with no period end; this only picks which reason text a
        // restricted result shows.
        var isTrial = payload.TrialEndsAt is not null && payload.PeriodEnd is null;
        if (payload.Status is "declined" or "awaiting_approval" or "suspended")
            return Blocked(payload.Status, "licence." + payload.Status, payload);
        if (payload.Status is "restricted")
            return Blocked("restricted", isTrial ? "licence.trial_over" : "licence.plan_over", payload);
        // A payload still marked active or grace is blocked once the judged time passes GraceEnd;
        // at exactly GraceEnd it still passes.
        if ((payload.Status is "active" or "grace") && payload.GraceEnd is { } ge && at > ge)
            return Blocked("restricted", "licence.plan_over", payload);

        // This uses >=, so the trial end instant itself is already blocked, unlike the grace check
        // above.
        if (payload.Status is "trialing" && payload.TrialEndsAt is { } te && at >= te)
            return Blocked("restricted", "licence.trial_over", payload);
        // Any other status, including unrecognised strings, falls through to plan_over.
        if (payload.Status is not ("active" or "grace" or "trialing"))
            return Blocked("restricted", "licence.plan_over", payload);

        // Floor means 1.9 days counts as 1; if the judged time is before Iat this goes negative,
        // hence the clamp in the message argument.
        var daysOffline = (int)Math.Floor((at - payload.Iat).TotalDays);
        if (at > payload.OfflineValidUntil)
            return Blocked("offline_expired", "licence.offline_expired", payload,
                ("days", Math.Max(0, daysOffline).ToString()));

        var state = payload.Status;
        // An active plan past PeriodEnd is reported as grace; if GraceEnd is set, the check above
        // has already ensured it has not passed.
        if (state is "active" && payload.PeriodEnd is { } pe && at > pe)
            state = "grace";
        return Make(state, true, null, payload, at, clock);

        LicenceState Blocked(
            string state, string reason, LicencePayload? p = null,
            params (string Key, string Value)[] args)
            => Make(state, false, reason, p, at, clock, args);
    }

    private static LicenceState Make(
        string state, bool canWrite, string? reason,
        LicencePayload? p, DateTimeOffset at, ClockGuard.Reading clock,
        params (string Key, string Value)[] args)
    {
        // Rounds up and clamps at zero, so 0.2 days left gives 1, a past date gives 0 and a
        // missing date gives 0.
        static int Days(DateTimeOffset? until, DateTimeOffset u) =>
            until is { } t ? Math.Max(0, (int)Math.Ceiling((t - u).TotalDays)) : 0;
        // Null when there is no payload, for blocked states, and for active with no PeriodEnd.
        int? toEnd = p is null ? null : state switch
        {
            "trialing" => Days(p.TrialEndsAt, at),
            "active" when p.PeriodEnd is { } pe => Days(pe, at),
            "grace" => Days(p.GraceEnd, at),
            _ => null
        };
        var daysOffline = p is null ? (int?)null : Math.Max(0, (int)Math.Floor((at - p.Iat).TotalDays));
        var untilOffline = p is null ? (int?)null : Days(p.OfflineValidUntil, at);

        // Banner: red for the blocked reason, else amber states, else none.
        var values = args.ToDictionary(a => a.Key, a => a.Value);
        // A template exists only for blocked results, since only Blocked passes a reason.
        var tpl = reason is null ? null : Reasons.Text[reason];
        var message = tpl is null ? null : Text.Fill(tpl, values);
        LicenceBanner? banner = null;
        // Red takes precedence over every amber banner, so an unwritable state never shows the
        // clock or offline warnings.
        if (!canWrite && tpl is not null)
            banner = new LicenceBanner("red", reason!, message!, tpl, values);
        else if (clock.Behind)
            banner = Banner("amber", "clock.behind",
                "This computer’s clock is more than a day behind. Set the correct date and time; licence dates are judged by the latest time seen.");
        else if (state == "grace")
            banner = Banner("amber", "licence.grace",
                "The plan has ended: :days grace days left. Renew it under Settings → Subscription; records keep working until then.",
                ("days", toEnd?.ToString() ?? "0"));
        else if (state == "trialing" && toEnd is { } d && d <= TrialWarnDays)
            banner = Banner("amber", "licence.trial_ending",
                d == 1
                    ? "The free trial ends in :days day. Choose a plan under Settings → Subscription to keep adding and changing records."
                    : "The free trial ends in :days days. Choose a plan under Settings → Subscription to keep adding and changing records.",
                ("days", d.ToString()));
        else if (daysOffline is { } o && o >= OfflineWarnDays)
            banner = Banner("amber", "licence.offline",
                "This computer has not reached DraraRix online for :days days. Connect it to the internet within :left days (Settings → Licence → Check now).",
                ("days", o.ToString()), ("left", untilOffline!.Value.ToString()));

        return new LicenceState(state, canWrite, reason, message, tpl, values,
            p, at, toEnd, daysOffline, untilOffline, clock, banner, false);
    }

    /// <summary>
    /// Fills the template from the key/value pairs; ToDictionary throws on a duplicate key.
    /// </summary>
    internal static LicenceBanner Banner(string level, string code, string tpl,
        params (string K, string V)[] args)
    {
        var d = args.ToDictionary(x => x.K, x => x.V);
        return new LicenceBanner(level, code, Text.Fill(tpl, d), tpl, d);
    }
}
