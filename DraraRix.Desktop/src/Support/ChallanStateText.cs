using System.Globalization;
using System.Windows.Data;
using DraraRix.Client;

namespace DraraRix.Desktop.Support
{
    /// <summary>Challan statuses as words — Open / Paid at bank / Replaced /
    /// Cancelled / Expired. "Open" is the rendering of "issued" (an
    /// unsettled challan); "Paid at bank" is for confirmed rows —
    /// "Paid" alone would read as fee-paid. Expiry overrides the stored
    /// status; any other status reads as Cancelled.</summary>
    public sealed class ChallanStateText : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-summary value, null included, renders as an empty string.
            if (value is not ChallanSummary c) return "";
            // Expiry is checked before Status, so an expired row never shows its stored status.
            if (c.Expired) return L.Instance.Get("Expired");
            return c.Status switch
            {
                "issued" => L.Instance.IsUrdu ? L.Instance.Get("Open (challan status)") : "Open",
                "confirmed" => L.Instance.Get("Paid at bank"),
                "superseded" => L.Instance.Get("Replaced"),
                _ => L.Instance.Get("Cancelled"),
            };
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
