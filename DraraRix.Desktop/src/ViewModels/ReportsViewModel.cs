/*
 * Wraps a challan list item for the challan report, turning its raw dates, amounts, late fee and
 * state into display text, and exposes whether a snapshot exists to reprint.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One challan as it appears on the challan report — a state
/// badge from the server, the amount, and the receipt it cleared into.</summary>
public sealed class ChallanReportRow
{
    public ChallanReportRow(ChallanListItem c) => C = c;

    public ChallanListItem C { get; }

    /// <summary>
    /// Formats a date as day and short month in the UI culture; unparseable input is shown
    /// unchanged and null becomes empty.
    /// </summary>
    static string Dm(string? ymd) => DateOnly.TryParse(ymd, System.Globalization.CultureInfo.InvariantCulture, out var d)
        ? d.ToString("dd MMM", L.Instance.Culture)
        : ymd ?? "";

    public string Issued => Dm(C.IssuedOn);
    public string DueValid => Dm(C.DueOn) + " · " + Dm(C.ValidUntil);
    public string Amount => Pkr.Format(C.AmountDue);
    /// <summary>
    /// Shown only when the late fee is positive; a zero fee adds no text.
    /// </summary>
    public string LateText => C.LateFee > 0 ? L.T("+:amount late", ("amount", Pkr.Format(C.LateFee))) : "";

    public string State => C.State;
    /// <summary>
    /// Any state not listed falls through to "Cancelled"; in English, "Open" is returned without
    /// going through the translator.
    /// </summary>
    public string StateText => C.State switch
    {
        "confirmed" => L.Instance.Get("Paid"),
        "open" => L.Instance.IsUrdu ? L.Instance.Get("Open (challan status)") : "Open",
        "expired" => L.Instance.Get("Expired unpaid"),
        "replaced" => L.Instance.Get("Replaced"),
        _ => L.Instance.Get("Cancelled"),
    };

    /// <summary>
    /// A cleared challan shows its receipt number and posting date; otherwise its closing reason,
    /// or a dash when none is given.
    /// </summary>
    public string Receipt => C.ReceiptNo is { } no ? no + " · " + Dm(C.PostingDate)
        : (!string.IsNullOrWhiteSpace(C.ClosedReason) ? C.ClosedReason : "—");

    public bool HasSnapshot => C.SnapshotId is not null;
}

public sealed record ReportPreset(string Key, string Text, bool Selected);
