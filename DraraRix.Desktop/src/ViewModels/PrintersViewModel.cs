/*
 * Runs the Printers page. It lists the installed printers from the printer service, builds one
 * editable row per print group from the locally stored setup, and saves a row's edits back to the
 * store one row at a time. Load rebuilds both collections and then raises change notices for the
 * summary properties, which are computed on each read. Only one row is edited at a time: Edit
 * resets and closes any other open row, and the quick "use for" commands go through Edit before
 * filling in fields. TestPrint sends a built test page through the service and records the outcome
 * and a thumbnail in LastTest and the status message.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Services.Printing;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>The Printers page — where this computer's printers go, where every kind of document
/// prints, and a test page per machine. Each computer keeps its own settings.</summary>
public sealed partial class PrintersViewModel : ObservableObject, IPage
{
    private readonly LocalStore _store;
    private readonly IPrinterService _printers;
    private readonly ShellViewModel _shell;

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private bool _messageIsError;

    [ObservableProperty]
    private TestPrintResult? _lastTest;

    public PrintersViewModel(LocalStore store, IPrinterService printers, ShellViewModel shell)
    {
        _store = store;
        _printers = printers;
        _shell = shell;
        Actions = [new PageAction("Refresh printers", "arrows-clockwise", RefreshCommand, false)];
        // Re-word the rows when the language changes while this page is showing.
        L.Instance.PropertyChanged += (_, e) =>
        {
            // Groups.Count > 0 means the page has loaded at least once, and the shell check skips
            // hidden pages; Load keeps the edited row open across the rebuild.
            if (e.PropertyName == nameof(L.Locale) && Groups.Count > 0 && _shell.Page == this)
            {
                Load();
            }
        };
    }

    public string Key => "printers";
    public string Title => "Printers";
    public string Subtitle => "Where this computer prints receipts, challans, result cards and ID cards — each computer keeps its own";
    public IReadOnlyList<PageAction> Actions { get; }

    /// <summary>Every printer this computer can use.</summary>
    public ObservableCollection<PrinterRow> Printers { get; } = [];

    /// <summary>What prints where, on this computer, in document order.</summary>
    public ObservableCollection<PrintGroupRow> Groups { get; } = [];

    /// <summary>The name stamped on every test page.</summary>
    public string ComputerName => Environment.MachineName;
    public string PrintersLine
    {
        get
        {
            PrinterRow? dflt = Printers.FirstOrDefault(p => p.IsDefault);
            return dflt is null
                ? L.T(":n printers · no default printer", ("n", Printers.Count))
                : L.T(":n printers · default :name", ("n", Printers.Count),
                    ("name", Services.Printing.PrinterServices.Ltr(dflt.Name)));
        }
    }
    /// <summary>
    /// These counts are worked out on every read, so Load has to raise their change notices after
    /// it refills Printers.
    /// </summary>
    public int ReadyCount => Printers.Count(p => p.P.State is PrinterState.Ready or PrinterState.Busy);
    public int AttentionCount => Printers.Count(p => p.P.State is PrinterState.PaperOut or PrinterState.Offline or PrinterState.Error);
    /// <summary>How many documents have a printer of their own, out of all of them.</summary>
    public string GroupsSetUp => L.T(":n of :total", ("n", Groups.Count(g => g.Own)), ("total", Groups.Count));

    /// <summary>The receipt printer, if one was found.</summary>
    public string ReceiptPrinterLine
    {
        get
        {
            PrinterRow? receipt = Printers.FirstOrDefault(p => p.IsReceipt);
            return receipt is null ? L.Instance.Get("None found") : receipt.Name;
        }
    }

    public bool IsFake => _printers.IsFake;

    public Task LoadAsync()
    {
        Load();
        return Task.CompletedTask;
    }

    private void Load()
    {
        // One List call feeds both the printer rows and every group row, so they all see the same
        // snapshot of printers.
        IReadOnlyList<InstalledPrinter> installed = _printers.List();
        Printers.Clear();
        foreach (InstalledPrinter printer in installed)
        {
            Printers.Add(new PrinterRow(printer));
        }

        PrinterSetup saved = _store.LoadPrinters();
        // The general settings' printer is the fallback for any group with no saved entry of its
        // own; saved.Has tells the row whether it has one.
        string fallback = _store.LoadSettings().Printer;
        // The key of the open row is captured before Clear so the rebuilt row with that key
        // reopens; only the editing flag carries over, not the old row object.
        string? editing = Groups.FirstOrDefault(g => g.IsEditing)?.Key;
        Groups.Clear();
        foreach (PrintGroup group in PrintGroups.All)
        {
            var row = new PrintGroupRow(group, saved.Resolve(group.Key, fallback), saved.Has(group.Key), installed);
            if (row.Key == editing)
            {
                row.IsEditing = true;
            }

            Groups.Add(row);
        }

        // Each of these is a computed getter with no setter to raise its own change notice.
        foreach (string property in new[] { nameof(PrintersLine), nameof(ReadyCount), nameof(AttentionCount), nameof(GroupsSetUp), nameof(ReceiptPrinterLine) })
        {
            OnPropertyChanged(property);
        }
    }

    [RelayCommand]
    private void Refresh()
    {
        Load();
        Say(L.Instance.Get("Printer list refreshed."), error: false);
    }

    /// <summary>Open a document's row for editing, and close anything else that was being
    /// edited — one at a time.</summary>
    [RelayCommand]
    public void Edit(PrintGroupRow? row)
    {
        if (row is null)
        {
            return;
        }

        // The target row is skipped here, and it is reset just below anyway; each other open row
        // is reset before closing so its discarded edits don't linger.
        foreach (PrintGroupRow other in Groups.Where(g => !ReferenceEquals(g, row) && g.IsEditing))
        {
            other.Reset();
            other.IsEditing = false;
        }

        // Resetting the target too means reopening a row starts from its saved settings, not from
        // leftover edits.
        row.Reset();
        row.IsEditing = true;
    }

    [RelayCommand]
    private void Cancel(PrintGroupRow? row)
    {
        if (row is null)
        {
            return;
        }

        row.Reset();
        row.IsEditing = false;
    }

    [RelayCommand]
    public void Save(PrintGroupRow? row)
    {
        if (row is null)
        {
            return;
        }

        GroupPrintSettings edited = row.Edited;
        try
        {
            // Reloading from the store keeps the other groups' saved entries as they are on disk,
            // and With replaces only this group's entry. Every successful save marks the hint as
            // seen. Only IO and access errors are caught here; any other exception propagates.
            PrinterSetup next = _store.LoadPrinters().With(row.Key, edited) with { HintSeen = true };
            _store.SavePrinters(next);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Say(L.T("Could not save the printer settings: :reason", ("reason", ex.Message)), error: true);
            return;
        }

        // The row is updated only after the write succeeds, so a failed save leaves it open with
        // its edits intact.
        row.Saved(edited);
        row.IsEditing = false;
        _shell.PrinterHint = false;
        OnPropertyChanged(nameof(GroupsSetUp));
        Say(L.T(":group will print on :printer.", ("group", row.Label), ("printer", row.PrinterText)), error: false);
    }

    /// <summary>"Use this for receipts/cards" on a specific printer row.</summary>
    [RelayCommand]
    private void UseForReceipts(PrinterRow? printer)
    {
        // If there is no "receipts" group, the command does nothing.
        if (printer is null || Groups.FirstOrDefault(g => g.Key == "receipts") is not { } row)
        {
            return;
        }

        // Edit comes first because it calls Reset, which would overwrite the values filled in
        // below.
        Edit(row);
        row.EditPrinter = printer.Name;
        // Only the "receipt58" kind gets roll58; every other kind, including non-receipt printers,
        // gets roll80.
        row.EditPaper = printer.P.Kind == "receipt58" ? "roll58" : "roll80";
        row.EditOrientation = "auto";
    }

    [RelayCommand]
    private void UseForCards(PrinterRow? printer)
    {
        if (printer is null || Groups.FirstOrDefault(g => g.Key == "cards") is not { } row)
        {
            return;
        }

        Edit(row);
        row.EditPrinter = printer.Name;
        row.EditPaper = "cr80";
    }

    [RelayCommand]
    public void TestPrint(PrintGroupRow? row)
    {
        if (row is null)
        {
            return;
        }

        // While the row is open, the test uses its unsaved edits.
        GroupPrintSettings settings = row.IsEditing ? row.Edited : row.Settings;
        // What the row's "Default" box means when there is no document geometry to read it from.
        string fallback = settings.Paper != "auto" ? settings.Paper
            : row.Key == "cards" ? "cr80" : "a4";
        // Roll paper is never landscape. Example: challans with paper "auto" and orientation
        // "auto" give fallback "a4" and landscape true; receipts with the same settings give "a4"
        // portrait.
        var setup = new PageSetup(fallback, !PaperSizes.IsRoll(fallback)
            && (settings.Orientation == "landscape"
                || (settings.Orientation == "auto" && row.Key == "challans")));
        // This name is only stamped on the page. A null printer means the default printer, and if
        // none is flagged default the text reads "Windows default".
        string? target = settings.Printer ?? _printers.List().FirstOrDefault(p => p.IsDefault)?.Name
            ?? L.Instance.Get("Windows default");
        try
        {
            // The page is passed as a builder delegate, so Send decides when and whether to build
            // it.
            PrintSent sent = _printers.Send(new PrintRequest(
                () => TestPage.Build(row.Group, settings, setup, _shell.School, target), settings, setup,
                "DraraRix test page"));
            if (sent.Cancelled)
            {
                Say(L.Instance.Get("Printing cancelled"), error: false);
                return;
            }

            // For sheet paper this reads size, orientation and copies; roll sizes leave out the
            // orientation part.
            string size = L.Instance.Get(setup.Size.Label)
                + (setup.IsRoll ? "" : " · " + L.Instance.Get(setup.Landscape ? "Landscape" : "Portrait"))
                + " · " + L.T(sent.Copies == 1 ? ":n copy" : ":n copies", ("n", sent.Copies));
            // The thumbnail comes from a second TestPage.Build with the same inputs, not from the
            // page that was sent.
            LastTest = new TestPrintResult(
                L.T("Test page sent to :printer", ("printer", PrinterServices.Ltr(sent.Printer))),
                L.Instance.Get(row.Group.Label) + " · " + size,
                Picture(TestPage.Build(row.Group, settings, setup, _shell.School, target)), Ok: true);
            Say(L.T("Test page sent to :printer", ("printer", PrinterServices.Ltr(sent.Printer)))
                + (_printers.IsFake ? " " + L.Instance.Get("(preview only — nothing was printed)") : ""), error: false);
        }
        catch (PrintProblemException ex)
        {
            // PrintProblemException text is shown to the user as is.
            LastTest = new TestPrintResult(L.Instance.Get("Test page not printed"), ex.Text, Picture: null, Ok: false);
            Say(ex.Text, error: true);
        }
        catch (Exception ex) when (ex is PrintQueueException or PrintSystemException or InvalidOperationException or ArgumentException)
        {
            // For these errors the raw message goes only into the test result, while the status
            // line shows a generic prompt.
            LastTest = new TestPrintResult(L.Instance.Get("Test page not printed"), ex.Message, Picture: null, Ok: false);
            Say(L.Instance.Get("Not printed — check the printer and print again"), error: true);
        }
    }

    private void Say(string text, bool error)
    {
        Message = text;
        MessageIsError = error;
    }

    /// <summary>The page as it printed, small enough to show under the button.</summary>
    public static System.Windows.Media.ImageSource? Picture(System.Windows.Documents.FixedDocument doc, double maxWidth = 300)
    {
        // Only the first page is drawn; a document with no pages yields null.
        System.Windows.Documents.FixedPage? page = doc.Pages.FirstOrDefault()?.Child;
        if (page is null)
        {
            return null;
        }

        // The scale is twice the factor that fits maxWidth, capped at 2, and the DPI scales with
        // it so the bitmap keeps the page's logical size. Example: width 600 gives 1.0, a
        // 600-pixel bitmap at 96 DPI; width 100 gives 6, capped to 2, a 200-pixel bitmap at 192
        // DPI.
        double scale = Math.Min(2.0, maxWidth / page.Width * 2);
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)Math.Ceiling(page.Width * scale), (int)Math.Ceiling(page.Height * scale), 96 * scale, 96 * scale,
            System.Windows.Media.PixelFormats.Pbgra32);
        var visual = new System.Windows.Media.DrawingVisual();
        using (System.Windows.Media.DrawingContext dc = visual.RenderOpen())
        {
            // Pbgra32 starts transparent, so a white sheet is drawn first under the page.
            dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, page.Width, page.Height));
        }

        bitmap.Render(visual);
        bitmap.Render(page);
        // Freezing makes the bitmap read-only so it can be used from other threads.
        bitmap.Freeze();
        return bitmap;
    }
}
