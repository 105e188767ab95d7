/*
 * Drives an interactive ID card editor whose design lives in one mutable JSON layout with front
 * and back faces, theme colours, orientation and sheet settings. LoadAsync must run first: it
 * fetches the design, presets and tokens, and until then Redraw does nothing. Each edit follows
 * one pattern: Snapshot pushes the whole layout onto the undo stack, the JSON is changed in place,
 * and Changed marks the draft dirty, restarts the autosave timer and calls Redraw. Redraw renders
 * the current face through CardRenderer, syncs the canvas boxes from millimetres to pixels, and
 * raises change notifications for every bound property. Mouse drags run BeginDrag, then Drag for
 * each move, then EndDrag, and saving or publishing sends the layout back through the API.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class CardDesignerViewModel(DraraRixApi api, IServiceProvider services)
    : ObservableObject, IPage
{
    public string Key => "id-cards";
    public string Title => "ID card designer";
    /// <summary>
    /// Stays empty until a design has loaded; after that the status text gets " · live version"
    /// appended whenever a published version exists.
    /// </summary>
    public string? Subtitle => _designer is null ? ""
        : L.Instance.Get(_status switch
        {
            "draft" => "Draft — not used for new cards until published",
            "published" => "Published",
            _ => "Built-in design (not yet customised)"
        }) + (_designer.Design.PublishedVersion is { } v ? $" · {L.T("live version :v", ("v", v))}" : "");
    public IReadOnlyList<PageAction> Actions => [new("Issue cards", "arrow-left", BackCommand)];

    public ObservableCollection<DesignPreset> Presets { get; } = [];
    public ObservableCollection<DesignToken> Tokens { get; } = [];
    public ObservableCollection<DesignBox> Boxes { get; } = [];
    /// <summary>Layers top-most first, like any design tool — list order is stacking order, written root-up.</summary>
    public IEnumerable<DesignBox> Layers => Boxes.Reverse();
    public IReadOnlyList<KeyValuePair<int, string>> Weights { get; } =
    [
        new(400, L.Instance.Get("Regular")), new(500, L.Instance.Get("Medium")), new(600, L.Instance.Get("Semibold")), new(700, L.Instance.Get("Bold"))
    ];
    public IReadOnlyList<KeyValuePair<string, string>> Fonts { get; } =
    [
        new("sans", "Inter"), new("display", L.Instance.Get("Sora (display)")), new("urdu", L.Instance.Get("Noto Nastaliq (Urdu)"))
    ];

    /// <summary>
    /// Card size in millimetres. Any orientation other than "landscape", including a missing one,
    /// is treated as portrait.
    /// </summary>
    public (double W, double H) Size => _layout["orientation"]?.GetValue<string>() == "landscape" ? (85.6, 54) : (54, 85.6);
    /// <summary>
    /// Canvas pixels per millimetre. A landscape card draws at 85.6 × 5.4 = 462.24 px wide, and a
    /// portrait card at 54 × 6.2 = 334.8 px wide and 530.72 px tall.
    /// </summary>
    public double Scale => _layout["orientation"]?.GetValue<string>() == "landscape" ? 5.4 : 6.2;
    public double CanvasWidth => Size.W * Scale;
    public double CanvasHeight => Size.H * Scale;
    /// <summary>
    /// The factor that scales a face laid out at Paper.DipPerMm per millimetre up to the canvas
    /// Scale.
    /// </summary>
    public double FaceZoom => Scale / Services.Printing.Paper.DipPerMm;
    public string SizeText => $"{L.Instance.Get(_layout["orientation"]?.GetValue<string>() == "landscape" ? "Landscape" : "Portrait")} · CR80 {Size.W.ToString(CultureInfo.InvariantCulture)} × {Size.H.ToString(CultureInfo.InvariantCulture)} mm";
    /// <summary>
    /// Falls back to the generic label when the sample is not a JSON object or has no "name".
    /// </summary>
    public string SampleName => _sample.ValueKind == JsonValueKind.Object && _sample.TryGetProperty("name", out var n) ? n.GetString() ?? "" : L.Instance.Get("a sample student");
    public bool CanUndo => _history.Count > 0;

    DraraRix.Client.CardDesigner? _designer;
    /// <summary>
    /// "default" is neither draft nor published, so Subtitle shows the built-in design text.
    /// </summary>
    string _status = "default";
    JsonObject _layout = new();
    JsonElement _sample;
    /// <summary>
    /// Whole-layout JSON strings with the newest on top. Snapshot caps the stack at 60.
    /// </summary>
    readonly Stack<string> _history = new();
    readonly DispatcherTimer _autosave = new() { Interval = TimeSpan.FromMilliseconds(1500) };
    DesignBox? _drag;
    (double X, double Y, double W, double H) _dragStart;
    /// <summary>
    /// Set once the pointer has moved far enough. EndDrag uses it to tell a click from a drag.
    /// </summary>
    bool _moved;

    [ObservableProperty] string side = "front";
    /// <summary>
    /// A selected id belongs to the previous face's elements, so the selection is cleared before
    /// the redraw.
    /// </summary>
    partial void OnSideChanged(string value) { Sel = null; Redraw(); }
    [ObservableProperty] string? _sel;
    partial void OnSelChanged(string? value) => Redraw();
    [ObservableProperty] FrameworkElement? _face;
    [ObservableProperty] bool _dirty;
    [ObservableProperty] bool _saving;
    [ObservableProperty] string? _savedAt;
    [ObservableProperty] string? _error;
    [ObservableProperty] bool _guideX, _guideY;

    public async Task LoadAsync()
    {
        Error = null;
        // Detaching before attaching keeps the handler single when LoadAsync runs again, as it
        // does after publishing.
        _autosave.Tick -= AutosaveTick; _autosave.Tick += AutosaveTick;
        try
        {
            var d = await api.CardDesignerAsync();
            _designer = d;
            _status = d.Design.Status;
            // Parsing the raw text gives an editable node tree separate from the API's read-only
            // JsonElement.
            _layout = JsonNode.Parse(d.Design.Layout.GetRawText())!.AsObject();
            _sample = JsonSerializer.SerializeToElement(d.Sample);
            Presets.Clear();
            foreach (var p in d.Presets)
                Presets.Add(new DesignPreset(p.Key, L.Instance.Get(p.Name), L.Instance.Get(p.Description),
                    p.Layout.TryGetProperty("theme", out var t) && t.TryGetProperty("primary", out var pr) ? pr.GetString() ?? "#0e2a47" : "#0e2a47",
                    p.Layout.TryGetProperty("orientation", out var o) && o.GetString() == "landscape"));
            Tokens.Clear();
            foreach (var t in d.Tokens)
                Tokens.Add(new DesignToken(t.Key, L.Instance.Get(t.Label)));
            // Clearing history here means undo can never step back into a design from before this
            // load.
            _history.Clear(); Sel = null; Dirty = false;
            Redraw();
            // Redraw does not raise these two, so they are raised here after status and sample
            // change.
            OnPropertyChanged(nameof(Subtitle)); OnPropertyChanged(nameof(SampleName));
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    /// <summary>Render the front/back faces and the element boxes. Called on every edit.</summary>
    void Redraw()
    {
        if (_designer is null) return;
        // The renderer takes a JsonElement, so the mutable layout is serialised on every redraw.
        var layout = JsonSerializer.SerializeToElement(_layout);
        Face = CardRenderer.Face(layout, Side, _sample, _designer.Branding, _designer.SampleVerifyUrl);
        // Element boxes are sync'd, not rebuilt, so a drag or mouse-down already in flight keeps its box —
        // replacing the collection on every edit gave the canvas nothing stable to capture the mouse on.
        var elements = Elements.OfType<JsonObject>().ToList();
        // Boxes are only reused while a drag is active and the element ids match the boxes in the
        // same order. Adding, removing or reordering an element therefore forces a full rebuild.
        bool synced = _drag is not null && elements.Count == Boxes.Count
                      && elements.Select(e => e["id"]?.ToString()).SequenceEqual(Boxes.Select(b => b.Id));
        if (!synced) Boxes.Clear();
        for (var i = 0; i < elements.Count; i++)
        {
            var e = elements[i];
            // A missing or non-numeric coordinate reads as 0.
            double Of(string k) => (e[k] as JsonValue)?.TryGetValue<double>(out var v) == true ? v : 0;
            var id = e["id"]?.ToString() ?? "";
            // A text box is labelled with its own text. Other types get a fixed label, and any
            // unrecognised type is labelled "QR code".
            var box = synced ? Boxes[i] : new DesignBox(id, e["type"]?.ToString() ?? "",
                e["type"]?.ToString() == "text" ? e["text"]?.ToString() ?? "" :
                L.Instance.Get(e["type"]?.ToString() == "rect" ? "Shape" : e["type"]?.ToString() == "photo" ? "Photo" : e["type"]?.ToString() == "logo" ? "Logo" : "QR code"));
            // Converts millimetres to pixels. For example, x = 4 mm on a portrait card becomes
            // 24.8 px.
            box.X = Of("x") * Scale;
            box.Y = Of("y") * Scale;
            box.W = Of("w") * Scale;
            box.H = Of("h") * Scale;
            box.Selected = id == Sel;
            if (!synced) Boxes.Add(box);
        }
        // Edits change the JSON directly rather than going through property setters, so every
        // dependent binding is refreshed here.
        foreach (var p in new[] { nameof(Layers), nameof(HasSelection), nameof(SelType), nameof(PanelTitle),
            nameof(X), nameof(Y), nameof(W), nameof(H), nameof(Text), nameof(FontSizePt), nameof(Weight), nameof(Font),
            nameof(Color), nameof(Fill), nameof(Border), nameof(Radius), nameof(Align), nameof(Fit), nameof(Wrap), nameof(Upper),
            nameof(Background), nameof(Primary), nameof(Accent), nameof(PerSheet), nameof(PerSheetChoices), nameof(CanUndo),
            nameof(CanvasWidth), nameof(CanvasHeight), nameof(FaceZoom), nameof(SizeText) }) OnPropertyChanged(p);
    }

    /// <summary>Remember the current design so Ctrl+Z can go back; the last 60 edits is plenty.</summary>
    void Snapshot()
    {
        // Storing a serialised string keeps later in-place edits of _layout from altering the
        // saved state.
        _history.Push(_layout.ToJsonString());
        // Take(60) reads the stack from newest to oldest. Reversing it means re-pushing starts
        // with the oldest, so order is kept and only the 61st, oldest entry is dropped.
        if (_history.Count > 60) { var keep = _history.Take(60).Reverse().ToList(); _history.Clear(); foreach (var s in keep) _history.Push(s); }
    }

    /// <summary>An edit landed: mark the draft unsaved, restart the 1.5 s autosave timer, and redraw.</summary>
    void Changed()
    {
        Dirty = true;
        // Restarting on each edit means the save fires 1.5 s after the last edit, not after the
        // first.
        _autosave.Stop(); _autosave.Start();
        Redraw();
    }

    /// <summary>
    /// SaveAsync catches ApiException and reports it through Error, so the async void handler has
    /// nothing to rethrow for that case.
    /// </summary>
    async void AutosaveTick(object? sender, EventArgs e) => await SaveAsync();

    [RelayCommand]
    void Undo()
    {
        if (_history.Count == 0) return;
        // Undo replaces the layout wholesale and keeps Sel. If the selected element is absent from
        // the restored layout, El becomes null. Changed treats the undo as an edit, so it is
        // autosaved.
        _layout = JsonNode.Parse(_history.Pop())!.AsObject();
        Changed();
    }

    [RelayCommand] void ShowSide(string side) => Side = side;
    [RelayCommand] void Select(string? id) => Sel = id;

    /// <summary>
    /// Casts assume the layout has an object for the current side holding an "elements" array;
    /// otherwise they throw.
    /// </summary>
    JsonObject FaceNode => (JsonObject)_layout[Side]!;
    JsonArray Elements => (JsonArray)FaceNode["elements"]!;
    /// <summary>
    /// Looked up by id on every access. Returns null when nothing is selected or the id is not on
    /// the current face.
    /// </summary>
    JsonObject? El => Sel is null ? null : Elements.OfType<JsonObject>().FirstOrDefault(e => e["id"]?.GetValue<string>() == Sel);
    public bool HasSelection => El is not null;
    public string? SelType => El?["type"]?.GetValue<string>();

    /// <summary>Start dragging the element behind a canvas box — the card layer's own mouse-down does this directly.</summary>
    public void BeginDrag(DesignBox box)
    {
        // Changing Sel triggers a redraw while _drag is still null, which can rebuild Boxes. The
        // box to track is therefore looked up again by id below instead of using the instance
        // passed in.
        Sel = box.Id;
        var e = El!;
        double Of(string k) => (e[k] as JsonValue)?.TryGetValue<double>(out var v) == true ? v : 0;
        _drag = Boxes.First(b => b.Id == box.Id);
        // Start geometry is read in millimetres, with 0 for missing values.
        _dragStart = (Of("x"), Of("y"), Of("w"), Of("h"));
        _moved = false;
        // Pushed before any movement so the whole drag becomes one undo step. EndDrag pops it
        // again if nothing moved.
        Snapshot();
    }

    /// <summary>Mouse moved during a drag: move (or, with <paramref name="resize"/>, resize) the selected element by the given
    /// pixel offset — a pointer delta on the canvas. Clamped to the card, snapped to 0.5 mm, snapped to centre.</summary>
    public void Drag(double dxPx, double dyPx, bool resize)
    {
        if (_drag is null || El is not { } e) return;
        double dx = dxPx / Scale, dy = dyPx / Scale;
        // A combined offset over 0.2 mm counts as a real move, so tiny jitter during a click does
        // not dirty the card.
        if (Math.Abs(dx) + Math.Abs(dy) > 0.2) _moved = true;
        var (cw, ch) = Size;
        var (x0, y0, w0, h0) = _dragStart;
        double Snap(double v) => Math.Round(v * 2) / 2;
        if (!resize)
        {
            // Clamped to keep the element inside the card, then snapped to 0.5 mm. Example:
            // portrait, x0 = 10, dxPx = 20 gives dx ≈ 3.23 and 13.23, which snaps to 13.0.
            double nx = Snap(Math.Min(Math.Max(0, x0 + dx), cw - w0)), ny = Snap(Math.Min(Math.Max(0, y0 + dy), ch - h0));
            // If the element's centre is within 0.6 mm of the card centre, it is centred exactly
            // to 0.01 mm and the guide shows. Example: cw = 54, w0 = 20, nx = 17.5 puts the centre
            // at 27.5 against 27, which is within range, so nx becomes 17.
            GuideX = Math.Abs(nx + w0 / 2 - cw / 2) < 0.6; if (GuideX) nx = Math.Round((cw - w0) / 2 * 100) / 100;
            GuideY = Math.Abs(ny + h0 / 2 - ch / 2) < 0.6; if (GuideY) ny = Math.Round((ch - h0) / 2 * 100) / 100;
            e["x"] = nx; e["y"] = ny;
        }
        else
        {
            // Resizing keeps the current top-left corner, which must be present and numeric.
            double ex = e["x"]!.GetValue<double>(), ey = e["y"]!.GetValue<double>();
            // Minimum size is 1 mm wide and 0.5 mm tall, and the maximum is the room left to the
            // right and bottom card edges.
            double nw = Snap(Math.Min(Math.Max(1, w0 + dx), cw - ex)), nh = Snap(Math.Min(Math.Max(0.5, h0 + dy), ch - ey));
            // A QR code stays square, with both sides set from the width, capped by the room below
            // it. Example: nw = 20 and ey = 70 on an 85.6 mm card gives 15.6 for both. Vertical
            // drag is ignored.
            if (e["type"]?.ToString() == "qr") nw = nh = Math.Min(nw, ch - ey);
            e["w"] = nw; e["h"] = nh;
        }
        // Redraws only. Dirty and autosave are set once, at EndDrag.
        Redraw();
    }

    /// <summary>Mouse up: commit the drag if anything moved, otherwise discard its snapshot (a plain click selects, it doesn't dirty the card).</summary>
    public void EndDrag()
    {
        if (_drag is null) return;
        if (_moved) Changed();
        else _ = _history.Pop();
        _drag = null;
        // The centre guides exist only for the duration of a drag.
        GuideX = GuideY = false;
    }

    /// <summary>Keyboard on the card designer: Ctrl+Z undo, Ctrl+S save, arrows nudge (shift = 2 mm), Delete remove, Ctrl+D duplicate, Escape deselect.</summary>
    public bool OnKey(Key key, bool ctrl, bool shift)
    {
        // Undo and save work without a selection. Every key after this check needs a selected
        // element.
        if (ctrl && key == System.Windows.Input.Key.Z) { Undo(); return true; }
        if (ctrl && key == System.Windows.Input.Key.S) { _ = SaveAsync(); return true; }
        if (El is not { } e) return false;
        if (ctrl && key == System.Windows.Input.Key.D) { Duplicate(); return true; }
        // Step in millimetres: 0.5, or 2 with Shift.
        double n = shift ? 2 : 0.5;
        // Any key other than the four arrows gives null and falls through to the checks below.
        var nudge = key switch { System.Windows.Input.Key.Left => (-n, 0.0), System.Windows.Input.Key.Right => (n, 0.0), System.Windows.Input.Key.Up => (0.0, -n), System.Windows.Input.Key.Down => (0.0, n), _ => ((double, double)?)null };
        if (nudge is { } dd)
        {
            Snapshot();
            var (cw, ch) = Size;
            // Clamped to the card like a drag but not snapped, so an off-grid position stays
            // off-grid.
            e["x"] = Math.Min(Math.Max(0, e["x"]!.GetValue<double>() + dd.Item1), cw - e["w"]!.GetValue<double>());
            e["y"] = Math.Min(Math.Max(0, e["y"]!.GetValue<double>() + dd.Item2), ch - e["h"]!.GetValue<double>());
            Changed();
            return true;
        }
        // Returning true tells the caller the key was consumed.
        if (key is System.Windows.Input.Key.Delete or System.Windows.Input.Key.Back) { Remove(); return true; }
        if (key == System.Windows.Input.Key.Escape) { Sel = null; return true; }
        return false;
    }

    /// <summary>
    /// The id is the type plus the first five hex digits of a new GUID, such as "rect_" followed by
    /// five hex characters.
    /// </summary>
    static string NewId(string type) => type + "_" + Guid.NewGuid().ToString("N").Substring(0, 5);

    [RelayCommand]
    void Add(string type) => AddElement(type, null);

    /// <summary>Drop a new element of the given type onto the current face. Text takes an optional seed string or token.</summary>
    void AddElement(string type, string? text)
    {
        Snapshot();
        // Full-width elements span cw − 8 with 4 mm margins. Photo and QR are centred, so a
        // portrait photo gets x = (54 − 22) / 2 = 16.
        var (cw, _) = Size;
        // New shapes and QR codes take the current primary colour and photos take the accent, so a
        // later Theme change recolours them too.
        var primary = Primary;
        string id = NewId(type);
        var el = type switch
        {
            "rect" => new JsonObject { ["id"] = id, ["type"] = type, ["x"] = 4.0, ["y"] = 4.0, ["w"] = cw - 8, ["h"] = 8.0, ["fill"] = primary, ["radius"] = 0.0 },
            "photo" => new JsonObject { ["id"] = id, ["type"] = type, ["x"] = (cw - 22) / 2, ["y"] = 4.0, ["w"] = 22.0, ["h"] = 26.0, ["radius"] = 2.0, ["border"] = Accent },
            "logo" => new JsonObject { ["id"] = id, ["type"] = type, ["x"] = 4.0, ["y"] = 4.0, ["w"] = 12.0, ["h"] = 12.0 },
            "qr" => new JsonObject { ["id"] = id, ["type"] = type, ["x"] = (cw - 20) / 2, ["y"] = 4.0, ["w"] = 20.0, ["h"] = 20.0, ["color"] = primary },
            _ => new JsonObject
            {
                ["id"] = id, ["type"] = "text", ["x"] = 4.0, ["y"] = 4.0, ["w"] = cw - 8, ["h"] = 5.0, ["text"] = text ?? "New text",
                ["size"] = 7.0, ["weight"] = 400.0, ["color"] = "#344054", ["align"] = "left", ["font"] = "sans",
                ["upper"] = false, ["fit"] = false, ["wrap"] = false
            }
        };
        Elements.Add(el);
        // Selecting the new element before Changed means the redraw shows it as selected.
        Sel = id;
        Changed();
    }

    /// <summary>
    /// These read the selected element and fall back to 0, "" or false when nothing is selected or
    /// the key is missing.
    /// </summary>
    double Num(string k) => (El?[k] as JsonValue)?.TryGetValue<double>(out var v) == true ? v : 0;
    string Str(string k) => El?[k]?.ToString() ?? "";
    bool Bool(string k) => (El?[k] as JsonValue)?.TryGetValue<bool>(out var v) == true && v;
    /// <summary>
    /// Does nothing without a selection. Otherwise each property set becomes its own undo step.
    /// </summary>
    void Set(string k, JsonNode? value) { if (El is null) return; Snapshot(); El[k] = value; Changed(); }

    /// <summary>Append a placeholder token: typed straight into a text element, or dropped as a new text element otherwise.</summary>
    [RelayCommand]
    void InsertToken(string key)
    {
        // Trim drops the leading space when the text was empty. For example, text "Class" with key
        // k becomes "Class {k}", while empty text becomes "{k}".
        if (El is { } e && e["type"]?.ToString() == "text") { Snapshot(); e["text"] = (e["text"]?.ToString() + " {" + key + "}").Trim(); Changed(); }
        else AddElement("text", "{" + key + "}");
    }

    [RelayCommand]
    void Duplicate()
    {
        if (El is not { } e) return;
        Snapshot();
        // The JSON round trip makes a deep copy, so editing the copy never touches the original.
        var copy = JsonNode.Parse(e.ToJsonString())!.AsObject();
        var (cw, ch) = Size;
        copy["id"] = NewId(e["type"]!.ToString());
        // Offset 2 mm right and down, but capped so the copy does not pass the right or bottom
        // card edge.
        copy["x"] = Math.Min(e["x"]!.GetValue<double>() + 2, cw - e["w"]!.GetValue<double>());
        copy["y"] = Math.Min(e["y"]!.GetValue<double>() + 2, ch - e["h"]!.GetValue<double>());
        // Appended last, so the copy is the top-most layer.
        Elements.Add(copy);
        Sel = copy["id"]!.ToString();
        Changed();
    }

    [RelayCommand]
    void Remove()
    {
        if (El is not { } e) return;
        Snapshot();
        Elements.Remove(e);
        Sel = null;
        Changed();
    }

    [RelayCommand]
    void Layer(string dir)
    {
        if (El is not { } e) return;
        // dir is a signed step, such as "1" or "-1". A target outside the array leaves everything
        // unchanged and takes no snapshot.
        int i = Elements.IndexOf(e), j = i + int.Parse(dir, CultureInfo.InvariantCulture);
        if (i < 0 || j < 0 || j >= Elements.Count) return;
        Snapshot();
        // Removing and then inserting at j moves the element one place in the stacking order.
        Elements.RemoveAt(i);
        Elements.Insert(j, e);
        Changed();
    }

    [RelayCommand] void SetAlign(string a) => Align = a;

    /// <summary>Repainting an already-customised card: any element still using the previous theme colour follows the new palette.</summary>
    void Theme(string which, string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        // Compared case-insensitively, so a fill of "#0E2A47" still matches a theme value of
        // "#0e2a47". Matching fill, color and border values on both faces take the new colour.
        var was = (_layout["theme"]?[which]?.ToString() ?? "").ToLowerInvariant();
        Snapshot();
        foreach (var side in new[] { "front", "back" })
            foreach (var e in ((JsonArray)_layout[side]!["elements"]!).OfType<JsonObject>())
                foreach (var p in new[] { "fill", "color", "border" })
                    if ((e[p]?.ToString() ?? "").ToLowerInvariant() == was)
                        e[p] = value;
        // Assumes the layout already has a "theme" object.
        _layout["theme"]![which] = value;
        Changed();
    }

    [RelayCommand]
    void Preset(string? key)
    {
        if (_designer?.Presets.FirstOrDefault(p => p.Key == key) is not { } p) return;
        // Confirmation is only asked while there are unsaved edits. A design that is already saved
        // is replaced silently, and undo is still available.
        if (Dirty && System.Windows.MessageBox.Show(
                L.Instance.Get("Replace the current design with this preset? You can undo with Ctrl+Z."),
                "DraraRix", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        Snapshot();
        // The preset replaces the whole design, orientation included. The snapshot above lets
        // Ctrl+Z restore it.
        _layout = JsonNode.Parse(p.Layout.GetRawText())!.AsObject();
        Sel = null;
        Changed();
    }

    public string Primary
    {
        get => _layout["theme"]?["primary"]?.ToString() ?? "";
        set => Theme("primary", value);
    }
    public string Accent
    {
        get => _layout["theme"]?["accent"]?.ToString() ?? "";
        set => Theme("accent", value);
    }
    public int PerSheet
    {
        get
        {
            // A missing or non-integer per_sheet passes null, leaving CardRenderer.SheetGrid to
            // pick the grid. The count shown is cols × rows.
            var (cols, rows) = CardRenderer.SheetGrid(_layout["orientation"]?.ToString() ?? "portrait",
                (_layout["per_sheet"] as JsonValue)?.TryGetValue<int>(out var v) == true ? v : null);
            return cols * rows;
        }
        set
        {
            Snapshot();
            _layout["per_sheet"] = value;
            Changed();
            OnPropertyChanged(nameof(PerSheet));
            OnPropertyChanged(nameof(PerSheetChoices));
        }
    }
    /// <summary>
    /// Two choices per orientation. Each is marked selected by comparing it with the effective
    /// PerSheet.
    /// </summary>
    public IReadOnlyList<PerSheetChoice> PerSheetChoices =>
        (_layout["orientation"]?.ToString() == "landscape" ? new[] { 10, 8 } : new[] { 9, 6 })
        .Select(n => new PerSheetChoice(n, L.T(":n cards", ("n", n)), n == PerSheet)).ToList();
    [RelayCommand] void PickPerSheet(int n) => PerSheet = n;
    public string Font { get => Str("font"); set => Set("font", value); }
    public string Align { get => Str("align"); set => Set("align", value); }
    public string Color { get => Str("color"); set => Set("color", value); }
    public string Fill { get => Str("fill"); set => Set("fill", value); }
    public string Border { get => Str("border"); set => Set("border", value); }
    public double X { get => Num("x"); set => Set("x", value); }
    public double Y { get => Num("y"); set => Set("y", value); }
    public double W { get => Num("w"); set => Set("w", value); }
    public double H { get => Num("h"); set => Set("h", value); }
    public string Text { get => Str("text"); set => Set("text", value); }
    /// <summary>
    /// Clamped to 4–28 pt, so typing 40 stores 28.
    /// </summary>
    public double FontSizePt { get => Num("size"); set => Set("size", Math.Clamp(value, 4, 28)); }
    /// <summary>
    /// Stored as a double, matching the 400.0 written for new text elements.
    /// </summary>
    public int Weight { get => (int)Num("weight"); set => Set("weight", (double)value); }
    /// <summary>
    /// Negative radii are stored as 0.
    /// </summary>
    public double Radius { get => Num("radius"); set => Set("radius", Math.Max(0, value)); }
    public bool Fit { get => Bool("fit"); set => Set("fit", value); }
    public bool Wrap { get => Bool("wrap"); set => Set("wrap", value); }
    public bool Upper { get => Bool("upper"); set => Set("upper", value); }

    public string Background
    {
        // Belongs to the current face, not to any element, so it works without a selection. A
        // missing value reads as white.
        get => FaceNode["background"]?.ToString() ?? "#ffffff";
        set { Snapshot(); FaceNode["background"] = value; Changed(); }
    }

    /// <summary>
    /// With nothing selected, the panel title falls back to "Layers".
    /// </summary>
    public string PanelTitle => L.Instance.Get(SelType switch
    {
        "text" => "Text", "rect" => "Shape", "photo" => "Photo", "logo" => "Logo", "qr" => "Verification QR", _ => "Layers"
    });

    /// <summary>Save the draft. Issuing keeps using the last published design until an admin publishes this one.</summary>
    [RelayCommand]
    async Task SaveAsync()
    {
        // Stopping the timer keeps a pending autosave from firing again while this save runs.
        _autosave.Stop();
        Saving = true; Error = null;
        try
        {
            var saved = await api.SaveCardDraftAsync(JsonSerializer.SerializeToElement(_layout));
            SavedAt = saved.SavedAt;
            // Only a successful save turns the status into draft. On failure, Dirty stays true and
            // the layout on screen is untouched.
            _status = "draft";
            Dirty = false;
            OnPropertyChanged(nameof(Subtitle));
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex) + " — " + L.Instance.Get("your design is still on screen; try again."); }
        finally { Saving = false; }
    }

    [RelayCommand]
    async Task PublishAsync()
    {
        // SaveAsync catches its own ApiException, so checking Error is how a failed save stops the
        // publish.
        await SaveAsync();
        if (Error is not null) return;
        try
        {
            var done = await api.PublishCardDesignAsync();
            // Reloading picks up the new published status and version. It also clears undo
            // history, so undo cannot step back across a publish.
            await LoadAsync();
            SavedAt = null;
            Error = null;
            MessageBox.Show(done.Message, "DraraRix");
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    [RelayCommand]
    Task BackAsync() => services.GetRequiredService<ShellViewModel>().OpenAsync("id-cards");
}
