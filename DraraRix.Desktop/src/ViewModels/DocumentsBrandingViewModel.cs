/*
 * Backs the documents settings screen: a branding tab plus one tab per printable document kind
 * that the API returns. LoadAsync fetches the settings, rebuilds the tabs, copies branding into
 * editable fields and loads a design when a document tab is already selected. LoadDesignAsync
 * turns the design's default and saved layout JSON into editable option collections, then fetches
 * a frozen preview data set. Every edit goes through Changed, which waits 250 ms and then redraws
 * from a layout rebuilt from the boxes by LocalLayout. The _filling flag holds back redraws while
 * collections are refilled, and each save, publish, discard or reset reloads the design from the
 * server.
 */
using System.Collections.Generic; using System.ComponentModel; using System.Collections.ObjectModel;
using System.Globalization; using System.IO; using System.Linq; using System.Threading; using System.Windows;
using System.Windows.Documents; using System.Windows.Media; using System.Windows.Media.Imaging;
using System.Text.Json; using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel; using CommunityToolkit.Mvvm.Input; using DraraRix.Client;
using DraraRix.Client.Http; using DraraRix.Desktop.Services; using DraraRix.Desktop.Services.Printing;
using DraraRix.Desktop.Support; using Microsoft.Win32; using WpfBrush = System.Windows.Media.Brush;
using DraraRix.Documents;

namespace DraraRix.Desktop.ViewModels;

// <summary>Branding + what each printed document shows — one screen, one tab per document.</summary>
public sealed partial class DocumentsBrandingViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;
    /// <summary>
    /// Optional; PrintSample returns at once when no printer was supplied.
    /// </summary>
    private readonly DocumentPrinter? _printer;
    [ObservableProperty]
    private string? _error;
    [ObservableProperty]
    private string? _status;
    [ObservableProperty]
    private bool _busy;
    [ObservableProperty]
    private string _kind = "branding"; private DocumentsPage? _page;

    [ObservableProperty]
    private string _schoolName = "";
    [ObservableProperty]
    private string _schoolNameUr = "";
    [ObservableProperty]
    private string _color = "#1F4C78";
    [ObservableProperty]
    private string _campusAddress = "";
    [ObservableProperty]
    private string _campusPhone = "";
    [ObservableProperty]
    private string _campusName = "";
    [ObservableProperty]
    private ImageSource? _logo;

    [ObservableProperty]
    private bool _removeLogo;

    /// <summary>
    /// Bytes of a logo picked from disk but not yet saved; FillBranding clears them after each load
    /// or save, and they are sent only while RemoveLogo is false.
    /// </summary>
    private byte[]? _newLogo;

    [ObservableProperty]
    private DocumentDesignPage? _design;

    [ObservableProperty]
    private string _instructions = ""; [ObservableProperty]
    private bool _hasInstructions;
    /// <summary>
    /// LoadDesignAsync switches this label for admission forms; the checklist and fields boxes hold
    /// one item per line and are only used when HasLists is true.
    /// </summary>
    [ObservableProperty]
    private string _instructionsLabel = "Instructions printed on the challan"; [ObservableProperty]
    private string _checklistText = "", _fieldsText = ""; [ObservableProperty]
    private bool _hasLists; [ObservableProperty]
    private string _cardStyle = "standard";
    [ObservableProperty]
    private ImageSource? _preview;
    [ObservableProperty]
    private string? _previewNote;
    [ObservableProperty]
    private string? _previewPages;
    [ObservableProperty]
    private bool _landscape;

    [ObservableProperty]
    private string _paper = "A4";

    [ObservableProperty]
    private string _orientation = "portrait";

    [ObservableProperty]
    private int _perSheet = 1;

    [ObservableProperty]
    private string _margins = "normal";

    [ObservableProperty]
    private string _fontSize = "normal";

    [ObservableProperty]
    private string _header = "logo_left";

    [ObservableProperty]
    private string _footerText = "";
    /// <summary>
    /// Sample data from the server that the preview is drawn onto; while it is null, Changed does
    /// nothing and Pages returns null.
    /// </summary>
    private FrozenDocument? _previewBase;
    /// <summary>
    /// Cancellation source of the pending delayed redraw; each new edit cancels the previous one.
    /// </summary>
    private CancellationTokenSource? _redraw;
    /// <summary>
    /// True while LoadDesignAsync refills fields and collections, so the burst of property changes
    /// it causes does not start redraws.
    /// </summary>
    private bool _filling;

    /// <summary>
    /// Display names for paper keys; FillPage looks each offered paper up with the indexer, so
    /// every paper that PageLayout offers must appear here or a KeyNotFoundException is thrown.
    /// </summary>
    private static readonly Dictionary<string, string> PaperText = new()
    {
        ["A4"] = "A4", ["A5"] = "A5", ["Letter"] = "Letter", ["Legal"] = "Legal",
        ["80mm"] = "80 mm roll", ["58mm"] = "58 mm roll"
    };

    public DocumentsBrandingViewModel(DraraRixApi api, DocumentPrinter? printer = null)
    {
        // All option collections start empty and are filled by LoadDesignAsync; Swatches is a
        // fixed list of eight hex colours used by PickColor.
        _api = api; _printer = printer; Tabs = new(); Swatches = ["#1F4C78", "#0E2A47", "#0F6260", "#15803D", "#7C2D12", "#B91C1C", "#6D28D9", "#BD6F0D"];
        Copies = new(); Show = new(); Styles = new(); Papers = new(); Orientations = new(); PerSheets = new();
        MarginChoices = new(); FontChoices = new(); HeaderChoices = new(); Signatures = new();
    }
    public string Key => "documents"; public string Title => "Documents & branding"; public string Subtitle => "Your logo, colours and names on every challan, receipt and result card — and what each document shows";

    /// <summary>One tab per screen — branding, then every document the school has a design for.</summary>
    public ObservableCollection<DocumentTab> Tabs { get; }
    public bool IsBranding => Kind == "branding"; public bool IsDocument => Kind != "branding";

    /// <summary>
    /// Only ApiException is turned into Error text; any other exception reaches the caller.
    /// </summary>
    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            _page = await _api.DocumentsSettingsAsync();
            FillTabs();
            FillBranding(_page.Branding);
            // A document design is loaded here only when Kind already names a document, for
            // example when the page is reloaded while a document tab is open.
            if (IsDocument)
                await LoadDesignAsync();
        }
        catch (ApiException e)
        { Error = ApiErrorText.Text(e); }
    }

    /// <summary>
    /// Rebuilt on every Kind change so the last constructor argument marks the current tab as
    /// selected; with no settings loaded, only the branding tab appears, and the "ph-" prefix is
    /// stripped from icon names.
    /// </summary>
    private void FillTabs()
    {
        Tabs.Clear();
        Tabs.Add(new("branding", "Branding", "paint-brush-household", Kind == "branding"));
        foreach (var k in _page?.Kinds ?? [])
            Tabs.Add(new(k.Kind, k.Name, k.Icon.Replace("ph-", ""), Kind == k.Kind));
    }

    [RelayCommand]
    public async Task ShowKindAsync(string kind)
    {
        // Setting Kind runs OnKindChanged, which refreshes the tabs; the branding tab needs no
        // fetch because its fields were filled by LoadAsync.
        Kind = kind;
        Status = null; Error = null;
        if (IsDocument)
            try { await LoadDesignAsync(); }
            catch (ApiException e)
            { Error = ApiErrorText.Text(e); }
    }
    public IReadOnlyList<string> Swatches { get; }

    /// <summary>
    /// Parsed again on each read, so the swatch follows typing; text that fails with a
    /// FormatException shows gray instead of throwing.
    /// </summary>
    public System.Windows.Media.Brush ColorBrush
    {
        get
        {
            try
            { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(Color)); }
            catch (FormatException)
            { return System.Windows.Media.Brushes.Gray; }
        }
    }

    /// <summary>
    /// ShowLogo turns false when removal is ticked even though Logo still holds the image;
    /// CampusLine skips blank parts, so name "North", blank address and phone "Main Road" would
    /// read "North · Main Road".
    /// </summary>
    public bool ShowLogo => Logo != null && !RemoveLogo; public bool HasLogo => Logo != null; public string CampusLine => string.Join(" · ", new[] { CampusName, CampusAddress, CampusPhone }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Null optional fields become empty strings; the pending logo and remove flag are reset so the
    /// form matches exactly what the server holds.
    /// </summary>
    private void FillBranding(SchoolBranding b)
    {
        var name = b.SchoolName; var urdu = b.SchoolNameUr ?? ""; var color = b.PrimaryColor;
        var addr = b.CampusAddress ?? ""; var phone = b.CampusPhone ?? ""; var branch = b.CampusName ?? "";
        SchoolName = name;
        SchoolNameUr = urdu;
        Color = color;
        CampusAddress = addr;
        CampusPhone = phone;
        CampusName = branch; _newLogo = null; RemoveLogo = false;
        Logo = FromDataUri(b.LogoDataUri);
    }

    private static BitmapImage? FromDataUri(string? uri)
    {
        int comma;
        // The base64 payload is taken from after the first comma of a data URI; empty text or no
        // comma gives no image.
        if (string.IsNullOrEmpty(uri) || (comma = uri.IndexOf(',')) < 0) return null;
        // Any decode or image failure yields null, so a bad stored logo simply shows no logo.
        try { return Bitmap(Convert.FromBase64String(uri[(comma + 1)..])); } catch (Exception) { return null; }
    }

    private static BitmapImage Bitmap(byte[] bytes)
    {
        var image = new BitmapImage();
        // OnLoad caching reads the whole stream during EndInit, and Freeze lets the frozen image
        // be used across threads.
        image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes); image.EndInit(); image.Freeze(); return image;
    }

    [RelayCommand]
    private void PickColor(string hex)
    { Color = hex; }

    [RelayCommand]
    private void ChooseLogo()
    {
        var dialog = new OpenFileDialog { Filter = "Images (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp" };
        if (dialog.ShowDialog() != true) return;
        var bytes = File.ReadAllBytes(dialog.FileName);
        // 2 * 1024 * 1024 is 2,097,152 bytes; a larger file is rejected before it replaces any
        // pending logo.
        if (bytes.Length > 2 * 1024 * 1024) { Error = SettingsWords.Get("Logo image is larger than 2 MB."); return; }
        Error = null; _newLogo = bytes; RemoveLogo = false;
        // Decode failure clears the shown image, but the bytes stay pending and would still be
        // uploaded.
        try { Logo = Bitmap(bytes); } catch (Exception) { Logo = null; }
    }

    [RelayCommand]
    private async Task SaveBrandingAsync()
    {
        Error = null; Status = null; Busy = true;
        try
        {
            // Blank text fields are sent as null through NullIfBlank; new logo bytes are sent only
            // when removal is not ticked, and the removal flag travels separately.
            var saved = await _api.SaveBrandingAsync(
                new(NullIfBlank(SchoolName), NullIfBlank(SchoolNameUr), Color.Trim(), NullIfBlank(CampusAddress), NullIfBlank(CampusPhone)), RemoveLogo ? null : _newLogo, RemoveLogo);
            // Refilling from the saved response clears _newLogo and RemoveLogo, so a second save
            // does not upload the logo again.
            FillBranding(saved.Branding);
            Status = L.Error(saved.Message, saved.Template, saved.Args);
        }
        catch (ApiException e)
        { Error = ApiErrorText.Text(e); }
        finally
        { Busy = false; }
    }

    // ----- design -----

    /// <summary>The printed page — the selected design laid onto one frozen piece of data.</summary>
    public FixedDocument? PreviewDocument { get; private set; }

    public ObservableCollection<CopyOption> Copies { get; }
    public ObservableCollection<ShowOption> Show { get; }

    public ObservableCollection<CardStyleOption> Styles { get; }
    public ObservableCollection<PageChoice> Papers { get; }
    public ObservableCollection<PageChoice> Orientations { get; }
    public ObservableCollection<PageChoice> PerSheets { get; }
    public ObservableCollection<PageChoice> MarginChoices { get; }
    public ObservableCollection<PageChoice> FontChoices { get; }
    public ObservableCollection<PageChoice> HeaderChoices { get; }
    public ObservableCollection<SignatureLabel> Signatures { get; }

    /// <summary>A label printer prints a roll of slips — paper width only, one slip a label.</summary>
    public bool IsRoll => Paper is "80mm" or "58mm";

    /// <summary>
    /// The orientation and per-sheet pickers are hidden on roll paper and whenever the document
    /// kind offers only one choice.
    /// </summary>
    public bool HasOrientationChoice => !IsRoll && Orientations.Count > 1; public bool HasPerSheetChoice => !IsRoll && PerSheets.Count > 1; public bool IsSheet => !IsRoll;

    /// <summary>Challan and receipt are copies of one page; the rest print several separate pages.</summary>
    public string PerSheetLabel => L.Instance.Get(Kind is "bank_challan" or "cash_receipt" ? "Copies on one sheet" : "Slips on one sheet");

    /// <summary>
    /// Offers three fixed result-card styles; reacting only when Picked turns true means clearing
    /// the old option never overwrites CardStyle, and setting CardStyle runs Changed.
    /// </summary>
    private void FillStyles()
    {
        Styles.Clear();
        foreach (var (key, name, text) in new (string, string, string)[]
        {
            ("standard", "Standard", "Marks, passing marks, grade and remarks for every paper"),
            ("primary", "Primary classes", "Grades and remarks only — no marks or position"),
            ("board", "Matric / Intermediate (board style)", "Theory, practical and total per subject, judged per subject")
        })
        {
            var option = new CardStyleOption(key, name, text, CardStyle == key);
            option.PropertyChanged += (_, e) =>
            { if (e.PropertyName == nameof(CardStyleOption.Picked) && option.Picked) CardStyle = option.Key; };
            Styles.Add(option);
        }
    }

    /// <summary>
    /// Builds one picker group with the option matching the current value pre-picked; the set
    /// callback writes the view-model property, whose change handler starts a redraw.
    /// </summary>
    private void FillChoices(ObservableCollection<PageChoice> list, string group, IEnumerable<(string key, string name, string? glyph)> items,
        string picked, Action<string> set)
    {
        list.Clear();
        foreach (var (key, name, glyph) in items)
        {
            var option = new PageChoice(group, key, name, glyph, key == picked);
            option.PropertyChanged += (_, e) =>
            { if (e.PropertyName == nameof(PageChoice.Picked) && option.Picked) set(option.Key); };
            list.Add(option);
        }
    }

    private void FillPage(JsonElement layout)
    {
        // The kind's spec supplies defaults; a missing key or a value of the wrong JSON type falls
        // back, and per_sheet must be a JSON integer or the spec's default is used.
        var spec = PageLayout.Kinds[Kind];
        string Str(string key, string fallback) => layout.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? fallback : fallback;
        Paper = Str("paper", spec.Paper); Orientation = Str("orientation", spec.Orientation);
        PerSheet = layout.TryGetProperty("per_sheet", out var sheets) && sheets.TryGetInt32(out var s) ? s : spec.DefaultPerSheet;
        Margins = Str("margins", "normal"); FontSize = Str("font_size", "normal");
        Header = Str("header", "logo_left"); FooterText = Str("footer_text", "");

        FillChoices(Papers, "paper", spec.Papers.Select(p => (p, PaperText[p], (string?)null)), Paper, v => Paper = v);
        FillChoices(Orientations, "orientation", spec.Orientations.Select(o => (o, o == "landscape" ? "Landscape" : "Portrait", o == "landscape" ? "rectangle" : "file")), Orientation, v => Orientation = v);
        // Per-sheet counts travel through the choices as invariant-culture strings and are parsed
        // back to int when picked.
        FillChoices(PerSheets, "per_sheet", spec.PerSheet.Select(x => (x.ToString(CultureInfo.InvariantCulture), x.ToString(CultureInfo.InvariantCulture), (string?)null)), PerSheet.ToString(CultureInfo.InvariantCulture),
            v => PerSheet = int.Parse(v, CultureInfo.InvariantCulture));
        FillChoices(MarginChoices, "margins", new[] { ("narrow", "Narrow", (string?)null), ("normal", "Normal", (string?)null), ("wide", "Wide", (string?)null) }, Margins, v => Margins = v);
        FillChoices(FontChoices, "font_size", new[] { ("small", "Small", (string?)null), ("normal", "Normal", (string?)null), ("large", "Large", (string?)null) }, FontSize, v => FontSize = v);
        FillChoices(HeaderChoices, "header", new[] { ("logo_left", "Logo left", "align-left"), ("centred", "Centred", "align-center-horizontal"), ("none", "No header", "selection-slash") }, Header, v => Header = v);

        Signatures.Clear();
        // One SignatureLabel per visible signature, keeping its index; any change to one redraws
        // the preview.
        var visible = PageLayout.Signatures(Kind, layout);
        for (var i = 0; i < visible.Count; i++)
        { var sign = new SignatureLabel(i, visible[i]); sign.PropertyChanged += (_, _) => Changed(); Signatures.Add(sign); }
        // Raised here because Paper may keep the same value across kinds, so OnPaperChanged would
        // not fire, while PerSheetLabel and the choice counts depend on Kind.
        foreach (var p in new[] { nameof(IsRoll), nameof(HasOrientationChoice), nameof(HasPerSheetChoice), nameof(IsSheet), nameof(PerSheetLabel) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Joins a JSON string array with newlines for the text box; non-string items become empty
    /// lines, and a missing key gives "".
    /// </summary>
    private static string Lines(JsonElement layout, string key) => layout.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array
        ? string.Join("\n", v.EnumerateArray().Select(x => x.GetString() ?? "")) : "";
    /// <summary>
    /// Trims each line, cuts it to 80 characters, drops empty lines and keeps the first 12; fifteen
    /// non-blank lines keep only the first twelve.
    /// </summary>
    private static JsonArray Items(string text) => new([.. text.Split('\n').Select(i => i.Trim()).Select(i => i.Length > 80 ? i[..80] : i).Where(i => i.Length > 0).Take(12).Select(i => (JsonNode)JsonValue.Create(i)!)]);
    public bool IsResultCard => Kind == "result_card";

    /// <summary>
    /// DesignStatus is "default" while no design is loaded or the state carries no status.
    /// </summary>
    public string DesignName => Design != null ? L.Instance.Get(Design.Name) : ""; public string DesignStatus => Design?.State.Status ?? "default";

    public string StatusText => DesignStatus switch
    {
        "draft" => L.Instance.Get("Unpublished draft"),
        "published" => L.T("Published v:n", ("n", Design?.State.PublishedVersion)),
        _ => L.Instance.Get("Built-in layout")
    };

    public bool IsDraft => DesignStatus == "draft"; public string PreviewLabel => L.T("Live preview — your latest :document, or a sample", ("document", DesignName.ToLower(L.Instance.Culture)));

    /// <summary>Urdu display has no small caps — mixed text keeps its own case instead of going unreadable.</summary>
    public string PreviewLabelUpper => L.Instance.IsUrdu ? PreviewLabel : PreviewLabel.ToUpperInvariant();

    /// <summary>
    /// Exceptions from fetching the design reach the caller; the preview is fetched only after
    /// _filling is reset, so the closing Redraw can run.
    /// </summary>
    private async Task LoadDesignAsync()
    {
        var design = await _api.DocumentDesignAsync(Kind);
        _filling = true;
        try
        {
            var layout = design.State.Layout;
            // Saved copies are keyed by their "key" field; both layouts must carry a "copies"
            // array, and duplicate keys would make ToDictionary throw.
            var saved = layout.GetProperty("copies").EnumerateArray().ToDictionary(c => Str(c, "key"), c => c);
            Copies.Clear();
            // The default copy list decides which copies exist and in what order; a saved entry
            // supplies the labels and marks the copy as on.
            foreach (var copy in design.State.Default.GetProperty("copies").EnumerateArray().ToList())
            {
                var key = Str(copy, "key");
                var current = saved.TryGetValue(key, out var s) ? s : copy;
                // A copy is locked when it is the challan's bank copy or the only default copy, so
                // it can never be switched off.
                var option = new CopyOption(key, Str(copy, "label"), Kind == "bank_challan" && key == "bank" || design.State.Default.GetProperty("copies").GetArrayLength() == 1, saved.ContainsKey(key), Str(current, "label"), Str(current, "label_ur"));
                option.PropertyChanged += (_, _) => Changed(); Copies.Add(option);
            }
            JsonElement show = layout.TryGetProperty("show", out var shown) ? shown : default;
            Show.Clear();
            foreach (var o in design.Options)
            {
                // An option is on unless the layout's show object holds an explicit false for it;
                // with {"fee": false}, only fee is off, and a missing or non-object show leaves
                // all on.
                var on = show.ValueKind != JsonValueKind.Object || !show.TryGetProperty(o.Key, out var v) || v.ValueKind != JsonValueKind.False;
                var option = new ShowOption(o.Key, o.Label, on); option.PropertyChanged += (_, _) => Changed(); Show.Add(option);
            }
            // The instructions box appears whenever the key exists; a value that is not a string
            // shows as empty.
            HasInstructions = layout.TryGetProperty("instructions", out var text); Instructions = HasInstructions && text.ValueKind == JsonValueKind.String ? text.GetString() ?? "" : "";
            InstructionsLabel = Kind == "admission_form" ? "Declaration printed above the signatures" : "Instructions printed on the challan";
            HasLists = Kind == "admission_form"; ChecklistText = HasLists ? Lines(layout, "checklist") : ""; FieldsText = HasLists ? Lines(layout, "fields") : "";
            CardStyle = layout.TryGetProperty("style", out var style) && style.ValueKind == JsonValueKind.String ? style.GetString() ?? "standard" : "standard";
            FillStyles();
            FillPage(layout);
            // Design is set last, after every collection is filled, so its change notifications
            // see the new values.
            Design = design;
        }
        finally
        { _filling = false; }
        await LoadPreviewAsync();
    }

    /// <summary>
    /// Gives "" for a missing or non-string property, which keeps copy keys and labels non-null.
    /// </summary>
    private static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private async Task LoadPreviewAsync()
    {
        // Everything is cleared first so a failed fetch leaves no stale preview from the previous
        // kind; the failure shows as PreviewNote, not Error.
        Preview = null; PreviewNote = null;
        PreviewDocument = null;
        PreviewPages = null;
        _previewBase = null;
        try
        { _previewBase = await _api.DocumentPreviewAsync(Kind); }
        catch (ApiException e)
        { PreviewNote = ApiErrorText.Text(e); return; }
        Redraw();
    }

    /// <summary>Editing a copy's label or switching one off redraws the preview — nothing is saved.</summary>
    private void Changed()
    {
        // Skipped during a refill and before preview data exists.
        if (_filling || _previewBase == null) return;
        _redraw?.Cancel();
        var token = _redraw = new();
        // Each call cancels the previous delay, so only the last edit within 250 ms redraws; the
        // continuation runs on the thread pool and hands Redraw to the UI dispatcher.
        Task.Delay(250, token.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled)
                Application.Current?.Dispatcher.Invoke(Redraw);
        }, TaskScheduler.Default);
    }

    /// <summary>The copies as they are in the boxes, with every unsaved edit — sent as a preview override and a draft.</summary>
    public JsonObject? LocalLayout()
    {
        if (Design == null)
            return null;
        // Starts from a deep copy of the default layout rather than the saved one, then overwrites
        // the parts the screen edits.
        var layout = JsonNode.Parse(Design.State.Default.GetRawText())!.AsObject();
        var copies = new JsonArray();
        // Locked copies are always included; a blank label falls back to the copy's default name.
        foreach (var c in Copies.Where(c => c.Locked || c.On))
            copies.Add(new JsonObject { ["key"] = c.Key, ["label"] = c.Label.Trim().Length > 0 ? c.Label.Trim() : c.Name, ["label_ur"] = c.LabelUr.Trim() });
        // With no copies left, null is returned and Pages returns nothing, so Redraw keeps the
        // last drawing.
        if (copies.Count == 0) return null; layout["copies"] = copies;
        var show = new JsonObject();
        foreach (var o in Show)
            show[o.Key] = o.On;
        layout["show"] = show;
        if (PageLayout.Has(Kind))
            foreach (var (key, value) in PageLayout.Sanitize(Kind,
                         new(Paper, Orientation, PerSheet, Margins, FontSize, Header, FooterText,
                             [.. Signatures.Select(s => s.Text)]), layout))
                layout[key] = value?.DeepClone();
        if (IsResultCard)
            layout["style"] = CardStyle;
        if (HasInstructions)
            layout["instructions"] = Instructions.Trim();
        if (HasLists)
        { layout["checklist"] = Items(ChecklistText); layout["fields"] = Items(FieldsText); }
        return layout;
    }

    /// <summary>The pages as they are on screen — every sheet, unsaved edits included. Admit cards and payslips take a full roster; the sample fills in.</summary>
    private FixedDocument? Pages(out FrozenDocument? doc)
    {
        doc = null;
        if (_previewBase == null || LocalLayout() is not { } layout)
            return null;
        // The edited layout is serialized into a copy of the frozen sample, so the sample itself
        // stays unchanged for later redraws.
        doc = _previewBase with { Layout = JsonSerializer.SerializeToElement(layout) };
        // Admit cards and payslips repeat the same data per-sheet times to fill a sheet; with four
        // per sheet, four identical cards are drawn.
        var perSheet = PageLayout.Has(Kind) ? PageLayout.Plan(Kind, layout).PerSheet : 1;
        return Kind switch
        {
            "admit_card" => DocumentPages.AdmitCards([.. Enumerable.Repeat(doc, perSheet)]),
            "payslip" => DocumentPages.Payslips([.. Enumerable.Repeat(doc, perSheet)]),
            _ => DocumentPages.Build(doc)
        };
    }

    private void Redraw()
    {
        try
        {
            // LocalLayout is built twice per redraw, once inside Pages and once for the Landscape
            // check below.
            var fixedDoc = Pages(out _);
            if (fixedDoc == null)
                return;
            PreviewDocument = fixedDoc;
            Preview = FirstPage(fixedDoc);
            // Landscape is true only for a non-roll plan whose plan says landscape.
            Landscape = PageLayout.Has(Kind) && LocalLayout() is { } layout
                        && PageLayout.Plan(Kind, layout) is { Roll: false } plan && plan.Landscape;
            PreviewPages = fixedDoc.Pages.Count > 1
                ? L.T(":n sheets — the first is shown", ("n", fixedDoc.Pages.Count)) : null;
        }
        catch (Exception e) when (e is InvalidOperationException or KeyNotFoundException or FormatException)
        { PreviewNote = e.Message; }
    }

    /// <summary>The first page of the printed document, rasterised — the same code path as printing.</summary>
    private static BitmapSource? FirstPage(FixedDocument doc)
    {
        if (doc.Pages.Count == 0)
            return null;
        var page = doc.DocumentPaginator.GetPage(0);
        var size = page.Size;
        // Measure+arrange the page visual so the render matches what printing would produce.
        if (page.Visual is FrameworkElement root)
        { root.Measure(size); root.Arrange(new Rect(size)); root.UpdateLayout(); }
        // 96 DIP × 1.5 = 144 dpi keeps the page's size while raising pixel density; an A4 width of
        // about 793.7 DIP becomes 1190 pixels.
        var target = new RenderTargetBitmap((int)(size.Width * 1.5), (int)(size.Height * 1.5), 144, 144, System.Windows.Media.PixelFormats.Pbgra32);
        var card = new DrawingVisual();
        // A white sheet is drawn first so transparent parts of the page do not render as
        // transparent pixels.
        using (var cx = card.RenderOpen()) cx.DrawRectangle(System.Windows.Media.Brushes.White, null, new(size));
        target.Render(card); target.Render(page.Visual);
        target.Freeze(); return target;
    }

    /// <summary>
    /// Locked copies are sent as on, labels are trimmed, and fields this kind does not show are
    /// sent as null; instructions go untrimmed here, unlike in LocalLayout.
    /// </summary>
    private DocumentDraft Draft() => new(
        Copies.ToDictionary(c => c.Key, c => new DocumentCopyInput(c.Locked || c.On, c.Label.Trim(), c.LabelUr.Trim())),
        Show.ToDictionary(o => o.Key, o => o.On),
        HasInstructions ? Instructions : null,
        IsResultCard ? CardStyle : null, Paper, Orientation, PerSheet, Margins, FontSize, Header, FooterText,
        [.. Signatures.Select(s => s.Text)],
        HasLists ? ChecklistText : null, HasLists ? FieldsText : null);

    [RelayCommand]
    public async Task SaveDraftAsync()
    {
        await SaveAsync(false);
    }

    [RelayCommand]
    private async Task PublishAsync()
    {
        await SaveAsync(true);
    }

    /// <summary>Saves the design as a draft, or publishes it.</summary>
    private async Task SaveAsync(bool publish)
    {
        Error = null; Status = null; Busy = true;
        try
        {
            var saved = await _api.SaveDocumentDraftAsync(Kind, Draft(), publish);
            await LoadDesignAsync(); Status = L.Error(saved.Message, saved.Template, saved.Args);
        }
        catch (ApiException e)
        { Error = ApiErrorText.Text(e); }
        finally
        { Busy = false; }
    }

    [RelayCommand]
    public async Task DiscardAsync()
    {
        Error = null; Status = null; Busy = true;
        try
        { var deleted = await _api.DiscardDocumentDraftAsync(Kind); await LoadDesignAsync(); Status = L.Instance.Get(deleted.Message); }
        catch (ApiException e)
        { Error = ApiErrorText.Text(e); }
        finally
        { Busy = false; }
    }

    [RelayCommand]
    public async Task ResetAsync()
    {
        Error = null; Status = null; Busy = true;
        try
        {
            var restored = await _api.ResetDocumentDraftAsync(Kind);
            await LoadDesignAsync(); Status = L.Error(restored.Message, restored.Template, restored.Args);
        }
        catch (ApiException e)
        { Error = ApiErrorText.Text(e); }
        finally
        { Busy = false; }
    }

    [RelayCommand]
    private void PrintSample()
    {
        // The first Pages call gives the data document used to resolve page setup from the printer
        // group's settings.
        if (_printer == null || Pages(out var doc) == null || doc == null)
        {
            return;
        }

        var group = PrintGroups.ForKind(Kind);
        var settings = _printer.SettingsFor(group);
        var setup = DocumentPrinter.ResolvePageSetup(doc, settings);
        // The printer receives a factory that rebuilds the pages, falling back to an empty
        // document when none can be built.
        var outcome = _printer.PrintPages(
            group,
            () => Pages(out _) ?? new FixedDocument(),
            DesignName + " · " + L.Instance.Get("sample"), setup);
        // A cancelled print leaves Status and Error as they were.
        if (outcome.Cancelled)
        {
            return;
        }

        Status = outcome.Ok ? outcome.Message : null;
        Error = outcome.Ok ? null : outcome.Message;
    }

    /// <summary>
    /// Exactly the option whose key matches becomes picked; its PropertyChanged handler from
    /// FillChoices writes the property, and any unknown group falls to the header choices.
    /// </summary>
    public void Pick(string group, string key)
    {
        var list = group switch
        {
            "paper" => Papers,
            "orientation" => Orientations,
            "per_sheet" => PerSheets,
            "margins" => MarginChoices,
            "font_size" => FontChoices,
            _ => HeaderChoices
        };
        foreach (var option in list)
            option.Picked = option.Key == key;
    }

    /// <summary>
    /// Redraws at once, without the 250 ms delay that Changed uses.
    /// </summary>
    public void RedrawNow()
    {
        Redraw();
    }

    partial void OnKindChanged(string value)
    {
        OnPropertyChanged(nameof(IsBranding));
        OnPropertyChanged(nameof(IsDocument));
        // Tabs are rebuilt so the selected flag follows the new kind.
        FillTabs();
    }
    partial void OnColorChanged(string value) => OnPropertyChanged(nameof(ColorBrush)); partial void OnCampusAddressChanged(string value) => OnPropertyChanged(nameof(CampusLine));
    partial void OnCampusPhoneChanged(string value) => OnPropertyChanged(nameof(CampusLine)); partial void OnCampusNameChanged(string value) => OnPropertyChanged(nameof(CampusLine));
    partial void OnLogoChanged(ImageSource? value) { OnPropertyChanged(nameof(ShowLogo)); OnPropertyChanged(nameof(HasLogo)); }
    partial void OnRemoveLogoChanged(bool value) => OnPropertyChanged(nameof(ShowLogo));
    /// <summary>
    /// These texts are all derived from Design, so each is raised when it changes.
    /// </summary>
    partial void OnDesignChanged(DocumentDesignPage? value) { foreach (var p in new[] { nameof(IsResultCard), nameof(DesignName), nameof(DesignStatus), nameof(StatusText), nameof(IsDraft), nameof(PreviewLabel), nameof(PreviewLabelUpper) }) OnPropertyChanged(p); }
    partial void OnInstructionsChanged(string value) => Changed(); partial void OnChecklistTextChanged(string value) => Changed(); partial void OnFieldsTextChanged(string value) => Changed();
    partial void OnCardStyleChanged(string value) => Changed();
    /// <summary>
    /// Roll and sheet flags depend on Paper, so they are raised before the redraw.
    /// </summary>
    partial void OnPaperChanged(string value)
    { foreach (var p in new[] { nameof(IsRoll), nameof(HasOrientationChoice), nameof(HasPerSheetChoice), nameof(IsSheet) }) OnPropertyChanged(p); Changed(); }

    partial void OnOrientationChanged(string value) => Changed(); partial void OnPerSheetChanged(int value) => Changed();
    partial void OnMarginsChanged(string value) => Changed(); partial void OnFontSizeChanged(string value) => Changed();
    partial void OnHeaderChanged(string value) => Changed(); partial void OnFooterTextChanged(string value) => Changed();
    /// <summary>
    /// Whitespace-only text becomes null and other text is trimmed; "  North " becomes "North".
    /// </summary>
    internal static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s!.Trim();
}
