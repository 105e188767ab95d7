using System.Collections.Concurrent;
using System.Windows.Documents;

namespace DraraRix.Desktop.Services.Printing;

/// <summary>The answer a print returns: what printed, and whether anything did.</summary>
public sealed record PrintSent(string Printer, int Copies, bool Cancelled = false);

/// <summary>Names, labels and problem wording shared by both printer services.</summary>
public static class PrinterServices
{
    /// <summary>
    /// The ":name" token is left in the text for the caller to fill; the exception carries the
    /// printer name beside it rather than replacing it here.
    /// </summary>
    public const string Missing = "The printer “:name” is not on this computer. Choose a printer in Settings → Printers.";
    public const string NoPrinter = "No printer is installed on this computer. Add one in Windows, then choose it in Settings → Printers.";

    /// <summary>
    /// The printer service for this run: the real spooler, and a fake one under
    /// <c>--snapshot</c> so screenshots never hit a real printer.
    /// </summary>
    public static IPrinterService Create()
        => System.Environment.GetCommandLineArgs().Contains("--snapshot") ? new FakePrinterService() : new WindowsPrinterService();

    /// <summary>
    /// A printer name in left-to-right marks. A name that is Latin (HP, Epson, an
    /// IP label) placed next to right-to-left text reads the wrong way round; LRM
    /// before and after keeps it together whatever the surrounding text.
    /// </summary>
    public static string Ltr(string name)
        => name.Length == 0 ? name : "\u200E" + name + "\u200E";

    /// <summary>
    /// What kind of device a spooler entry is, read from its name, driver and
    /// port. A card printer may talk on an <c>IP_</c> port, the same prefix a
    /// network receipt printer uses, and Microsoft's Print to PDF is a port
    /// called <c>PORTPROMPT:</c>. PDF and the other virtual printers decide first.
    /// </summary>
    public static string Classify(string name, string driver = "", string port = "")
    {
        // Name, driver and port are joined with spaces and lowercased, so every word list below
        // holds lowercase text and a word may match in any of the three.
        var haystack = (name + " " + driver + " " + port).ToLowerInvariant();
        string[] files = ["pdf", "xps", "onenote", "fax", "send to", "snagit"];
        // The port test is separate because "PORTPROMPT:" carries none of the file words;
        // "Microsoft Print to PDF" would match "pdf" anyway, but a renamed queue on that port
        // would not.
        if (files.Any(haystack.Contains) || port.StartsWith("PORTPROMPT", StringComparison.OrdinalIgnoreCase))
            return "file";

        // Card printers before receipt printers: a card printer may talk on an IP_
        // port, the very prefix a network thermal uses.
        string[] cards = ["evolis", "fargo", "magicard", "datacard", "entrust", "zebra zc", "zxp",
            "hid ", "idp smart", "smart-", "card printer", "primacy", "zenius", "badgy", "pointman"];
        // Some card words end in a space or hyphen ("hid ", "smart-") so they only match as a word
        // start, not inside a longer word.
        if (cards.Any(haystack.Contains)) return "card";

        // A full-size printer comes before the receipt words below.
        string[] page = ["laserjet", "deskjet", "officejet", "pixma", "ecotank", "mfc", "imagerunner",
            "workcentre", "bizhub", "ecosys", "lbp"];
        // An empty kind means an ordinary page printer; KindLabel shows nothing for it.
        if (page.Any(haystack.Contains)) return "";

        // Receipt printers are named by their width, so the width comes from the
        // name where there is one; a receipt printer that says nothing is 80 mm.
        string[] receipt = ["pos", "receipt", "thermal", "tm-t", "tm-m", "tsp", "xp-", "rp-", "zj-",
            "gp-", "bc-", "black copper", "blackcopper", "xprinter", "rongta", "sewoo", "bixolon",
            "srp-", "citizen", "hprt", "sunmi", "posiflex", "80mm", "58mm", "generic / text only"];
        // A name with no receipt word is a page printer as well, so unknown devices fall to ""
        // rather than a receipt width.
        if (!receipt.Any(haystack.Contains)) return "";
        // 58 mm only when "58" appears and "80" does not: "BC-58 80mm" is receipt80, "ZJ-5890" is
        // receipt80 too because it holds "80", and a bare "POS" is receipt80.
        return haystack.Contains("58") && !haystack.Contains("80") ? "receipt58" : "receipt80";
    }

    public static string KindLabel(string kind) => kind switch
    {
        "receipt80" => "Receipt printer · 80 mm",
        "receipt58" => "Receipt printer · 58 mm",
        "card" => "Card printer",
        "file" => "Saves to a file",
        _ => "",
    };

    public static string StateLabel(PrinterState s) => s switch
    {
        PrinterState.Ready => "Ready",
        PrinterState.Busy => "Busy",
        PrinterState.Offline => "Offline",
        PrinterState.PaperOut => "Paper out",
        _ => "Error",
    };

    /// <summary>
    /// What to say when a printer cannot take a job, or <c>null</c> when it can.
    /// One wording for both services.
    /// </summary>
    public static string? Problem(PrinterState s) => s switch
    {
        PrinterState.Offline => "The printer “:name” is offline. Switch it on and check its cable or network, then print again.",
        PrinterState.PaperOut => "The printer “:name” is out of paper. Load paper, then print again.",
        PrinterState.Error => "The printer “:name” has a problem (jammed, door open or an error). Check it, then print again.",
        _ => null,
    };
}

/// <summary>
/// The live spooler, read with <c>LocalPrintServer</c> and printed with
/// <c>PrintDialog</c>. The list asks for local and connected queues, so a
/// printer shared over the network is offered too.
/// </summary>
public sealed class WindowsPrinterService : IPrinterService
{
    public bool IsFake => false;

    public IReadOnlyList<InstalledPrinter> List()
    {
        try
        {
            using var server = new System.Printing.LocalPrintServer();
            string? def = null;
            // The default is read separately because this call throws on a computer with no
            // printers; a null default leaves every entry with IsDefault false.
            try { def = System.Printing.LocalPrintServer.GetDefaultPrintQueue()?.FullName; }
            catch (System.Printing.PrintSystemException) { /* no printers installed at all */ }

            var list = new List<InstalledPrinter>();
            foreach (var q in server.GetPrintQueues([
                         System.Printing.EnumeratedPrintQueueTypes.Local,
                         System.Printing.EnumeratedPrintQueueTypes.Connections]))
            {
                // Each queue is disposed once its details are copied into the record; nothing
                // keeps a reference to it.
                using (q)
                {
                    string driver = "", port = "";
                    // Driver and port are optional extras for Classify; a queue whose driver or
                    // port cannot be read still lists, with empty strings.
                    try { driver = q.QueueDriver?.Name ?? ""; port = q.QueuePort?.Name ?? ""; } catch (System.Printing.PrintSystemException) { }
                    list.Add(new InstalledPrinter(q.FullName, StateOf(q), q.FullName == def,
                        PrinterServices.Classify(q.FullName, driver, port), driver, port, q.Location ?? ""));
                }
            }
            // Default printer first, then the rest by name ignoring case, so the list order does
            // not depend on the spooler.
            return list.OrderByDescending(p => p.IsDefault)
                .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception e) when (e is System.Printing.PrintSystemException or System.InvalidOperationException)
        {
            // No print system on the computer at all (or it is broken): an empty
            // list lets the cashier keep working.
            return [];
        }
    }

    /// <summary>
    /// One printer's state, refreshed first because the spooler caches the queue's
    /// status.
    /// </summary>
    public static PrinterState StateOf(System.Printing.PrintQueue q)
    {
        try
        {
            q.Refresh();
            // The order decides which state wins when several flags are set: unreachable beats
            // paper, paper beats error, and any problem beats busy.
            if (q.IsOffline || q.IsNotAvailable || q.IsServerUnknown || q.IsPendingDeletion) return PrinterState.Offline;
            if (q.IsOutOfPaper || q.HasPaperProblem) return PrinterState.PaperOut;
            // A paused queue counts as an error, so Send refuses it with the "has a problem"
            // wording rather than queuing behind the pause.
            if (q.IsInError || q.IsPaperJammed || q.IsDoorOpened || q.NeedUserIntervention || q.IsOutOfMemory || q.IsPaused)
                return PrinterState.Error;
            // Queued jobs alone make a printer Busy; Busy is not a problem, so Send still prints
            // to it.
            if (q.IsBusy || q.IsPrinting || q.IsProcessing || q.IsWaiting || q.NumberOfJobs > 0) return PrinterState.Busy;
            return PrinterState.Ready;
        }
        catch (System.Printing.PrintSystemException) { return PrinterState.Error; }
    }

    public PrintSent Send(PrintRequest request)
    {
        var settings = request.Settings;
        var queue = Find(settings.Printer);

        // Check the printer before anything is built or a dialog opens: a printer
        // that is offline or out of paper should say so in one sentence.
        string? problem = PrinterServices.Problem(StateOf(queue));
        if (problem is not null) throw new PrintProblemException(problem, queue.FullName);
        var dialog = new System.Windows.Controls.PrintDialog
        {
            PrintQueue = queue,
            PrintTicket = queue.DefaultPrintTicket?.Clone() ?? new System.Printing.PrintTicket(),
        };
        // A copy count below 1 prints one copy and above MaxCopies prints MaxCopies: 0 gives 1, 12
        // gives 9.
        int copies = System.Math.Clamp(settings.Copies, 1, GroupPrintSettings.MaxCopies);

        // One document to read the page size and paper source off; each copy is then
        // a fresh tree (a FixedDocument cannot be parented twice).
        var sample = request.Build();
        // The page setup must be applied to the ticket before the dialog opens or the imageable
        // area is read, so both see the chosen paper.
        PageSetups.Apply(dialog.PrintTicket, request.Setup, sample);

        System.Windows.Rect? imageable;
        if (settings.ShowDialog)
        {
            // Page ranges are turned off because every copy is printed whole through FitPaginator.
            dialog.UserPageRangeEnabled = false;
            bool? ok = dialog.ShowDialog();
            // A dialog closed without OK returns zero copies and Cancelled, and nothing is sent.
            if (ok != true) return new PrintSent(dialog.PrintQueue?.FullName ?? queue.FullName, 0, true);

            // The dialog may have moved to another printer; check the one that was
            // chosen, not the one the settings asked for.
            var chosen = dialog.PrintQueue;
            if (chosen is not null)
            {
                string? theirProblem = PrinterServices.Problem(StateOf(chosen));
                if (theirProblem is not null) throw new PrintProblemException(theirProblem, chosen.FullName);
            }
            imageable = Imageable(dialog);
        }
        else imageable = Imageable(dialog);

        // Copies are separate jobs, one PrintDocument each; the sample built for the setup is
        // reused as the first copy so it is not built twice.
        for (int i = 0; i < copies; i++)
        {
            var doc = i == 0 ? sample : request.Build();
            dialog.PrintDocument(new FitPaginator(doc.DocumentPaginator, request.Setup, imageable, settings.FitToPage),
                request.Title);
        }
        // The name reported is the queue actually used, which may differ from the one the settings
        // asked for after the dialog.
        return new PrintSent(dialog.PrintQueue?.FullName ?? queue.FullName, copies);
    }

    /// <summary>
    /// Find a queue by full name, by short name, or fall back to the default when
    /// no name is given.
    /// </summary>
    private static System.Printing.PrintQueue Find(string? name)
    {
        try
        {
            // A blank or whitespace-only name means the default printer, not a printer called "".
            if (string.IsNullOrWhiteSpace(name))
                return System.Printing.LocalPrintServer.GetDefaultPrintQueue()
                       ?? throw new PrintProblemException(PrinterServices.NoPrinter, "");

            using var server = new System.Printing.LocalPrintServer();
            var queues = server.GetPrintQueues([
                System.Printing.EnumeratedPrintQueueTypes.Local,
                System.Printing.EnumeratedPrintQueueTypes.Connections]);
            // Full name wins over short name, so a network queue whose short name matches a local
            // queue's full name is not chosen by mistake.
            return queues.FirstOrDefault(q => string.Equals(q.FullName, name, StringComparison.OrdinalIgnoreCase))
                   ?? queues.FirstOrDefault(q => string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase))
                   ?? throw new PrintProblemException(PrinterServices.Missing, name);
        }
        catch (System.Printing.PrintSystemException)
        {
            // Any spooler failure while searching becomes the same wording as a missing printer,
            // keyed by whether a name was given.
            throw new PrintProblemException(string.IsNullOrWhiteSpace(name) ? PrinterServices.NoPrinter : PrinterServices.Missing, name ?? "");
        }
    }

    private static System.Windows.Rect? Imageable(System.Windows.Controls.PrintDialog dialog)
    {
        try
        {
            // The printable area depends on the ticket, so it is read after the page setup and any
            // dialog changes.
            var area = dialog.PrintQueue?.GetPrintCapabilities(dialog.PrintTicket)?.PageImageableArea;
            return area is null ? null : new System.Windows.Rect(area.OriginWidth, area.OriginHeight,
                area.ExtentWidth, area.ExtentHeight);
        }
        catch (Exception e) when (e is System.Printing.PrintSystemException or System.ArgumentException or System.InvalidOperationException)
        {
            // With no printable area known, FitPaginator gets null and must work from the page
            // size alone.
            return null;
        }
    }
}

/// <summary>
/// No printer touched, and every job kept. The fake presents six machines,
/// including ones that need attention, so the warning states can be shown.
/// </summary>
public sealed class FakePrinterService : IPrinterService
{
    public bool IsFake => true;
    public List<InstalledPrinter> Printers { get; }
    /// <summary>
    /// Each job keeps the built document so screenshots and tests can look at what would have
    /// printed.
    /// </summary>
    public List<(string printer, PrintRequest request, FixedDocument document)> Jobs { get; }

    public FakePrinterService()
    {
        // Kinds here are written out by hand; they match what Classify would give for these names,
        // drivers and ports.
        Printers =
        [
            new("HP LaserJet Pro M404dn (Office)", PrinterState.Ready, true, "", "HP LaserJet Pro M404-M405 PCL 6", "IP_192.168.1.40", ""),
            new("BlackCopper BC-85AC Receipt", PrinterState.Ready, false, "receipt80", "BC-85AC", "USB001", ""),
            new("Evolis Primacy 2", PrinterState.Ready, false, "card", "Evolis Primacy 2", "USB002", ""),
            new("Canon LBP2900 (Exam cell)", PrinterState.PaperOut, false, "", "Canon LBP2900", "USB003", ""),
            new("Epson L3250 Series (Staff room)", PrinterState.Offline, false, "", "EPSON L3250 Series", "WSD-6f1c", ""),
            new("Microsoft Print to PDF", PrinterState.Ready, false, "file", "Microsoft Print To PDF", "PORTPROMPT:", ""),
        ];
        Jobs = [];
    }

    public IReadOnlyList<InstalledPrinter> List() => Printers.ToList();

    public PrintSent Send(PrintRequest request)
    {
        string? name = request.Settings.Printer;
        // Unlike the real service, the fake matches only the name shown in the list and treats
        // only null, not blank, as the default.
        var chosen = name is not null
            ? Printers.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
              ?? throw new PrintProblemException(PrinterServices.Missing, name)
            : Printers.FirstOrDefault(x => x.IsDefault)
              ?? throw new PrintProblemException(PrinterServices.NoPrinter, "");

        // The same checks the real service makes, so the fake behaves like one.
        string? problem = PrinterServices.Problem(chosen.State);
        if (problem is not null) throw new PrintProblemException(problem, chosen.Name);

        // Build once so anything wrong in the data still throws here.
        Jobs.Add((chosen.Name, request, request.Build()));
        // Only one document is built and kept whatever the copy count, but the count reported is
        // clamped the same way the real service clamps it.
        return new PrintSent(chosen.Name, Math.Clamp(request.Settings.Copies, 1, GroupPrintSettings.MaxCopies));
    }
}
