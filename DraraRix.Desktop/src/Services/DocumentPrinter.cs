using System.Printing;
using System.Text.Json;
using System.Windows.Documents;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services.Printing;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Services;

/// <summary>
/// Fetches the frozen snapshot, builds the print pages from its immutable data and layout blob (every
/// settings snapshot renders as at issuance), and sends them to the configured printer or the Windows
/// default — as a document, the receipt roll, the timetable card, or the card sheet. Nothing
/// is printed from the current (possibly edited) settings.
/// </summary>
public sealed class DocumentPrinter
{
    private readonly DraraRixApi api;
    private readonly LocalStore store;
    private readonly IPrinterService printers;

    public DocumentPrinter(DraraRixApi api, LocalStore store, IPrinterService printers)
    {
        this.api = api;
        this.store = store;
        this.printers = printers;
    }

    public IPrinterService Printers => printers;

    /// <summary>A printer built on the default local store and the platform's printer service.</summary>
    public static DocumentPrinter For(DraraRixApi api) =>
        new DocumentPrinter(api, new LocalStore(null, null), PrinterServices.Create());

    /// <summary>Printers sit per group; a group with no printer of its own asks with the print dialog.</summary>
    private GroupPrintSettings BatchSettingsFor(string group) =>
        store.LoadPrinters().Has(group)
            ? SettingsFor(group)
            : SettingsFor(group) with { ShowDialog = true };
    public GroupPrintSettings SettingsFor(string group) =>
        store.LoadPrinters().Resolve(group, store.LoadSettings().Printer);

    /// <summary>Loads the snapshot and builds its pages and layout without printing — preview/tests.</summary>
    public async Task<(FrozenDocument Doc, FixedDocument Pages)> LoadAsync(string snapshotId, IReadOnlyCollection<string>? copies = null)
    {
        var doc = await api.DocumentAsync(snapshotId);
        return (doc, BuildPages(doc, copies, SettingsFor(PrintGroups.ForKind(doc.Kind))));
    }

    /// <summary>
    /// The one resolver of layout and paper — shared by printing, batch printing and
    /// the preview, which must all compute the same answer. Printing follows, in order: the group's own
    /// paper pick, then the document's remembered choice, then the built-in default. "auto" means one
    /// thing everywhere: the source document wanted that paper. Orientation: an explicit group pick wins
    /// — a receipt is still a receipt in landscape — else the document's portrait pins it, else a bank
    /// challan defaults to landscape.
    /// </summary>
    public static PageSetup ResolvePageSetup(FrozenDocument doc, GroupPrintSettings group)
    {
        var layout = doc.Layout;
        var kind = doc.Kind;
        // Paper order: an explicit group pick wins; "auto" takes the layout's paper, and only if
        // that is missing or unknown does it fall back to CR-80 for a student card, A4 for
        // everything else.
        var paper = group.Paper != "auto"
            ? group.Paper
            : PaperSizes.FromLayout(Str(layout, "paper")) ?? (kind == "student_card" ? "cr80" : "a4");

        // A roll has no padding and nothing to rotate; only kinds with a roll layout ride the roll;
        // CR-80 is the student card's alone — another kind picking it reverts to A4.
        if (PaperSizes.IsRoll(paper) && !PrintGroups.HasRollLayout(kind)) paper = "a4";
        // Runs after the roll check, so a roll paper chosen for a kind without a roll layout
        // becomes A4 and is never compared with CR-80.
        if (paper == "cr80" && kind != "student_card") paper = "a4";

        // Only a positive integer counts; a missing, zero, negative or non-integer "per_sheet"
        // leaves the count to the renderer.
        var perSheet = layout.ValueKind == JsonValueKind.Object
            && layout.TryGetProperty("per_sheet", out var ps) && ps.TryGetInt32(out var n) && n > 0
            ? n : (int?)null;

        // A roll returns before orientation is read, so neither the layout's nor the group's
        // orientation can rotate it.
        if (PaperSizes.IsRoll(paper)) return new PageSetup(paper, false, perSheet);

        var orientation = Str(layout, "orientation");
        // A student card printed on anything but CR-80 is forced portrait, whatever the layout
        // says; any other orientation value than the two words is ignored.
        var documentWantsLandscape = kind == "student_card" && paper != "cr80"
            ? false
            : orientation is "landscape" or "portrait"
                ? orientation == "landscape"
                : kind == "bank_challan";
        // Any group value other than the two words, "auto" included, defers to the document's
        // wish.
        var landscape = group.Orientation switch
        {
            "portrait" => false,
            "landscape" => true,
            _ => documentWantsLandscape,
        };

        return new PageSetup(paper, landscape, perSheet);
    }

    /// <summary>The page for one group print settings — shared with the hosting client's printed preview.</summary>
    /// <param name="copies">Shown copies; null = unlabelled copy pages (an empty labelled copy reads as
    /// forged), an empty set = no copies at all.</param>
    public static FixedDocument BuildPages(FrozenDocument doc, IReadOnlyCollection<string>? copies, GroupPrintSettings settings)
    {
        var setup = ResolvePageSetup(doc, settings);
        if (setup.IsRoll)
            return ReceiptRoll.Build(doc, copies, setup.Size, settings.CutBetweenCopies);

        // The student card: one card face on the sheet.
        if (doc.Kind == "student_card")
            return CardRenderer.Sheets([new CardRenderer.CardFace(doc.Layout, doc.Data, doc.Branding, doc.VerifyUrl)], setup.IsCard);

        return DocumentPages.Build(doc, copies);
    }

    /// <param name="copies">The copies it shows — null prints one unlabelled copy.</param>
    public async Task<bool> PrintAsync(string snapshotId, IReadOnlyCollection<string>? copies = null)
        => (await PrintDocumentAsync(snapshotId, copies)).Ok;

    public async Task<PrintOutcome> PrintDocumentAsync(string snapshotId, IReadOnlyCollection<string>? copies = null)
    {
        FrozenDocument doc;
        try { doc = await api.DocumentAsync(snapshotId); }
        catch (ApiException ex) { return new PrintOutcome(false, ApiErrorText.Text(ex)); }

        // The copies recorded: the caller's, else those the layout lists.
        IReadOnlyCollection<string> recorded = copies ?? (doc.Layout.ValueKind == JsonValueKind.Object && doc.Layout.TryGetProperty("copies", out var c) && c.ValueKind == JsonValueKind.Array
            ? c.EnumerateArray().Select(e => e.GetProperty("key").GetString()!).ToArray()
            : ["card"]);

        var settings = SettingsFor(PrintGroups.ForKind(doc.Kind));
        // The builder gets the caller's copies, not the recorded list, so a null here still prints
        // unlabelled pages while the record names the layout's copies.
        var outcome = Send(settings, () => BuildPages(doc, copies, settings),
            ResolvePageSetup(doc, settings), $"{doc.Kind} {snapshotId}");
        // A cancelled print returns before anything is recorded, so the server sees no attempt.
        if (outcome.Cancelled) return outcome;

        try
        {
            // The printer name falls back from the one actually used, to the configured one, to a
            // fixed label for the Windows default. The message is sent only on failure.
            await api.RecordPrintAsync(snapshotId, recorded, outcome.Ok, outcome.Printer ?? settings.Printer ?? "Windows default",
                outcome.Ok ? null : outcome.Message);
        }
        catch (ApiException) { /* the operator already saw the printer's answer */ }

        return outcome;
    }

    /// <summary>
    /// Prints many documents as one print job — one preview, one dialog, every page, a single
    /// orientation (the first document decides). Results are recorded per document; cancelled prints
    /// nothing anywhere, including the operator's ledger.
    /// </summary>
    public async Task<PrintOutcome> PrintBatchAsync(
        IReadOnlyList<FrozenDocument> docs, Func<FixedDocument> build,
        string title, IReadOnlyCollection<string>? copies = null, bool? landscape = null)
    {
        // An empty batch prints nothing and records nothing; its empty message is not shown as a
        // printer answer.
        if (docs.Count == 0) return new PrintOutcome(false, "");

        // The first document's group and page setup apply to the whole job, so documents of other
        // kinds print on its paper.
        var settings = BatchSettingsFor(PrintGroups.ForKind(docs[0].Kind));
        var setup = ResolvePageSetup(docs[0], settings);
        // The caller's orientation applies only when the group leaves it on "auto" and the paper
        // is not a roll, keeping an explicit group pick in charge.
        if (landscape is { } wantLandscape && settings.Orientation == "auto" && !setup.IsRoll)
            setup = setup with { Landscape = wantLandscape };
        var outcome = Send(settings, build, setup, title);
        if (outcome.Cancelled) return outcome;

        // Every document records the one shared outcome, so a failed job is logged as failed
        // against each of them.
        foreach (var doc in docs)
        {
            // Same fallback as a single print, but a batch records "single" where a single print
            // records "card" when the layout lists no copies.
            IReadOnlyCollection<string> recorded = copies ?? (doc.Layout.ValueKind == JsonValueKind.Object && doc.Layout.TryGetProperty("copies", out var c) && c.ValueKind == JsonValueKind.Array
                ? c.EnumerateArray().Select(e => e.GetProperty("key").GetString()!).ToArray()
                : ["single"]);
            try
            {
                await api.RecordPrintAsync(doc.Id, recorded, outcome.Ok, outcome.Printer ?? settings.Printer ?? "Windows default",
                    outcome.Ok ? null : outcome.Message);
            }
            catch (ApiException) { /* the operator already saw the printer's answer */ }
        }

        return outcome;
    }

    /// <returns>The shared print outcome.</returns>
    public PrintOutcome PrintPages(string group, Func<FixedDocument> build, string title, PageSetup? setup = null)
    {
        var settings = BatchSettingsFor(group);
        // Without a given setup, "auto" paper means A4 and only an explicit "landscape" rotates;
        // "auto" orientation prints portrait.
        return Send(settings, build, setup ?? new PageSetup(
            settings.Paper == "auto" ? "a4" : settings.Paper,
            settings.Orientation == "landscape"), title);
    }

    /// <summary>One print, one outcome — the shared shape for snapshots, batches and pages.</summary>
    /// <param name="build">The page builder.</param>
    private PrintOutcome Send(GroupPrintSettings settings, Func<FixedDocument> build, PageSetup setup, string title)
    {
        try
        {
            var sent = printers.Send(new PrintRequest(build, settings, setup, title));
            return sent.Cancelled
                ? new PrintOutcome(false, L.Instance.Get("Printing cancelled"), sent.Printer, Cancelled: true)
                : new PrintOutcome(true, L.Instance.Get("Sent to printer"), sent.Printer);
        }
        catch (PrintProblemException ex)
        {
            // An empty printer name from the provider is passed on as null, so the recording
            // fallback chain still applies.
            return new PrintOutcome(false, ex.Text, ex.Printer.Length > 0 ? ex.Printer : null);
        }
        catch (Exception ex) when (ex is PrintQueueException or PrintSystemException or InvalidOperationException or ArgumentException)
        {
            // Covers whatever escaped the provider's own handling.
            return new PrintOutcome(false,
                L.Instance.Get("Not printed — check the printer and print again") + " (" + ex.Message + ")", null);
        }
    }

    /// <summary>
    /// Null unless the layout is a JSON object holding a string under the key, so a missing, null
    /// or numeric value falls through to the caller's default.
    /// </summary>
    private static string? Str(JsonElement e, string key)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>The labelled copies a receipt snapshot ships: student retention + the office's own record.</summary>
    public static readonly string[] ReceiptCopies = ["student", "office"];
}
