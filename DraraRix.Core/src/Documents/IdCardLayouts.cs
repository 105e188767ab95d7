/*
 * Presets are assembled from small element builders (text, rect, box, photo, QR) into a full
 * layout object, and Sanitize rebuilds any incoming layout field by field through the Str, Num,
 * Text, Bool, Clamp and Color readers, so its output has only known keys with bounded values. Fill
 * then replaces tokens in text elements with card data, and FitSize picks a smaller font when a
 * fitted line is too long for its box. The class has no mutable state: each preset method builds
 * new JSON objects on every call, and the three compiled regexes are only read.
 */
using System.Text.Json.Nodes;

namespace DraraRix.Core.Documents;

/// <summary>
/// Identity card layout model.
///
/// A layout is a small JSON document — one portrait or landscape card with a front and
/// a back — drawn from a fixed palette of primitives. The renderer walks the primitives,
/// so a layout choice can say what a card says and how it looks, but never move things
/// off the card or invent a new primitive. <see cref="Sanitize"/> enforces that: it
/// rebuilds a layout from the schema rather than passing client JSON through, and clamps
/// every number to the card and every colour to a hex literal.
/// </summary>
public static partial class IdCardLayouts {
    /// <summary>Tokens a layout may use, for the editor's palette. Each fills from one card field.</summary>
    public static readonly IReadOnlyList<(string Token, string Label)> Tokens = new (string, string)[] {
        ("name", "Student name"),
        ("name_ur", "Name in Urdu"),
        ("father_name", "Father’s name"),
        ("class", "Class & section"),
        ("roll_no", "Roll no"),
        ("admission_no", "Admission no"),
        ("session", "Session"),
        ("valid_until", "Valid until"),
        ("dob", "Date of birth"),
        ("b_form", "B-Form no"),
        ("guardian_phone", "Guardian phone"),
        ("family_code", "Family code"),
        ("school_name", "School name"),
        ("school_name_ur", "School name (Urdu)"),
        ("campus_name", "Campus"),
        ("campus_address", "Campus address"),
        ("campus_phone", "Campus phone"),
    };

    /// <summary>
    /// Element types Sanitize keeps; an element with any other type, or none, is dropped, and
    /// "logo" keeps only its id and box.
    /// </summary>
    public static readonly string[] Types = { "rect", "text", "photo", "logo", "qr" };

    /// <summary>
    /// A named starting layout for the editor; Layout holds the full card JSON, in the same shape
    /// Sanitize produces.
    /// </summary>
    public sealed record Preset(string Key, string Name, string Description, JsonObject Layout);

    /// <summary>
    /// Each call builds fresh JsonObjects, so a caller can edit a returned preset without changing
    /// what later calls return.
    /// </summary>
    public static IReadOnlyList<Preset> Presets() => new Preset[] {
        new("classic", "Classic band", "Portrait · colour band with logo, centred photo, verification QR on the back", Classic()),
        new("modern", "Modern split", "Portrait · colour panel with photo, bold name, details in rows", Modern()),
        new("executive", "Landscape executive", "Landscape · photo left, details right — suits colleges", Executive()),
    };

    /// <summary>
    /// A new copy of the classic preset, not a shared instance.
    /// </summary>
    public static JsonObject Default() => Classic();

    /// <summary>How many cards go on one sheet for this orientation — a saved count that is not allowed falls back.</summary>
    public static int PerSheet(string orientation, int wanted) {
        // Any orientation other than exactly "landscape" uses the portrait counts, and the first
        // entry is the fallback: landscape with 8 stays 8, landscape with 0 gives 10, portrait
        // with 12 gives 9.
        int[] allowed = orientation == "landscape" ? new[] { 10, 8 } : new[] { 9, 6 };
        return allowed.Contains(wanted) ? wanted : allowed[0];
    }

    /// <summary>Card size in millimetres for an orientation (landscape is the portrait size, turned).</summary>
    public static (double Width, double Height) Size(string orientation) =>
        orientation == "landscape" ? (85.6, 54) : (54, 85.6);

    /// <summary>
    /// Input that is null or not a JSON object is read as an empty object, which yields a portrait
    /// card with the default colours, 12 months validity, 9 per sheet and empty white front and
    /// back.
    /// </summary>
    public static JsonObject Sanitize(JsonNode? input) {
        JsonObject raw = input as JsonObject ?? new JsonObject();
        // Only the exact string "landscape" selects landscape; a different case, a number or a
        // missing key gives portrait, and the card size used for every clamp below follows from
        // this.
        string orientation = Str(raw["orientation"]) == "landscape" ? "landscape" : "portrait";
        (double w, double h) = Size(orientation);

        // A missing or non-object theme leaves both colours at their defaults.
        JsonObject? theme = raw["theme"] as JsonObject;
        // Validity is truncated to an int and then held to 1..36, so 12.9 becomes 12 and 0 becomes
        // 1. A missing per_sheet reads as 0, which PerSheet replaces with the orientation's
        // default.
        var layout = new JsonObject {
            ["schema"] = 1,
            ["kind"] = "student_card",
            ["orientation"] = orientation,
            ["theme"] = new JsonObject {
                ["primary"] = Color(theme?["primary"], "#0e2a47"),
                ["accent"] = Color(theme?["accent"], "#f5a623"),
            },
            ["validity_months"] = Math.Max(1, Math.Min(36, (int)Num(raw["validity_months"], 12))),
            ["per_sheet"] = PerSheet(orientation, (int)Num(raw["per_sheet"], 0)),
        };

        // Each side is rebuilt on its own; a side that is absent or not an object still gets a
        // white background and an empty element list.
        foreach (string side in new[] { "front", "back" }) {
            JsonArray elements = new();
            JsonObject? src = raw[side] as JsonObject;
            // Only the first 60 entries are looked at, and entries skipped below still count
            // toward that 60; a non-array elements value gives an empty list.
            List<JsonNode?> list = (src?["elements"] is JsonArray arr ? arr.Take(60).ToList() : null) ?? new();
            for (int i = 0; i < list.Count; i++) {
                // Skipped entries still advance i, so fallback ids keep the entry's position in
                // the source list.
                if (list[i] is not JsonObject el) continue;
                string type = Str(el["type"]) ?? "";
                if (!Types.Contains(type)) continue;
                // Position is clamped before size so width and height can be capped at the space
                // left on the card. Portrait with x=50 caps w at 4, so the default width of 10
                // becomes 4; at x=54 no space is left and the 0.3 minimum in Clamp wins.
                double x = Clamp(Num(el["x"], 0), 0, w);
                double y = Clamp(Num(el["y"], 0), 0, h);
                // Numeric ids are kept as their JSON text. Characters other than letters, digits,
                // underscore and hyphen are stripped, and an empty result falls back to side plus
                // index, such as "front3"; duplicate ids are kept as they are.
                string id = IdChars().Replace(Text(el["id"]) ?? side + i, "");
                var clean = new JsonObject {
                    ["id"] = id == "" ? side + i : id,
                    ["type"] = type,
                    ["x"] = x, ["y"] = y,
                    ["w"] = Clamp(Num(el["w"], 10), 0.3, w - x),
                    ["h"] = Clamp(Num(el["h"], 5), 0.3, h - y),
                };
                // Fields read here depend on the type; logo elements get no extra fields.
                switch (type) {
                    case "text": {
                        string text = Text(el["text"]) ?? "";
                        // The length check counts UTF-16 units but the cut counts runes, so at
                        // most 240 runes are kept and a surrogate pair is never split.
                        if (text.Length > 240) text = new string(text.EnumerateRunes().Take(240).SelectMany(r => r.ToString()).ToArray());
                        clean["text"] = text;
                        clean["size"] = Clamp(Num(el["size"], 8), 4, 28);
                        // The weight goes through Num, so a string "700" is read as 700; any value
                        // outside the four allowed weights, such as 450, becomes 400.
                        int weight = (int)Num(el["weight"], 400);
                        clean["weight"] = weight is 400 or 500 or 600 or 700 ? weight : 400;
                        clean["color"] = Color(el["color"], "#101828");
                        // Align and font accept only the listed strings; anything else, including
                        // a non-string, gets the default.
                        string align = Str(el["align"]) ?? "left";
                        clean["align"] = align is "left" or "center" or "right" ? align : "left";
                        string font = Str(el["font"]) ?? "sans";
                        clean["font"] = font is "sans" or "display" or "urdu" ? font : "sans";
                        // Each flag follows Bool's rules, so a missing flag is false.
                        clean["upper"] = Bool(el["upper"]);
                        clean["fit"] = Bool(el["fit"]);
                        clean["wrap"] = Bool(el["wrap"]);
                        break;
                    }
                    case "rect":
                        clean["fill"] = Color(el["fill"], "#0e2a47");
                        // Rectangle corner radius is held to 0..20; photos below allow up to 30,
                        // with a default of 2.
                        clean["radius"] = Clamp(Num(el["radius"], 0), 0, 20);
                        break;
                    case "photo":
                        clean["radius"] = Clamp(Num(el["radius"], 2), 0, 30);
                        clean["border"] = Color(el["border"], "#ffffff");
                        break;
                    case "qr":
                        clean["color"] = Color(el["color"], "#0e2a47");
                        break;
                }
                elements.Add(clean);
            }
            // The background is read from the source side even when its elements were all dropped.
            layout[side] = new JsonObject {
                ["background"] = Color(src?["background"], "#ffffff"),
                ["elements"] = elements,
            };
        }
        return layout;
    }

    /// <summary>Fill {tokens} in text from a card's data; unknown tokens stay visible.</summary>
    public static string Fill(string text, IReadOnlyDictionary<string, string> data) =>
        TokenPattern().Replace(text, m => data.TryGetValue(m.Groups[1].Value, out string? v) ? (v ?? "") : m.Value);

    /// <summary>Point size that keeps text within <paramref name="widthMm"/> millimetres.</summary>
    public static double FitSize(string text, double size, double widthMm) {
        // Counting runes treats each astral character as one; the minimum of 1 keeps empty text
        // from dividing by zero.
        int chars = Math.Max(1, text.EnumerateRunes().Count());
        // Gives the size at which chars × 0.52 × size points, at 0.3528 mm per point, fills the
        // width. For 40 runes in 48 mm: 48 / (40 × 0.52 × 0.3528) ≈ 6.54.
        double permm = widthMm / (chars * 0.52 * 0.3528);
        // The requested size is only ever lowered, never below 4. With 20 runes in 48 mm the limit
        // is about 13.08, so a requested 11 stays 11.
        return Math.Round(Math.Max(4, Math.Min(size, permm)), 2, MidpointRounding.AwayFromZero);
    }

    // clamping

    static string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>
    /// Numbers are parsed from their JSON text with the invariant culture, and strings are trimmed
    /// and parsed the same way. A string that does not parse gives 0 rather than the fallback, so
    /// "abc" as a width ends up at the 0.3 minimum. true and false give 1 and 0; null, arrays and
    /// objects give the fallback.
    /// </summary>
    static double Num(JsonNode? n, double fallback) {
        if (n is not JsonValue v) return fallback;
        switch (v.GetValueKind()) {
            case System.Text.Json.JsonValueKind.Number: return double.Parse(v.ToJsonString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            case System.Text.Json.JsonValueKind.String:
                return double.TryParse(v.GetValue<string>().Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0;
            case System.Text.Json.JsonValueKind.True: return 1;
            case System.Text.Json.JsonValueKind.False: return 0;
            default: return fallback;
        }
    }

    /// <summary>
    /// Text conversion: strings as they are, numbers as their JSON text, true as "1", false as
    /// empty; null, arrays and objects give null, so callers apply their own default.
    /// </summary>
    static string? Text(JsonNode? n) => n is JsonValue v
        ? v.GetValueKind() switch {
            System.Text.Json.JsonValueKind.String => v.GetValue<string>(),
            System.Text.Json.JsonValueKind.Number => v.ToJsonString(),
            System.Text.Json.JsonValueKind.True => "1",
            System.Text.Json.JsonValueKind.False => "",
            _ => null
        }
        : null;

    /// <summary>
    /// Only JSON true, a nonzero number, or a string that is neither empty nor "0" counts as set;
    /// null and missing values are false.
    /// </summary>
    static bool Bool(JsonNode? n) => n is JsonValue v && (
        v.GetValueKind() switch {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.Number => Num(v, 0) != 0,
            System.Text.Json.JsonValueKind.String => v.GetValue<string>() is { } s && s != "" && s != "0",
            _ => false
        });

    /// <summary>
    /// Max is applied after Min, so when the range is inverted the minimum wins. The result is
    /// rounded to two decimals, so 3.14159 becomes 3.14.
    /// </summary>
    static double Clamp(double v, double min, double max) => Math.Round(Math.Max(min, Math.Min(max, v)), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Only #rgb, #rrggbb or #rrggbbaa hex strings pass, lowercased; anything else, including named
    /// colours, gives the fallback.
    /// </summary>
    static string Color(JsonNode? n, string fallback) => Str(n) is { } s && HexColor().IsMatch(s) ? s.ToLowerInvariant() : fallback;

    // presets

    /// <summary>A text primitive.</summary>
    static JsonObject T(string id, double x, double y, double w, double h, string text, double size = 7, int weight = 400, string color = "#344054", string align = "left", string font = "sans", bool upper = false, bool fit = false, bool wrap = false) =>
        new() {
            ["id"] = id, ["type"] = "text", ["x"] = x, ["y"] = y, ["w"] = w, ["h"] = h, ["text"] = text,
            ["size"] = size, ["weight"] = weight, ["color"] = color, ["align"] = align, ["font"] = font, ["upper"] = upper, ["fit"] = fit, ["wrap"] = wrap
        };

    /// <summary>
    /// Rectangle builder; preset shapes, such as the one-millimetre accent lines and the 0.3 mm
    /// signature rule, are made with it.
    /// </summary>
    static JsonObject R(string id, double x, double y, double w, double h, string fill, double radius = 0) =>
        new() { ["id"] = id, ["type"] = "rect", ["x"] = x, ["y"] = y, ["w"] = w, ["h"] = h, ["fill"] = fill, ["radius"] = radius };

    /// <summary>
    /// Just the id, type and box, which is all a logo element carries.
    /// </summary>
    static JsonObject Box(string id, string type, double x, double y, double w, double h) =>
        new() { ["id"] = id, ["type"] = type, ["x"] = x, ["y"] = y, ["w"] = w, ["h"] = h };

    /// <summary>
    /// Every preset photo uses the fixed id "photo".
    /// </summary>
    static JsonObject Photo(double x, double y, double w, double h, double radius, string border) {
        JsonObject o = Box("photo", "photo", x, y, w, h);
        o["radius"] = radius; o["border"] = border;
        return o;
    }

    /// <summary>
    /// Every preset QR code uses the fixed id "b_qr".
    /// </summary>
    static JsonObject Qr(double x, double y, double w, double h, string color) {
        JsonObject o = Box("b_qr", "qr", x, y, w, h);
        o["color"] = color;
        return o;
    }

    /// <summary>
    /// Preset layouts set no per_sheet key, so it only appears once a layout has been through
    /// Sanitize.
    /// </summary>
    static JsonObject Layout(string orientation, string primary, string accent, JsonArray front, JsonObject back) => new() {
        ["schema"] = 1, ["kind"] = "student_card", ["orientation"] = orientation,
        ["theme"] = new JsonObject { ["primary"] = primary, ["accent"] = accent },
        ["validity_months"] = 12,
        ["front"] = new JsonObject { ["background"] = "#ffffff", ["elements"] = front },
        ["back"] = back,
    };

    /// <summary>
    /// Positions come from the card size: for w=54 the 22 mm QR sits at x=(54−22)/2=16, centred,
    /// and the signature rule starts at w−25=29, y=h−9=76.6. Elements reach y=70, which fits the
    /// portrait height but not the 54 mm landscape height.
    /// </summary>
    static JsonObject Back(double w, double h, string primary) => new() {
        ["background"] = "#ffffff",
        ["elements"] = new JsonArray {
            R("b_band", 0, 0, w, 9, primary),
            T("b_title", 2, 2.4, w - 4, 5, "STUDENT IDENTITY CARD", 7, 700, "#ffffff", "center"),
            Qr((w - 22) / 2, 12, 22, 22, primary),
            T("b_scan", 2, 35, w - 4, 4, "Scan to verify this card", 5.5, 400, "#667085", "center"),
            T("b_father", 5, 41.5, w - 10, 4, "Father: {father_name}", 6.5, 400, "#344054"),
            T("b_phone", 5, 45.5, w - 10, 4, "Guardian: {guardian_phone}", 6.5, 400, "#344054"),
            T("b_dob", 5, 49.5, w - 10, 4, "Date of birth: {dob}", 6.5, 400, "#344054"),
            T("b_found", 5, 56, w - 10, 4, "If found, please return to", 6, 600, "#101828"),
            T("b_addr", 5, 60, w - 10, 10, "{school_name}, {campus_name} · {campus_address} · {campus_phone}", 6, 400, "#475467", "left", "sans", false, false, true),
            R("b_sign", w - 25, h - 9, 20, 0.3, "#98a2b3"),
            T("b_signl", w - 25, h - 8.4, 20, 3.5, "Principal", 5.5, 400, "#667085", "center"),
        },
    };

    /// <summary>
    /// Portrait, 54 × 85.6 mm: the header band covers y 0–20 with the accent stripe just below it,
    /// and the footer band runs from y 78.6 to the bottom edge.
    /// </summary>
    static JsonObject Classic() =>
        Layout(
            "portrait", "#0e2a47", "#f5a623",
            new JsonArray {
                R("band", 0, 0, 54, 20, "#0e2a47"), R("stripe", 0, 20, 54, 1.2, "#f5a623"),
                Box("logo", "logo", 3.5, 3.5, 13, 13),
                T("school", 18.5, 4.2, 33, 6, "{school_name}", 8.5, 700, "#ffffff", "left", "display", false, true),
                T("school_ur", 18.5, 10.5, 33, 6.5, "{school_name_ur}", 7, 400, "#dbe6f2", "left", "urdu"),
                Photo(15, 24.5, 24, 28, 2.5, "#f5a623"),
                T("name", 3, 54.5, 48, 6, "{name}", 11, 700, "#0e2a47", "center", "display", false, true),
                T("name_ur", 3, 60, 48, 6.5, "{name_ur}", 8.5, 400, "#475467", "center", "urdu"),
                T("class", 3, 67, 48, 4, "{class} · Roll {roll_no}", 7, 600, "#344054", "center"),
                T("adm", 3, 71.2, 48, 4, "Admission no {admission_no}", 6.5, 400, "#667085", "center"),
                R("foot", 0, 78.6, 54, 7, "#0e2a47"),
                T("valid", 2, 80.3, 50, 4, "Session {session} · valid until {valid_until}", 6, 400, "#ffffff", "center"),
            },
            Back(54, 85.6, "#0e2a47"));

    /// <summary>
    /// A photo radius of 13 on a 26 mm wide box gives a nearly round top and bottom; Sanitize would
    /// accept up to 30.
    /// </summary>
    static JsonObject Modern() =>
        Layout(
            "portrait", "#14532d", "#facc15",
            new JsonArray {
                R("panel", 0, 0, 54, 42, "#14532d"), R("chip", 4, 4, 9, 1.4, "#facc15", 1),
                Box("logo", "logo", 40, 3, 10, 10),
                T("school", 4, 7, 34, 5, "{school_name}", 7.5, 700, "#ffffff", "left", "sans", true, true),
                T("campus", 4, 12, 34, 4, "{campus_name}", 6, 400, "#bbf7d0"),
                Photo(14, 18, 26, 30, 13, "#ffffff"),
                T("name", 3, 50.5, 48, 6, "{name}", 11.5, 700, "#101828", "center", "display", false, true),
                T("name_ur", 3, 56.3, 48, 6.5, "{name_ur}", 8.5, 400, "#475467", "center", "urdu"),
                R("row1", 5, 64, 44, 6, "#f0fdf4", 1.5),
                T("class", 7, 65.4, 40, 4, "Class {class}   ·   Roll {roll_no}", 6.8, 600, "#14532d", "center"),
                R("row2", 5, 71.2, 44, 6, "#f0fdf4", 1.5),
                T("adm", 7, 72.6, 40, 4, "Adm {admission_no}   ·   {session}", 6.8, 600, "#14532d", "center"),
                T("valid", 3, 80, 48, 4, "Valid until {valid_until}", 5.8, 400, "#667085", "center"),
            },
            Back(54, 85.6, "#14532d"));

    /// <summary>
    /// The landscape card is 54 mm tall, so this preset builds its own back that ends by y 50.1
    /// instead of using Back.
    /// </summary>
    static JsonObject Executive() =>
        Layout(
            "landscape", "#3b0764", "#e9a23b",
            new JsonArray {
                R("band", 0, 0, 85.6, 13, "#3b0764"),
                Box("logo", "logo", 3, 2, 9, 9),
                T("school", 14, 2.6, 52, 5, "{school_name}", 8.5, 700, "#ffffff", "left", "display", false, true),
                T("campus", 14, 7.4, 52, 4, "{campus_name} · Student identity card", 5.8, 400, "#e9d5ff"),
                R("accent", 0, 13, 85.6, 1, "#e9a23b"),
                Photo(4, 17.5, 22, 26, 2, "#e9a23b"),
                T("name", 30, 17.5, 52, 6, "{name}", 11, 700, "#3b0764", "left", "display", false, true),
                T("name_ur", 30, 23.2, 52, 6.5, "{name_ur}", 8, 400, "#475467", "left", "urdu"),
                T("class", 30, 30.5, 52, 4, "Class  {class}   ·   Roll {roll_no}", 6.8, 600, "#344054"),
                T("adm", 30, 35, 52, 4, "Admission no {admission_no}   ·   Session {session}", 6.5, 400, "#475467"),
                T("father", 30, 39.3, 52, 4, "Father: {father_name}", 6.5, 400, "#475467"),
                R("foot", 0, 48, 85.6, 6, "#f5f3ff"),
                T("valid", 4, 49.4, 77.6, 4, "Valid until {valid_until}", 6, 600, "#3b0764", "right"),
            },
            new JsonObject {
                ["background"] = "#ffffff",
                ["elements"] = new JsonArray {
                    R("b_band", 0, 0, 85.6, 8, "#3b0764"),
                    T("b_title", 3, 2, 79.6, 4.5, "STUDENT IDENTITY CARD · {school_name}", 6.5, 700, "#ffffff", "left", "sans", false, true),
                    Qr(4, 12, 24, 24, "#3b0764"),
                    T("b_scan", 2, 37, 28, 4, "Scan to verify", 5.5, 400, "#667085", "center"),
                    T("b_phone", 33, 13, 49, 4, "Guardian: {guardian_phone}", 6.5, 400, "#344054"),
                    T("b_dob", 33, 17.5, 49, 4, "Date of birth: {dob}", 6.5, 400, "#344054"),
                    T("b_found", 33, 24, 49, 4, "If found, please return to", 6, 600, "#101828"),
                    T("b_addr", 33, 28, 49, 10, "{campus_name} · {campus_address} · {campus_phone}", 6, 400, "#475467", "left", "sans", false, false, true),
                    R("b_sign", 58, 46, 24, 0.3, "#98a2b3"),
                    T("b_signl", 58, 46.6, 24, 3.5, "Principal", 5.5, 400, "#667085", "center"),
                },
            });

    /// <summary>
    /// Matches each character not allowed in an element id, so Replace removes it.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("[^a-z0-9_-]", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex IdChars();
    /// <summary>
    /// Only lowercase letters and underscores inside braces match, so {Name} or {roll2} stays in
    /// the text as written.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\{([a-z_]+)\}")]
    private static partial System.Text.RegularExpressions.Regex TokenPattern();
    /// <summary>
    /// Accepts 3, 6 or 8 hex digits after '#', in either case.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^#([0-9a-f]{3}|[0-9a-f]{6}|[0-9a-f]{8})$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex HexColor();
}
