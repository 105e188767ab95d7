namespace DraraRix.Client;

/// <summary>
/// The local mirror of the messaging add-on: whether this node bills per
/// message for SMS and WhatsApp, the prices snapshotted at enablement, and
/// the last balance the Cloud pushed down. Authority stays with the Cloud —
/// the account, the FX rate, and the balance; these are the node's own
/// record of what it was sold.
/// </summary>
/// <param name="Sandbox">
/// <c>true</c> when this node was enabled against the Cloud's sandbox
/// account (<c>payments_env=test</c>): nothing sent was real, and nothing
/// was charged to the real account.
/// </param>
/// <param name="WhatsappNumber">
/// The operator's WhatsApp number, verified by Meta before WhatsApp sends.
/// Empty while unset — WhatsApp stays off until one is set.
/// </param>
/// <param name="RemoteBalance">
/// The buyer's remaining messaging balance as the Cloud last reported it;
/// <c>null</c> until the first sync lands one.
/// </param>
public sealed record MessagingAddon(
    string Id,
    string Status,
    bool Sandbox,
    bool SmsEnabled,
    string SmsRoute,
    string SmsSender,
    decimal SmsRate,
    bool WhatsappEnabled,
    string WhatsappNumber,
    decimal WhatsappRate,
    decimal CreditLimit,
    decimal? RemoteBalance,
    DateTimeOffset? RemoteSyncedAt);
