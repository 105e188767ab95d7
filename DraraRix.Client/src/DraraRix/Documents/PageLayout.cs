using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraraRix.Documents;

/// <summary>
/// The page options for the print-only documents (bank challan, cash receipt,
/// result card, admit card, payslip, admission form) and the maths that turns
/// them into a printed sheet.
///
/// Two things live here, kept apart on purpose:
/// - the <i>catalogue</i>: which sizes, flags and so on a document may use and
///   what each one defaults to;
/// - the <i>maths</i>: which sheet is used, how the slips are laid out on it,
///   and the zoom they print at.
/// </summary>
public static class PageLayout
{
    // ================================================================ catalogue

    public sealed record Spec(
        IReadOnlyList<string> Papers, IReadOnlyList<string> Orientations,
        IReadOnlyList<int> PerSheet, string Paper, string Orientation,
        int DefaultPerSheet, double SlipW, double SlipH, double Gap,
        IReadOnlyList<string> Signatures);

    /// <summary>
    /// The sizes a print can go out on, as width and height in millimetres.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (double W, double H)> Papers =
        new Dictionary<string, (double, double)>
        {
            // Sizes are portrait. Plan swaps width and height for landscape.
            ["A4"] = (210, 297), ["A5"] = (148, 210),
            ["Letter"] = (215.9, 279.4), ["Legal"] = (215.9, 355.6),
            // Thermal roll: the height is whatever the receipt runs to.
            ["80mm"] = (80, 0), ["58mm"] = (58, 0),
        };

    public static readonly IReadOnlyDictionary<string, double> Margins = new Dictionary<string, double>
    {
        ["narrow"] = 5, ["normal"] = 8, ["wide"] = 14,
    };

    /// <summary>The scale each type size applies to the printed text.</summary>
    public static readonly IReadOnlyDictionary<string, double> FontSizes = new Dictionary<string, double>
    {
        ["small"] = 0.9, ["normal"] = 1.0, ["large"] = 1.12,
    };

    public static readonly IReadOnlyList<string> Headers = new[] { "logo_left", "centred", "none" };

    public static readonly IReadOnlyDictionary<string, Spec> Kinds = new Dictionary<string, Spec>
    {
        ["bank_challan"] = new(
            new[] { "A4", "Legal", "Letter" }, new[] { "landscape", "portrait" },
            new[] { 1, 2, 3 },
            Paper: "A4", Orientation: "landscape", DefaultPerSheet: 3,
            SlipW: 93.6, SlipH: 194, Gap: 0,
            Signatures: new[] { "Depositor", "Bank officer & stamp" }),
        ["cash_receipt"] = new(
            new[] { "A4", "A5", "Letter", "80mm", "58mm" }, new[] { "portrait", "landscape" },
            new[] { 1, 2, 4 },
            Paper: "A4", Orientation: "portrait", DefaultPerSheet: 2,
            SlipW: 190, SlipH: 132, Gap: 0,
            Signatures: new[] { "Paid by", "Cashier" }),
        ["result_card"] = new(
            new[] { "A4", "A5", "Letter", "Legal" }, new[] { "portrait" },
            new[] { 1 },
            Paper: "A4", Orientation: "portrait", DefaultPerSheet: 1,
            SlipW: 194, SlipH: 281, Gap: 0,
            Signatures: new[] { "Class teacher", "Principal", "Parent / guardian" }),
        ["admit_card"] = new(
            new[] { "A4", "Letter", "Legal" }, new[] { "portrait", "landscape" },
            new[] { 1, 2, 4 },
            Paper: "A4", Orientation: "portrait", DefaultPerSheet: 2,
            SlipW: 194, SlipH: 134, Gap: 6,
            Signatures: new[] { "Student", "Class teacher", "Exam controller" }),
        ["payslip"] = new(
            new[] { "A4", "A5", "Letter" }, new[] { "portrait", "landscape" },
            new[] { 1, 2 },
            Paper: "A4", Orientation: "portrait", DefaultPerSheet: 2,
            SlipW: 190, SlipH: 128, Gap: 6,
            Signatures: new[] { "Employee", "Accounts", "Principal / Owner" }),
        ["admission_form"] = new(
            new[] { "A4", "Letter", "Legal" }, new[] { "portrait" }, new[] { 1 },
            Paper: "A4", Orientation: "portrait", DefaultPerSheet: 1,
            SlipW: 194, SlipH: 281, Gap: 0,
            Signatures: new[] { "Parent / guardian", "Admission officer", "Principal" }),
    };

    /// <summary>
    /// The flags every document offers on top of its own, with the words the
    /// Layout panel shows for them. Kept here so the panel and
    /// <see cref="Upgrade"/> list the same ones.
    /// </summary>
    public static readonly IReadOnlyList<(string Flag, string Label)> CommonFlags = new[]
    {
        ("school_address", "School address in the header"),
        ("school_phone", "School phone number in the header"),
        ("signatures", "Signature lines"),
        ("footer_note", "Document number and “DraraRix” footer line"),
    };

    // ================================================================ defaults

    /// <summary>Whether the catalogue knows a kind.</summary>
    public static bool Has(string kind) => Kinds.ContainsKey(kind);

    /// <summary>
    /// The stored <c>print_layout</c> a kind uses when there is no saved one of
    /// its own. Read from the spec, so the two cannot disagree about a default.
    /// </summary>
    public static JsonObject Defaults(string kind)
    {
        var spec = Kinds[kind];
        return new JsonObject
        {
            ["paper"] = spec.Paper,
            ["orientation"] = spec.Orientation,
            ["per_sheet"] = spec.DefaultPerSheet,
            ["margins"] = "normal",
            ["font_size"] = "normal",
            ["header"] = "logo_left",
            ["footer_text"] = "",
            ["signatures"] = new JsonArray(spec.Signatures.Select(s => (JsonNode)JsonValue.Create(s)).ToArray()),
        };
    }

    /// <summary>
    /// Brings a stored layout up to the current schema: the kind's defaults,
    /// plus every key of the old layout they do not cover, with each of the
    /// common flags shown unless the layout already says otherwise, and the
    /// arrangement it prints in. A kind the catalogue does not know is
    /// returned as it is.
    /// </summary>
    public static JsonObject Upgrade(string kind, JsonObject layout)
    {
        if (!Kinds.ContainsKey(kind)) return layout;

        // The schema key from the old layout is never copied; the merged layout is always marked
        // as schema 2.
        var merged = new JsonObject { ["schema"] = 2 };
        // Defaults come first, so for any key they cover they win over the old layout's value.
        // Values are deep-cloned because a JsonNode can belong to only one parent.
        foreach (var (key, value) in Defaults(kind)) merged[key] = value?.DeepClone();
        foreach (var (key, value) in layout)
            if (!merged.ContainsKey(key) && key != "schema")
                merged[key] = value?.DeepClone();

        // A show key that is not an object is replaced by a fresh one, and any flags it held are
        // dropped.
        var show = merged["show"] as JsonObject ?? new JsonObject();
        foreach (var (flag, _) in CommonFlags)
            show[flag] ??= true;
        merged["show"] = show;

        // The arrangement is worked out after the merge, so it reflects the upgraded values.
        merged["arrangement"] = Arrangement(kind, merged);
        return merged;
    }

    /// <summary>
    /// True for a layout that is not an object or has no numeric
    /// <c>per_sheet</c>, i.e. one written before the fields this one reads.
    /// </summary>
    public static bool IsLegacy(JsonElement layout) =>
        layout.ValueKind != JsonValueKind.Object
        || !layout.TryGetProperty("per_sheet", out var perSheet) || perSheet.ValueKind != JsonValueKind.Number;

    /// <summary>
    /// Whether the document shows a piece. A document that has not been
    /// upgraded shows them all, and so does one that never set the flag.
    /// </summary>
    public static bool Shows(JsonElement layout, string flag) =>
        IsLegacy(layout) || !layout.TryGetProperty("show", out var show)
        || show.ValueKind != JsonValueKind.Object || !show.TryGetProperty(flag, out var on)
        || on.ValueKind != JsonValueKind.False;

    /// <summary>
    /// The words for each signature line. Falls back to the kind's own names
    /// for a layout that never saved any (or is a legacy one), so a print with
    /// no saved layout does not come out with a blank line in its labels.
    /// </summary>
    public static IReadOnlyList<string> Signatures(string kind, JsonElement layout)
    {
        // An empty signatures array counts as never saved. Non-string entries read as blank
        // labels.
        if (!IsLegacy(layout)
            && layout.TryGetProperty("signatures", out var list) && list.ValueKind == JsonValueKind.Array
            && list.GetArrayLength() > 0)
            return list.EnumerateArray()
                .Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "").ToList();
        return Kinds.TryGetValue(kind, out var spec) ? spec.Signatures : Array.Empty<string>();
    }

    /// <summary>
    /// A header name outside Headers reads as logo_left.
    /// </summary>
    public static string Header(JsonElement layout) =>
        !IsLegacy(layout) && Str(layout, "header") is { } h && Headers.Contains(h) ? h : "logo_left";

    public static string FooterText(JsonElement layout) =>
        !IsLegacy(layout) ? Str(layout, "footer_text") ?? "" : "";

    /// <summary>
    /// The choices a document's own selectors (and a print route's numeric
    /// box) submitted. Nulls mean a flag the caller's build never offered.
    /// </summary>
    public sealed record PageInput(
        string? Paper = null, string? Orientation = null, int? PerSheet = null,
        string? Margins = null, string? FontSize = null, string? Header = null,
        string? FooterText = null, IReadOnlyList<string>? Signatures = null);

    /// <summary>
    /// The options a document's own selectors submitted, checked against the
    /// kind's catalogue before they are stored. A value the kind does not
    /// offer becomes the previous layout's own value, and a blank signature
    /// name keeps the previous layout's name for that line.
    /// </summary>
    public static JsonObject Sanitize(string kind, PageInput input, JsonObject baseLayout)
    {
        // A value the kind does not offer falls back to what baseLayout holds for that field.
        // baseLayout is expected to carry every field, or the stored value comes out null.
        static string? Pick(string field, string? value, IEnumerable<string> allowed, JsonObject b) =>
            value is not null && allowed.Contains(value) ? value : (string?)b[field];

        var spec = Kinds[kind];
        var layout = new JsonObject
        {
            ["paper"] = Pick("paper", input.Paper, spec.Papers, baseLayout),
            ["orientation"] = Pick("orientation", input.Orientation, spec.Orientations, baseLayout),
            ["per_sheet"] = input.PerSheet is { } p && spec.PerSheet.Contains(p)
            ? p
            : (int)baseLayout["per_sheet"]!,
            ["margins"] = Pick("margins", input.Margins, Margins.Keys, baseLayout),
            ["font_size"] = Pick("font_size", input.FontSize, FontSizes.Keys, baseLayout),
            ["header"] = Pick("header", input.Header, Headers, baseLayout),
            ["footer_text"] = Cut((input.FooterText ?? (string?)baseLayout["footer_text"] ?? "").Trim(), 200),
        };

        // The number of signature lines always comes from baseLayout. Extra submitted names are
        // ignored, and missing ones keep the base names.
        var names = baseLayout["signatures"]!.AsArray().Select(x => (string)x!).ToList();
        var signatures = new JsonArray();
        for (var i = 0; i < names.Count; i++)
        {
            // A null entry, or one past the end of the submitted list, keeps the base name.
            var given = input.Signatures is { } list && i < list.Count ? (list[i] ?? names[i]) : names[i];
            var v = given.Trim();
            // A name that trims to empty also keeps the base name. Names are limited to 40
            // characters and footer text to 200.
            signatures.Add(Cut(v.Length > 0 ? v : names[i], 40));
        }
        layout["signatures"] = signatures;

        // A thermal roll prints one slip at a time, upright.
        if ((string)layout["paper"] is "80mm" or "58mm")
        {
            // This runs after per_sheet was checked against the kind's list, so a roll forces 1
            // even if that list lacks it.
            layout["orientation"] = "portrait";
            layout["per_sheet"] = 1;
        }

        // The arrangement is computed from the cleaned values, including the roll override above.
        layout["arrangement"] = Arrangement(kind, layout);
        return layout;
    }

    // ================================================================= maths

    /// <summary>
    /// The most a slip is ever enlarged to fill the space it is given.
    /// </summary>
    public const double MaxScale = 1.5;

    /// <summary>
    /// A kind's stored layout as a plan. Anything that is not an object reads
    /// as an empty layout, i.e. the kind's defaults.
    /// </summary>
    public static SheetPlan Plan(string kind, JsonElement layout) =>
        Plan(kind, JsonNode.Parse(layout.GetRawText()) as JsonObject ?? new JsonObject());

    public static SheetPlan Plan(string kind, JsonObject layout)
    {
        // An unknown kind is laid out as a cash receipt. The plan still carries the original kind
        // name.
        var k = Has(kind) ? kind : "cash_receipt";
        var spec = Kinds[k];
        var b = Defaults(k);

        string Pick(string field) => layout[field] is JsonValue v && v.TryGetValue<string>(out var s) ? s : (string)b[field]!;

        // A stored paper name that Papers does not know falls back to A4, so the lookup on the
        // next line cannot throw.
        var paper = Papers.ContainsKey(Pick("paper")) ? Pick("paper") : "A4";
        var (sheetW, sheetH) = Papers[paper];
        var font = FontSizes.GetValueOrDefault(Pick("font_size"), 1.0);
        // Cut lines are on unless the layout stores an explicit boolean for them.
        var cutLines = layout["show"] is JsonObject show && show["cut_lines"] is JsonValue cl
            && cl.TryGetValue<bool>(out var ccl) ? ccl : true;

        // A roll paper has height 0, so the grid search is skipped: one slip, the roll's full
        // width, zoom 1, no margin or gap.
        if (sheetH == 0)
            return new SheetPlan(kind, paper, true, sheetW, 0, false, 0, 0, 1, 1, 1, sheetW, 0, sheetW, 0, 1, cutLines);

        var land = Pick("orientation") == "landscape";
        // Width and height follow the stored orientation only.
        double paperW, paperH;
        if (!land) { paperW = sheetW; paperH = sheetH; }
        else { paperW = sheetH; paperH = sheetW; }
        var margin = Margins.GetValueOrDefault(Pick("margins"), Margins["normal"]);
        var gap = spec.Gap;
        // A stored per_sheet below 1 is raised to 1, which keeps the loop and the ceiling division
        // above it meaningful.
        var perSheet = Math.Max(1, layout["per_sheet"] is JsonValue ps && ps.TryGetValue<int>(out var psv) ? psv : spec.DefaultPerSheet);

        // Every way of putting the slips on the sheet: a flat row, a column
        // down the page, or a grid, skipping grids that would leave a whole
        // row or column empty. The one that prints the slips largest wins.
        (int cols, int rows) chosen = default;
        // zoom starts at -1 so the first arrangement tried is always taken; chosen.cols == 0
        // covers the same case.
        double zoom = -1, chosenW = 0, chosenH = 0;
        for (var cols = 1; cols <= perSheet; cols++)
        {
            var rows = (int)Math.Ceiling(perSheet / (double)cols);
            // A grid is skipped when its empty cells would fill a whole row or column. For 3
            // slips, 2x2 leaves one empty cell, fewer than min(2,2) = 2, so it is kept; for 4
            // slips, 3x2 leaves 2 empty cells, a whole row, so it is skipped.
            if (cols * rows - perSheet >= Math.Min(cols, rows)) continue;
            var w = (paperW - 2 * margin - (cols - 1) * gap) / cols;
            var h = (paperH - 2 * margin - (rows - 1) * gap) / rows;
            // Zoom is the smaller of the width and height fits, capped at MaxScale. For the
            // default bank challan (A4 landscape, 297x210, normal margin 8, 3 slips in a row): w =
            // (297 - 16) / 3 = 93.67 and h = 194, so z = min(93.67/93.6, 194/194) ≈ 1.0007.
            var z = Math.Min(Math.Min(w / spec.SlipW, h / spec.SlipH), MaxScale);
            // A later arrangement has to beat the best zoom by more than 1e-9, so on a tie the one
            // with fewer columns stays chosen.
            if (chosen.cols == 0 || z > zoom + 1e-9) { chosen = (cols, rows); zoom = z; chosenW = w; chosenH = h; }
        }
        var (ccols, crows) = chosen;

        // Bigger type may not overrun the slip it has to fit on.
        if (font > 1)
            font = Math.Min(font, Math.Max(1, chosenH / (spec.SlipH * zoom)));

        // The type scale is folded into the zoom. Further down the slip's size is divided by the
        // same font factor, so the printed slip still fills the space it was given.
        var targetZoom = Math.Round(zoom * font, 5);

        return new SheetPlan(
            kind, paper, false, paperW, paperH, land,
            margin, gap, perSheet, ccols, crows,
            Math.Round(chosenW, 3), Math.Round(chosenH, 3),
            Math.Round(spec.SlipW / font, 3),
            // The slip is at least as tall as the space it is given.
            Math.Round(Math.Max(spec.SlipH / font, Math.Floor(chosenH / targetZoom * 1000) / 1000), 3),
            targetZoom, cutLines);
    }

    /// <summary>
    /// The arrangement a layout prints in, read from its plan: a roll, a
    /// single slip, slips side by side, stacked, or in a grid.
    /// </summary>
    public static string Arrangement(string kind, JsonObject page)
    {
        var plan = Plan(kind, page);
        // Roll is checked before per-sheet count. One row means side by side and one column means
        // stacked; anything else is a grid.
        return plan.Roll ? "roll" : plan.PerSheet == 1 ? "single"
            : plan.Rows == 1 ? "side_by_side" : plan.Cols == 1 ? "stacked" : "grid";
    }

    // ================================================================ in use

    /// <summary>
    /// The campus line a sheet names under the school, with the address and
    /// phone only where the layout shows them.
    /// </summary>
    public static string CampusLine(JsonElement b, JsonElement layout) =>
        string.Join(" · ", new[] { Str(b, "campus_name"), Shows(layout, "school_address") ? Str(b, "campus_address") : null,
            Shows(layout, "school_phone") ? Str(b, "campus_phone") : null }.Where(x => !string.IsNullOrEmpty(x)));

    // ------------- private helpers

    private static string? Str(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Cuts by UTF-16 code units, so a surrogate pair at the limit can be split.
    /// </summary>
    private static string Cut(string s, int max) => s.Length <= max ? s : s[..max];
}
