/*
 * Wraps client profile records as display rows, each record holding one client object and exposing
 * computed strings for a list row, translated through L.Instance and formatted in its culture.
 * Status and kind codes map to fixed English labels before translation; unknown codes fall through
 * to the raw code, except in DueItem, which falls back to "Due". Timestamps are shifted to a fixed
 * +05:00 offset before formatting. Every property is recomputed on each read.
 */
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>A fee due, as one row.</summary>
public sealed record DueItem(ProfileDue D)
{
    public string Sub => L.Instance.Get(D.Head) + " · " + L.T("due :date", ("date", Dates.Short(D.DueOn)));
    /// <summary>
    /// Any state not listed, including "due" itself, shows as "Due".
    /// </summary>
    public string StateText => L.Instance.Get(D.State switch
    {
        "paid" => "Paid",
        "overdue" => "Overdue",
        "part" => "Part paid",
        _ => "Due",
    });
}

/// <summary>A receipt, as one row.</summary>
public sealed record ReceiptItem(ProfilePayment P)
{
    public string Sub
    {
        get
        {
            // The time is shown at +05:00 whatever the machine's zone; 10:00 UTC shows as 03:00
            // PM.
            var when = P.PostedAt.ToOffset(System.TimeSpan.FromHours(5)).ToString("dd MMM yyyy, hh:mm tt", L.Instance.Culture);
            return when + (P.By is { Length: > 0 } ? " · " + P.By : "");
        }
    }

    /// <summary>
    /// Underscores become spaces and words are capitalised before lookup, so "bank_transfer" is
    /// looked up as "Bank Transfer".
    /// </summary>
    public string Title => P.ReceiptNo + " · " + L.Instance.Get(System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(
        P.Method.Replace('_', ' ')));

    public bool Refund => P.Kind == "refund";
}

/// <summary>A payment challan, as one row.</summary>
public sealed record ChallanItem(ProfileChallan C)
{
    /// <summary>
    /// DueOn is parsed with the invariant culture; if it does not parse, the raw string is shown
    /// instead.
    /// </summary>
    public string Due => L.T("due :date", ("date",
        System.DateOnly.TryParse(C.DueOn, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? d.ToString("dd MMM", L.Instance.Culture) : C.DueOn));

    /// <summary>
    /// Expired only matters while issued, so a confirmed challan stays "confirmed" even past its
    /// date.
    /// </summary>
    public string State => C.Status == "issued" && C.Expired ? "expired" : C.Status;

    public string StateText => L.Instance.Get(State switch
    {
        "issued" => "Open",
        "expired" => "Expired unpaid",
        "confirmed" => "Paid",
        "cancelled" => "Cancelled",
        "replaced" => "Replaced",
        _ => C.Status,
    });

    public decimal Total => C.AmountDue;
}

/// <summary>One line of the activity timeline, as one row.</summary>
public sealed record TimelineItem(TimelineEvent E)
{
    /// <summary>The Phosphor name past the prefix, all the icon helpers take.</summary>
    public string Icon => E.Icon.StartsWith("ph-", System.StringComparison.Ordinal) ? E.Icon[3..] : E.Icon;
    public string When => E.At.ToOffset(System.TimeSpan.FromHours(5)).ToString("dd MMM yyyy", L.Instance.Culture);
}

/// <summary>A signed document in the family's drawer.</summary>
public sealed record DocumentItem(ProfileDocument D)
{
    /// <summary>
    /// A non-null Label always wins over the kind's name.
    /// </summary>
    public string Title => D.Label ?? L.Instance.Get(D.Kind switch
    {
        "receipt" => "Receipt", "refund_receipt" => "Refund receipt",
        "bank_challan" => "Fee challan", "result_card" => "Result card", "student_card" => "ID card",
        "leaving_certificate" => "School Leaving Certificate", "character_certificate" => "Character Certificate",
        "bonafide_certificate" => "Bonafide Certificate", _ => D.Kind,
    });

    /// <summary>
    /// Any unlisted kind, refund_receipt included, gets the receipt icon.
    /// </summary>
    public string Icon => D.Kind switch
    {
        "bank_challan" => "bank", "result_card" => "exam", "student_card" => "identification-card",
        "leaving_certificate" or "character_certificate" or "bonafide_certificate" => "certificate", _ => "receipt",
    };

    /// <summary>
    /// A missing CreatedAt gives an empty string.
    /// </summary>
    public string When => D.CreatedAt?.ToOffset(System.TimeSpan.FromHours(5)).ToString("dd MMM", L.Instance.Culture) ?? "";
}
