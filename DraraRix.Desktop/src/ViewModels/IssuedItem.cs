using DraraRix.Client;
using DraraRix.Desktop.Support;
using System;
using System.Globalization;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One issued certificate in the issued list, with its kind's display name.</summary>
public sealed record IssuedItem(IssuedCertificate C, string KindText)
{
    /// <summary>
    /// Only the exact lowercase "cancelled" status counts as cancelled.
    /// </summary>
    public bool Cancelled => C.Status == "cancelled";

    /// <summary>
    /// An IssuedOn value that does not parse as a date is shown as the raw text instead of being
    /// dropped.
    /// </summary>
    public string Sub => KindText + " · " +
        (DateOnly.TryParse(C.IssuedOn, CultureInfo.InvariantCulture, out var d)
            ? d.ToString("d MMM yyyy", L.Instance.Culture)
            : C.IssuedOn);
}
