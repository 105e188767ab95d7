using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// Shared rendering helpers for the messaging screens.
public static partial class MessageFormat
{
    /// <summary>
    /// Fixed UTC+5 offset, so shown times never depend on the machine's own time zone.
    /// </summary>
    static readonly TimeSpan Karachi = TimeSpan.FromHours(5);

    /// <summary>
    /// The am/pm marker comes from the invariant culture and is lowercased, so it reads "am"/"pm"
    /// in every UI language. For example, 14:05 UTC on 3 March shows as "3 Mar, 7:05 pm".
    /// </summary>
    public static string When(DateTimeOffset t) =>
        t.ToOffset(Karachi).ToString("d MMM, h:mm ", L.Instance.Culture) +
        t.ToOffset(Karachi).ToString("tt", CultureInfo.InvariantCulture).ToLowerInvariant();

    public static string Rs(decimal amount) => Pkr.Format(amount);

    /// <summary>
    /// Relies on Pkr.Format emitting exactly "Rs " as a prefix. Any other prefix is left in place.
    /// </summary>
    public static string Figure(decimal amount) => Pkr.Format(amount).Replace("Rs ", "", StringComparison.Ordinal);

    [System.Text.RegularExpressions.GeneratedRegex("\\p{IsArabic}")]
    public static partial System.Text.RegularExpressions.Regex Arabic();

    /// <summary>
    /// Any single character in the Arabic script block counts as Urdu. Null counts as not Urdu.
    /// </summary>
    public static bool IsUrdu(string? text) => text is not null && Arabic().IsMatch(text);

    public static string EventLabel(IEnumerable<NotificationEvent>? events, string key) =>
        // Falls back to the key itself so a wording change never blanks the history.
        events?.FirstOrDefault(e => e.Key == key) is { } hit ? L.Instance.Get(hit.Label) : key;
}

/// <summary>
/// One section in the composer's picker. The selection lives here rather than
/// on <see cref="MessageSection"/> because that record is the wire format.
/// </summary>
public sealed partial class MessageSectionItem(MessageSection s) : ObservableObject
{
    public MessageSection S { get; } = s;
    public string Label => S.Class + " " + S.Name;

    [ObservableProperty]
    private bool _on;
}

/// <summary>
/// One chip in the messages inbox filter — a delivery state and how many
/// messages are currently in it, so the operator sees where their attention is
/// needed before they click.
/// </summary>
public sealed record MessageFilter(string Status, string Label, int Count, bool Active)
{
    public string Text => L.Instance.Get(Label);

    /// <summary>
    /// Zero gives an empty string, so an empty state shows no number on its chip rather than "0".
    /// </summary>
    public string CountText => Count > 0 ? Count.ToString("#,0", CultureInfo.InvariantCulture) : "";
}

/// <summary>
/// One deferred message and what held it.
/// </summary>
public sealed class MessageOutboxItem(OutboxMessage m, IReadOnlyList<NotificationEvent> events)
{
    public OutboxMessage M { get; } = m;
    /// <summary>
    /// The stored number carries no leading plus, so one is added for display.
    /// </summary>
    public string Phone => "+" + M.ToPhone;
    public string ChannelIcon => M.Channel == "sms" ? "chat-text" : "whatsapp-logo";
    public bool Urdu => MessageFormat.IsUrdu(M.Body);
    public string About => M.Student is { Length: > 0 }
        ? L.T("about :name", ("name", M.Student)) : "";
    public string Type => MessageFormat.EventLabel(events, M.Event);
    public string Created => MessageFormat.When(M.CreatedAt);

    public string StatusText => M.Status switch
    {
        "sent" when M.Delivery is { } d => L.Instance.Get(d switch
        {
            "delivered" => "Delivered", "read" => "Read", _ => "Not delivered",
        }),
        "sent" => L.Instance.Get("Sent"),
        "queued" => L.Instance.Get("Waiting"),
        "sending" => L.Instance.Get("Sending"),
        "held" => L.Instance.Get("Held"),
        "failed" => L.Instance.Get("Failed"),
        _ => L.Instance.Get("Cancelled"),
    };

    // Tone for the status pill. Delivery overrides sent: "sent" only means the
    // operator took it, not that the parent's phone got it.
    public string Tone => M.Status switch
    {
        "sent" when M.Delivery is not null => M.Delivery == "undelivered" ? "danger" : "success",
        "sent" => "success",
        "queued" or "sending" => "info",
        "held" => "warning",
        "failed" => "danger",
        _ => "muted",
    };

    // What to say under the status.
    public string StatusNote => M.Status switch
    {
        "sent" when M.Delivery is not null
            => M.DeliveredAt is { } d
                ? MessageFormat.When(d)
                : M.DeliveryError ?? "",
        _ => M.HoldReason ?? (M.Status == "failed" ? M.Error : null) ?? "",
    };

    // "—" rather than zero: nothing has been spent on it yet.
    public string Cost => M.Charge > 0 ? MessageFormat.Figure(M.Charge) : "—";

    // An SMS split into several parts, named in the row so the operator knows
    // why the cost is what it is.
    public string PartsText => M.Channel == "sms" && M.Parts > 1
        ? L.T(":n parts", ("n", M.Parts)) : "";

    /// <summary>
    /// Only held messages can be retried. Failed ones cannot.
    /// </summary>
    public bool CanRetry => M.Status == "held";

    /// <summary>
    /// Parses as (status is queued or held) and charge &lt;= 0, so anything already charged can
    /// never be cancelled.
    /// </summary>
    public bool CanCancel => M.Status is "queued" or "held" && M.Charge <= 0;
}

/// <summary>One batch of messages and what came of it, where it is.</summary>
public sealed class MessageBatchItem(MessageBatch b, bool selected)
{
    public MessageBatch B { get; } = b;
    /// <summary>
    /// Fee reminders are told apart by event key alone. Every other event shows as an announcement.
    /// </summary>
    public bool Reminder => B.Event == "fees.reminder";
    public string Icon => Reminder ? "hourglass-medium" : "megaphone-simple";

    /// "All classes · 3 Mar, 9:15 am · sender"
    public string Meta =>
        L.Instance.Get(B.Audience) + " · " + MessageFormat.When(B.CreatedAt) +
        (B.ByName is { Length: > 0 } by ? " · " + by : "");

    /// <summary>
    /// Reads like "40 / 42 sent", with sent counted against all recipients.
    /// </summary>
    public string SentText => L.T(":sent / :total sent", ("sent", B.Sent), ("total", B.Recipients));

    // Leads with how many did not get there; otherwise what the batch cost.
    public string Note => B.Problems > 0
        ? L.T(":n need attention", ("n", B.Problems))
        : "Rs " + MessageFormat.Figure(B.Cost);

    public bool Problems => B.Problems > 0;
    public bool Selected { get; } = selected;
}

/// <summary>
/// One row of the "where the credit goes" breakdown. The notification name is
/// localised here rather than at the server, so the history keeps working if
/// a notification is renamed.
/// </summary>
public sealed class MessageSpendItem(MessageSpend s, IReadOnlyList<NotificationEvent> events)
{
    public MessageSpend S { get; } = s;
    public string Icon => S.Channel == "sms" ? "chat-text" : "whatsapp-logo";
    public string Label => MessageFormat.EventLabel(events, S.Event);
    public string Count => S.N.ToString("#,0", CultureInfo.InvariantCulture);
    public string Cost => " · Rs " + MessageFormat.Figure(S.Cost);
}

/// <summary>
/// One credit order and where it stands. The reference field lives here
/// rather than on <see cref="CreditOrder"/> because that record arrives from
/// the wire and is shared with the client.
/// </summary>
public sealed partial class MessageOrderItem(CreditOrder o) : ObservableObject
{
    public CreditOrder O { get; } = o;
    /// <summary>
    /// Format "#,0" shows no fractional part, so 12500 becomes "Rs 12,500".
    /// </summary>
    public string Amount => "Rs " + O.Amount.ToString("#,0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any status not listed, including unknown ones, shows as Cancelled. Keep this in step with
    /// Tone.
    /// </summary>
    public string StatusText => L.Instance.Get(O.Status switch
    {
        "submitted" => "Being verified",
        "requested" => "Requested",
        "paid" => "Paid",
        _ => "Cancelled",
    });

    // Tone for the status pill; mirrors StatusText above.
    public string Tone => O.Status switch
    {
        "requested" => "warning",
        "submitted" => "info",
        "paid" => "success",
        _ => "muted",
    };

    /// <summary>
    /// Only requested orders take a reference. Submitted ones are already being verified.
    /// </summary>
    public bool Requested => O.Status == "requested";

    [ObservableProperty]
    private string _reference = "";
}
