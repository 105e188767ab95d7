/*
 * Shows a stored document snapshot in a viewer window and prints it on request. OpenAsync builds
 * the window, awaits the printer's LoadAsync for the snapshot and optional copy list, and then
 * fills in the title, heading, print-button label and viewer before showing the window. The title
 * comes from the document's kind and data, and the heading adds the creation time and a hash
 * prefix. The snapshot id and copy list are kept in fields, so Print_Click and the Ctrl+P binding
 * pass PrintDocumentAsync the same arguments that were used to load the preview.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Client;
namespace DraraRix.Desktop.Views;

public partial class DocumentWindow : Window
{
    private readonly DocumentPrinter _printer;
    private readonly string _snapshotId;
    private readonly IReadOnlyCollection<string>? _copies;

    /// <summary>
    /// Private, so windows come only from OpenAsync, which shows one only after its document has
    /// loaded.
    /// </summary>
    private DocumentWindow(DocumentPrinter printer, string snapshotId, IReadOnlyCollection<string>? copies, string? status)
    {
        InitializeComponent();
        _printer = printer; _snapshotId = snapshotId; _copies = copies;

        FlowDirection = L.Instance.Direction;
        // The status is a localisation key; null leaves the line empty.
        Status.Text = status is null ? "" : L.Instance.Get(status);

        // Ctrl+P runs the same handler as the button and does nothing while the button is
        // disabled, so it cannot start a second print while one is running.
        InputBindings.Add(new KeyBinding(new Relay(() => { if (PrintButton.IsEnabled) Print_Click(this, new RoutedEventArgs()); }), Key.P, ModifierKeys.Control));
    }

    public static async Task<DocumentWindow> OpenAsync(Window? owner, DocumentPrinter printer, string snapshotId,
        IReadOnlyCollection<string>? copies = null, string? status = null)
    {
        var window = new DocumentWindow(printer, snapshotId, copies, status) { Owner = owner };
        var (document, fixedDocument) = await printer.LoadAsync(snapshotId, copies);

        // An explicit copy list wins; otherwise the length of the layout's "copies" array is used,
        // else 1. For example, no list and a layout of {"copies":["a","b"]} gives 2, so the button
        // reads "Print :n copies" with n = 2.
        var copyCount = copies?.Count
                        ?? (document.Layout.ValueKind == JsonValueKind.Object && document.Layout.TryGetProperty("copies", out var arr) && arr.ValueKind == JsonValueKind.Array ? arr.GetArrayLength() : 1);
        // The reference is the first field present, in the order receipt_no, challan_no,
        // serial_no, voucher_no; with none of them it is empty.
        var reference = document.Data.TryGetProperty("receipt_no", out var r) ? r.GetString()
            : document.Data.TryGetProperty("challan_no", out var ch) ? ch.GetString()
            : document.Data.TryGetProperty("serial_no", out var sn) ? sn.GetString()
            : document.Data.TryGetProperty("voucher_no", out var v) ? v.GetString() : "";
        string kind;
        switch (document.Kind)
        {
            case "bank_challan": kind = L.Instance.Get("Fee challan"); break;
            case "refund_receipt": kind = L.Instance.Get("Refund receipt"); break;
            case "student_card": kind = L.Instance.Get("ID card") + " · " + (document.Data.TryGetProperty("name", out var n0) ? n0.GetString() : ""); break;
            default:
                 // Certificates are labelled by their own title and the holder's name rather than
                 // by a fixed word.
                 if (DocumentPages.IsCertificate(document.Kind))
                    kind = (document.Data.TryGetProperty("title", out var t0) ? t0.GetString() : "") + " · " +
                           (document.Data.TryGetProperty("name", out var nm0) ? nm0.GetString() : "");
                else switch (document.Kind)
                {
                    case "payslip": kind = L.Instance.Get("Salary slip"); break;
                    case "staff_attendance": kind = L.Instance.Get("Staff attendance register"); break;
                    case "result_card": kind = L.Instance.Get("Result card"); break;
                    case "admit_card": kind = L.Instance.Get("Roll number slip"); break;
                    case "date_sheet": kind = L.Instance.Get("Date sheet"); break;
                    case "gazette": kind = L.Instance.Get("Result gazette"); break;
                    case "receipt": kind = L.Instance.Get("Receipt"); break;
                    case "transport_route": kind = L.Instance.Get("Driver’s list"); break;
                    case "admission_form": kind = L.Instance.Get("Admission form") + " · " + (document.Data.TryGetProperty("name", out var en) ? en.GetString() : ""); break;
                    default:
                        // Unknown kinds use the data's title when it is a string, and fall back to
                        // "Receipt" otherwise.
                        kind = document.Data.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : L.Instance.Get("Receipt"); break;
                }
                break;
        }

        window.Title = $"{kind} {reference}";
        // The creation time is shown at a fixed UTC+5 offset on a 12-hour clock in invariant
        // culture, followed by the first 10 characters of the hash.
        window.Heading.Text = $"{kind} {reference} · {L.T("frozen :at", ("at", document.CreatedAt.ToOffset(TimeSpan.FromHours(5)).ToString("dd/MM/yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture)))} · {document.Sha256[..10]}";
        window.PrintButton.Content = L.T(copyCount == 1 ? "Print 1 copy" : "Print :n copies", ("n", copyCount));
        window.Viewer.Document = fixedDocument;
        window.Show();
        return window;
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        PrintButton.IsEnabled = false;
        // The button stays disabled across the await, so extra clicks or Ctrl+P presses cannot
        // queue another print. It is re-enabled whatever the outcome.
        var outcome = await _printer.PrintDocumentAsync(_snapshotId, _copies);

        // On a declined dialog there's nothing to say at all.
        Status.Text = outcome.Cancelled ? "" : (outcome.Ok ? L.Instance.Get("Sent to printer") : outcome.Message);
        PrintButton.IsEnabled = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// A minimal command that can always run. The enabled check lives in the action passed in, so
    /// CanExecuteChanged never needs to fire.
    /// </summary>
    private sealed class Relay : System.Windows.Input.ICommand
    {
        private readonly Action _run;
        public Relay(Action run) => _run = run;
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => _run();
    }
}
