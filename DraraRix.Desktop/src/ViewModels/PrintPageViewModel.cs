/*
 * Builds the rows a printing page shows. PrinterRow wraps one installed printer for display.
 * PrintGroupRow holds one group's kept print settings next to a set of editable fields: Reset
 * copies the settings into those fields, Edited reads them back as a new setting passed through
 * PrinterSetup.Clean with the group key, and Saved swaps in the kept setting and raises change
 * notices for the values derived from it. Every printer lookup uses only the installed list given
 * to the constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Desktop.Services.Printing;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

public sealed record PrinterRow(InstalledPrinter P)
{
    public string Name => P.Name;
    public string State => P.State.ToString();
    public string StateText => L.Instance.Get(PrinterServices.StateLabel(P.State));
    public bool IsDefault => P.IsDefault;
    /// <summary>
    /// KindText is empty when KindLabel returns null or an empty string, since the length pattern
    /// fails on both.
    /// </summary>
    public string KindText => PrinterServices.KindLabel(P.Kind) is { Length: > 0 } k ? L.Instance.Get(k) : "";
    public bool IsReceipt => P.Kind is "receipt80" or "receipt58";
    public bool IsCard => P.Kind == "card";
    /// <summary>
    /// Drops empty parts and any part equal to the printer name, compared case-sensitively. For
    /// example, driver "" and port "USB001" give "USB001", and a port equal to the name is left
    /// out.
    /// </summary>
    public string Detail => string.Join(" · ", new[] { P.Driver, P.Port }.Where(x => x.Length > 0 && x != P.Name));
}

/// <summary>One group card. <see cref="Reset"/> copies the choice into editable fields,
/// <see cref="Edited"/> reads them back as a setting, <see cref="Saved"/> shows the
/// setting that was kept.</summary>
public sealed partial class PrintGroupRow : ObservableObject
{
    /// <summary>
    /// Snapshot taken at construction. Target, and through it the printer text, state and choice
    /// list, read only this list.
    /// </summary>
    private readonly IReadOnlyList<InstalledPrinter> _installed;

    /// <param name="own">True once this group has been set up on this computer.</param>
    /// <param name="installed">The printers that are really here, for the state and the
    /// choice list. Nothing else in this class looks at the machine.</param>
    public PrintGroupRow(PrintGroup group, GroupPrintSettings settings, bool own,
        IReadOnlyList<InstalledPrinter> installed)
    {
        Group = group;
        Settings = settings;
        Own = own;
        _installed = installed;
        // Fills the edit fields so an editor opens on the kept values.
        Reset();
    }

    public PrintGroup Group { get; }
    public GroupPrintSettings Settings { get; private set; }
    public bool Own { get; private set; }
    public string Key => Group.Key;
    public string Icon => Group.Icon;
    public string Label => L.Instance.Get(Group.Label);
    public string Description => L.Instance.Get(Group.Description);

    public string NotSetUp => Own ? "" : L.Instance.Get("Not set up yet");

    /// <summary>
    /// A null name means the Windows default, the first printer flagged IsDefault. Any other name
    /// matches case-insensitively. The result is null when nothing matches.
    /// </summary>
    private InstalledPrinter? Target(string? name)
        => name == null
            ? _installed.FirstOrDefault(p => p.IsDefault)
            : _installed.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    public string PrinterText
        => Settings.Printer == null
            ? Target(null) is { } d
                ? L.T("Windows default · :name", ("name", PrinterServices.Ltr(d.Name)))
                : L.Instance.Get("Windows default")
            : PrinterServices.Ltr(Settings.Printer);

    /// <summary>
    /// Gives "Missing" when no printer matches, including a null printer on a machine with no
    /// default.
    /// </summary>
    public string State => Target(Settings.Printer)?.State.ToString() ?? "Missing";
    public string StateText
        => Target(Settings.Printer) is { } p
            ? L.Instance.Get(PrinterServices.StateLabel(p.State))
            : Settings.Printer != null
                ? L.Instance.Get("Not on this computer")
                : L.Instance.Get("No printer");

    public string HowText
    {
        get
        {
            var parts = new List<string>();
            // For example, paper "A4" with orientation "auto" and 2 copies gives the A4 label,
            // "orientation from the document", "2 copies", then the dialog text. Roll papers skip
            // the orientation part entirely.
            if (Settings.Paper == "auto" && Settings.Orientation == "auto")
            {
                parts.Add(L.Instance.Get("Paper and orientation from the document"));
            }
            else
            {
                parts.Add(Settings.Paper == "auto"
                    ? L.Instance.Get("Paper from the document")
                    : L.Instance.Get(PaperSizes.Label(Settings.Paper)));
                if (!PaperSizes.IsRoll(Settings.Paper))
                    parts.Add(Settings.Orientation == "auto"
                        ? L.Instance.Get("orientation from the document")
                        : L.Instance.Get(Orientations.Label(Settings.Orientation)));
            }
            parts.Add(L.T(Settings.Copies == 1 ? ":n copy" : ":n copies", ("n", Settings.Copies)));
            parts.Add(L.Instance.Get(Settings.ShowDialog ? "Show the print dialog" : "Print straight away"));
            if (Settings.FitToPage) parts.Add(L.Instance.Get("Fit to page"));
            return string.Join(" · ", parts);
        }
    }

    public IReadOnlyList<PrintChoice> PrinterChoices
    {
        get
        {
            // The empty key stands for the Windows default. Edited turns an empty EditPrinter back
            // into null.
            List<PrintChoice> choices =
            [
                new("", Target(null) is { } d
                    ? L.T("Windows default (:name)", ("name", PrinterServices.Ltr(d.Name)))
                    : L.Instance.Get("Windows default")),
            ];
            choices.AddRange(_installed.Select(p => new PrintChoice(p.Name,
                PrinterServices.Ltr(p.Name) + (PrinterServices.KindLabel(p.Kind) is { Length: > 0 } kind
                    ? " — " + L.Instance.Get(kind) : ""))));

            // Never lose track of a printer the settings name but this computer does not
            // have right now - editing and saving must not clear it.
            if (Settings.Printer is { } saved && Target(saved) == null)
                choices.Add(new PrintChoice(saved,
                    L.T(":name (not found on this computer)", ("name", PrinterServices.Ltr(saved)))));
            return choices;
        }
    }

    public IReadOnlyList<PrintChoice> PaperChoices
        => Group.Papers.Select(p => new PrintChoice(p, L.Instance.Get(PaperSizes.Label(p)))).ToList();

    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _editDialog;
    [ObservableProperty] private bool _editFit;

    /// <summary>
    /// Reads the current text through Copies, so unreadable text counts as 1 and becomes 2. The
    /// result is capped at 9.
    /// </summary>
    [RelayCommand]
    private void More() => EditCopies = Math.Min(9, Copies() + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Floors at 1, matching the range Copies clamps to.
    /// </summary>
    [RelayCommand]
    private void Less() => EditCopies = Math.Max(1, Copies() - 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

    [ObservableProperty] private string _editPrinter = "";
    [ObservableProperty] private string _editPaper = "auto";
    [ObservableProperty] private string _editOrientation = "auto";
    [ObservableProperty] private string _editCopies = "1";

    /// <summary>Copies are cut apart by default.</summary>
    [ObservableProperty] private bool _editCut = true;

    /// <summary>
    /// EditIsRoll is computed from EditPaper, so it needs its own change notice here.
    /// </summary>
    partial void OnEditPaperChanged(string value) => OnPropertyChanged(nameof(EditIsRoll));

    /// <summary>
    /// EditStraight mirrors EditDialog and needs its own change notice.
    /// </summary>
    partial void OnEditDialogChanged(bool value) => OnPropertyChanged(nameof(EditStraight));

    public bool EditIsRoll => PaperSizes.IsRoll(EditPaper);
    /// <summary>
    /// Setting EditStraight to false does nothing. Only setting it to true switches the dialog off.
    /// </summary>
    public bool EditStraight { get => !EditDialog; set { if (value) EditDialog = false; } }

    /// <summary>
    /// A fresh setting is built on every read and nothing is stored. Copies goes through the same
    /// clamp as the buttons.
    /// </summary>
    public GroupPrintSettings Edited => PrinterSetup.Clean(Key, new GroupPrintSettings
    {
        Printer = EditPrinter.Length == 0 ? null : EditPrinter,
        Paper = EditPaper,
        Orientation = EditOrientation,
        Copies = Copies(),
        ShowDialog = EditDialog,
        FitToPage = EditFit,
        CutBetweenCopies = EditCut,
    });

    /// <summary>
    /// Text that is not an invariant-culture integer gives 1. Numbers are clamped to 1–9, so "12"
    /// gives 9 and "0" gives 1.
    /// </summary>
    private int Copies() => int.TryParse(EditCopies, System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.InvariantCulture, out var c) ? Math.Clamp(c, 1, 9) : 1;

    public void Reset()
    {
        EditPrinter = Settings.Printer ?? "";
        EditPaper = Settings.Paper;
        EditOrientation = Settings.Orientation;
        EditCopies = Settings.Copies.ToString(System.Globalization.CultureInfo.InvariantCulture);
        EditDialog = Settings.ShowDialog;
        EditFit = Settings.FitToPage;
        EditCut = Settings.CutBetweenCopies;
    }

    /// <summary>
    /// Does not call Reset, so the edit fields keep whatever they hold. The listed notices cover
    /// every property derived from Settings or Own. PaperChoices depends only on Group and is left
    /// out.
    /// </summary>
    public void Saved(GroupPrintSettings settings)
    {
        Settings = settings;
        Own = true;
        foreach (var p in new[] { nameof(Settings), nameof(Own), nameof(NotSetUp), nameof(PrinterText),
            nameof(State), nameof(StateText), nameof(HowText), nameof(PrinterChoices) })
            OnPropertyChanged(p);
    }
}

/// <summary>
/// Result of a test print: a title, a detail line, a picture to show, and whether it succeeded.
/// </summary>
public sealed record TestPrintResult(string Title, string Detail, System.Windows.Media.ImageSource Picture, bool Ok);
