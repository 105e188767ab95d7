/*
 * Holds the English texts that licence banners show, and the record that carries one banner with
 * its level, code, message, template and template arguments. The constant templates contain
 * placeholders (:days, plus :left in the offline text) that must be filled before display. Text
 * maps licence.* reason codes to fixed messages, and LicenceState.Refusal falls back to the
 * licence.not_activated entry when a state has no template.
 */
namespace DraraRix.Core.Licensing;

/// <summary>One displayable reason/banner.</summary>
public sealed record LicenceBanner(string Level, string Code, string Message, string Template, IReadOnlyDictionary<string, string> Args);

/// <summary>Reason texts; :days and :left are placeholders.</summary>
public static class Reasons
{
    /// <summary>
    /// These two texts differ only in the plural "days" versus the singular "day". For example, a
    /// :days value of 1 reads "ends in 1 day" with TrialEndingOne.
    /// </summary>
    public const string TrialEnding =
        "The free trial ends in :days days. Choose a plan under Settings → Subscription to keep adding and changing records.";
    public const string TrialEndingOne =
        "The free trial ends in :days day. Choose a plan under Settings → Subscription to keep adding and changing records.";
    public const string Grace =
        "The plan has ended: :days grace days left. Renew it under Settings → Subscription; records keep working until then.";
    /// <summary>
    /// Takes two placeholders: :days is the time since the last online confirmation, and :left is
    /// the days before writing closes. For example, 20 and 10 read "for 20 days … within 10 days".
    /// </summary>
    public const string Offline =
        "This computer has not reached DraraRix online for :days days. Connect it to the internet within :left days (Settings → Licence → Check now).";
    /// <summary>
    /// Has no placeholder, so it needs no substitution.
    /// </summary>
    public const string ClockBehind =
        "This computer’s clock is more than a day behind. Set the correct date and time; licence dates are judged by the latest time seen.";

    /// <summary>
    /// Keys are the reason codes. Refusal indexes this map directly, so removing the
    /// licence.not_activated key makes that fallback throw KeyNotFoundException. Only
    /// licence.offline_expired here carries a :days placeholder.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Text = new Dictionary<string, string>
    {
        ["licence.not_activated"] =
            "This computer is not activated yet. Every record can be viewed and fees collected; activate it under Settings → Licence to add and change records.",
        ["licence.awaiting_approval"] =
            "This school’s DraraRix account is waiting for approval by Fenrelia. Every record can be viewed and fees collected; adding and changing records opens once it is approved.",
        ["licence.declined"] =
            "This school’s DraraRix account was not approved. Every record can be viewed and fees collected; contact Fenrelia.",
        ["licence.suspended"] =
            "Fenrelia has suspended this school’s DraraRix account. Every record can be viewed and fees collected; contact Fenrelia.",
        ["licence.trial_over"] =
            "The free trial has ended. Every record can be viewed and fees collected; choose a plan (Settings → Subscription) to add and change records.",
        ["licence.plan_over"] =
            "The plan has ended, grace days included. Every record can be viewed and fees collected; renew the plan (Settings → Subscription) to add and change records.",
        ["licence.wrong_device"] =
            "This licence belongs to another computer (the database or a backup was moved here). Activate DraraRix on this computer with the school’s activation code.",
        ["licence.offline_expired"] =
            "This computer has not reached DraraRix online for :days days. Connect it to the internet and press Check now (Settings → Licence).",
        ["licence.revoked"] =
            "This computer was removed from the school’s licence. Activate it again with the activation code.",
        ["licence.tampered"] =
            "DraraRix files on this computer were changed. The licence is not renewed until DraraRix is reinstalled."
    };
}
