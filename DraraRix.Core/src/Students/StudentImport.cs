/*
 * Reads a CSV or .xlsx upload into rows of strings and maps header cells to template fields. Each
 * row is checked against the current campus's sections, students and families, and the verdicts
 * and a summary are stored as one preview record in the imports table. CommitAsync later reloads
 * that record and admits only rows still marked new, each in its own transaction. It writes one
 * outcome per row to import_rows, so a rerun counts recorded rows instead of redoing them. The
 * CampusSession supplies campus, tenant and user throughout, and the public entry points that
 * touch the database first require students.admit. The expected order is UploadAsync (or ReadFile
 * then PreviewAsync), then ShowAsync to inspect, then CommitAsync.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Fees;
using DraraRix.Core.Sync;
using Dapper;
using Npgsql;

namespace DraraRix.Core.Students;

/// <summary>
/// Admit a whole campus from one file.
///
/// <para>Hand over a CSV or .xlsx → we read it and say what would happen to each row → the office confirms →
/// we admit. No student is admitted until the office confirms, and a file is capped at 5 MB and 5,000 students.</para>
///
/// <para>The template has both <c>admission_no</c> and <c>family_code</c>; the importer keeps both.</para>
/// </summary>
public sealed partial class StudentImport
{
    /// <summary>
    /// Supplies the campus, tenant and user id that every query and insert here filters on or
    /// records.
    /// </summary>
    private readonly CampusSession db;

    public StudentImport(CampusSession db) => this.db = db;

    /// <summary>The template's columns: the field and the header label we ask for.</summary>
    public static readonly IReadOnlyList<(string Field, string Label)> Columns =
    [
        ("admission_no", "Admission no"),
        ("full_name", "Student name"),
        ("full_name_ur", "Name in Urdu"),
        ("father_name", "Father name"),
        ("gender", "Gender (M/F)"),
        ("date_of_birth", "Date of birth"),
        ("class", "Class"),
        ("section", "Section"),
        ("roll_no", "Roll no"),
        ("family_code", "Family code"),
        ("guardian_name", "Guardian name"),
        ("guardian_relation", "Guardian relation"),
        ("guardian_phone", "Guardian phone"),
        ("opening_balance", "Opening balance (Rs)"),
        ("admitted_on", "Admission date"),
    ];

    /// <summary>
    /// Looked up only after the exact label and the field name both miss, using the header
    /// lowercased with whitespace collapsed, so keys must be lowercase with single spaces.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new()
    {
        ["adm no"] = "admission_no",
        ["admission number"] = "admission_no",
        ["gr no"] = "admission_no",
        ["name"] = "full_name",
        ["student"] = "full_name",
        ["urdu name"] = "full_name_ur",
        ["father"] = "father_name",
        ["father's name"] = "father_name",
        ["dob"] = "date_of_birth",
        ["roll"] = "roll_no",
        ["family"] = "family_code",
        ["guardian"] = "guardian_name",
        ["relation"] = "guardian_relation",
        ["phone"] = "guardian_phone",
        ["mobile"] = "guardian_phone",
        ["arrears"] = "opening_balance",
        ["balance"] = "opening_balance",
    };

    /// <summary>
    /// First throws when the field is not in Columns, so every value passed here, including the
    /// values of a caller-supplied mapping, must be a template field.
    /// </summary>
    private static string Label(string field) => Columns.First(c => c.Field == field).Label;

    /// <summary>The largest file accepted, 5 MB.</summary>
    public const int MaxBytes = 5 * 1024 * 1024;

    /// <summary>The largest part of an .xlsx read, unpacked, 50 MB.</summary>
    private const int MaxPartBytes = 10 * MaxBytes;

    private static readonly JsonSerializerOptions Plain = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Writes a UTF-8 byte order mark ahead of the header, and ReadFile strips it again. The header
    /// comes from the Columns labels, followed by one sample row.
    /// </summary>
    public static string Template()
    {
        var sb = new StringBuilder("\uFEFF");
        sb.Append(CsvLine(Columns.Select(c => c.Label))).Append('\n');
        // The sample values follow the Columns order, fifteen in all, and the dates use the
        // DD/MM/YYYY form that ParseDate accepts.
        sb.Append(CsvLine(["A-01001", "Ayesha Khan", "عائشہ خان", "Imran Khan", "F", "14/03/2016", "Class 5", "A", "01", "F-0501", "Imran Khan", "father", "03001234567", "3500", "01/04/2024"])).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Quotes a field only when it holds a comma, quote, space, tab or line break, doubling any
    /// quote inside it. For example, Ayesha Khan becomes "Ayesha Khan" and a"b becomes "a""b".
    /// </summary>
    private static string CsvLine(IEnumerable<string> fields) => string.Join(",", fields.Select(f =>
        f.IndexOfAny(new[] { ',', '"', ' ', '\t', '\r', '\n' }) >= 0 ? "\"" + f.Replace("\"", "\"\"") + "\"" : f));

    // ── Reading the file ──────────────────────────────────────────────────

    /// <summary>Rows are arrays, cells strings, empty rows dropped. CSV's delimiter is guessed from the header.</summary>
    public static List<List<string>> ReadFile(byte[] content, string originalName)
    {
        // The extension alone picks the format. Every other name, .csv or .txt, is parsed as
        // delimited text.
        if (originalName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            return XlsxRows(content);
        }
        // Decoding without throwing means invalid UTF-8 bytes become replacement characters rather
        // than an error.
        var text = new UTF8Encoding(false).GetString(content);
        if (text.StartsWith('\uFEFF'))
        {
            text = text[1..];
        }
        // The header is taken as the first physical line, even if a quoted header cell spans
        // lines. "Name;Class;Section" has two semicolons and no commas, so it picks ';'. A tie,
        // including none of either, picks ','.
        var header = text.Split('\n', 2)[0];
        var delim = header.Count(c => c == ';') > header.Count(c => c == ',') ? ';' : ',';
        // Unlike the .xlsx path, rows whose cells are all blank are dropped here, and every cell
        // is trimmed.
        return ParseCsv(text, delim)
            .Where(r => r.Any(v => v.Trim() != ""))
            .Select(r => r.Select(v => v.Trim()).ToList())
            .ToList();
    }

    /// <summary>RFC 4180-style: quoted fields, doubled quotes inside them, and CR/LF or LF line ends.</summary>
    private static List<List<string>> ParseCsv(string text, char delim)
    {
        // A character-by-character state machine in which quoted says whether the scanner is
        // inside quotes. A quote can open mid-cell: ab"c,d"e yields the single cell abc,de. An
        // unclosed quote swallows the rest of the text into one cell.
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                if (ch == '"')
                {
                    // A doubled quote inside quotes is one literal quote, so "a""b" reads as a"b.
                    // A single quote ends the quoted stretch, and the cell continues.
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        cell.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else
                {
                    cell.Append(ch);
                }
            }
            else if (ch == '"')
            {
                quoted = true;
            }
            else if (ch == delim)
            {
                row.Add(cell.ToString());
                cell.Clear();
            }
            else if (ch is '\n' or '\r')
            {
                // CR LF counts as one line end, and a lone CR or LF also ends a line.
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }
                // A line end always closes the row, even an empty one. ReadFile filters out rows
                // that are entirely blank.
                row.Add(cell.ToString());
                cell.Clear();
                rows.Add(row);
                row = [];
            }
            else
            {
                cell.Append(ch);
            }
        }
        // The last row is emitted even without a trailing newline. Text ending in a newline adds
        // no extra row, while "a," at the end gives ["a", ""].
        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString());
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// An .xlsx is a zip of XML: enough to read a spreadsheet export without a spreadsheet library.
    ///
    /// <para>Reads <c>sharedStrings</c>, finds the first worksheet through <c>xl/workbook.xml</c> and its relationships, then reads its rows. Cells are <c>&lt;c r="B2" t="s"&gt;&lt;v&gt;3&lt;/v&gt;&lt;/c&gt;</c> (index into the string table), <c>t="inlineStr"</c> (inline text), or a literal value. Missing cells are gaps; each row is padded up to its last cell.</para>
    /// </summary>
    public static List<List<string>> XlsxRows(byte[] content, int limit = 20_000)
    {
        // Content that is not a zip archive surfaces as bad_file. The limit stops reading once
        // that many non-empty rows are collected.
        ZipArchive zip;
        try { zip = new ZipArchive(new MemoryStream(content)); }
        catch (InvalidDataException) { throw new DomainError("bad_file", "This is not a valid Excel (.xlsx) file."); }
        using (zip)
        {
            // Returns null when the part is absent, and callers fall back or fail on that.
            XDocument? Read(string name)
            {
                var e = zip.GetEntry(name);
                if (e == null)
                {
                    return null;
                }
                // A part is refused by its declared size, and reading stops at that size, so a
                // small file cannot unpack into an unbounded document.
                if (e.Length > MaxPartBytes)
                {
                    throw new DomainError("bad_file", "This Excel file is too large to read.");
                }
                using var s = e.Open();
                return XDocument.Load(s);
            }

            // Each si entry appends exactly one string, empty if it has no text, so cell indexes
            // stay aligned with the table. Plain entries use their t, and rich-text entries join
            // the t of every run.
            var strings = new List<string>();
            if (Read("xl/sharedStrings.xml") is { } ss)
            {
                foreach (var si in ss.Root!.Elements().Where(x => x.Name.LocalName == "si"))
                {
                    strings.Add(si.Elements().FirstOrDefault(x => x.Name.LocalName == "t")?.Value
                        ?? string.Concat(si.Elements().Where(x => x.Name.LocalName == "r").Select(r =>
                            r.Elements().FirstOrDefault(x => x.Name.LocalName == "t")?.Value ?? "")));
                }
            }

            // Used as is when the workbook, its relationships or a matching relationship is
            // missing.
            var sheet = "xl/worksheets/sheet1.xml";
            // The sheet's r:id attribute lives in the relationships namespace, so it must be
            // looked up with this namespace.
            var r = XNamespace.Get("http://schemas.openxmlformats.org/officeDocument/2006/relationships");
            if (Read("xl/workbook.xml") is { } wb && Read("xl/_rels/workbook.xml.rels") is { } rels)
            {
                // The first sheet element inside sheets is the workbook's first tab, whatever its
                // name.
                var first = wb.Root!.Elements().FirstOrDefault(x => x.Name.LocalName == "sheets")
                    ?.Elements().FirstOrDefault(x => x.Name.LocalName == "sheet");
                if (first != null)
                {
                    var rid = (string?)first.Attribute(r + "id") ?? "";
                    foreach (var rel in rels.Root!.Elements().Where(x => x.Name.LocalName == "Relationship"))
                    {
                        if ((string?)rel.Attribute("Id") == rid)
                        {
                            // Targets are normally relative to xl/, such as worksheets/sheet1.xml.
                            // An absolute /xl/worksheets/sheet1.xml has /xl/ removed, so both
                            // become xl/worksheets/sheet1.xml. If several relationships share the
                            // id, the last one wins.
                            sheet = "xl/" + ((string?)rel.Attribute("Target") ?? "").Replace("/xl/", "").TrimStart('/');
                        }
                    }
                }
            }

            if (Read(sheet) is not { } doc)
            {
                throw new DomainError("bad_file", "The workbook has no first worksheet.");
            }

            var rows = new List<List<string>>();
            // Child and Children tolerate null, so a sheet without sheetData yields zero rows
            // instead of throwing.
            foreach (var rowEl in Children(Child(doc.Root, "sheetData"), "row"))
            {
                var cells = new SortedDictionary<int, string>();
                foreach (var c in rowEl.Elements().Where(x => x.Name.LocalName == "c"))
                {
                    // Strips the row digits from the cell reference, so "B2" becomes "B" and
                    // column 1. A cell with no reference gives "" and column -1, and padding below
                    // drops it.
                    var col = Col(Digits().Replace((string?)c.Attribute("r") ?? "", ""));
                    if (col >= MaxColumns)
                    {
                        throw new DomainError("bad_file", "The worksheet has a cell beyond the last Excel column.");
                    }
                    var type = (string?)c.Attribute("t") ?? "";
                    // A shared-string index that is not an integer or is out of range reads as "".
                    // Types other than s and inlineStr pass the raw value through, so a date cell
                    // arrives as its serial number, such as 45000, which ParseDate understands.
                    var value = type switch
                    {
                        "s" => c.Elements().FirstOrDefault(x => x.Name.LocalName == "v") is { } v
                            && int.TryParse(v.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx)
                            && idx >= 0 && idx < strings.Count ? strings[idx] : "",
                        "inlineStr" => c.Elements().FirstOrDefault(x => x.Name.LocalName == "is")
                            ?.Elements().FirstOrDefault(x => x.Name.LocalName == "t")?.Value ?? "",
                        _ => c.Elements().FirstOrDefault(x => x.Name.LocalName == "v")?.Value ?? "",
                    };
                    // A second cell with the same column reference overwrites the first.
                    cells[col] = value.Trim();
                }
                // A row element with no c children is skipped. A row whose cells are all empty
                // strings is kept, unlike in the CSV path.
                if (cells.Count > 0)
                {
                    // Pads to the highest column. Cells at A and C give keys 0 and 2, and
                    // therefore ["a", "", "c"]. Max with 0 keeps a row holding only the
                    // reference-less column -1 as an empty list.
                    var full = Enumerable.Repeat("", Math.Max(cells.Keys.Max() + 1, 0)).ToList();
                    foreach (var (i, v) in cells)
                    {
                        if (i >= 0)
                        {
                            full[i] = v;
                        }
                    }
                    rows.Add(full);
                }
                // Checked after each row element, so at most limit rows are returned. PreviewAsync
                // rejects more than 5,000 body rows anyway.
                if (rows.Count >= limit)
                {
                    break;
                }
            }
            return rows;
        }
    }

    /// <summary>
    /// Matches on local name only, so elements match whatever namespace or prefix the XML uses. A
    /// null parent yields an empty sequence.
    /// </summary>
    internal static IEnumerable<XElement> Children(XElement? e, string local) =>
        e?.Elements().Where(x => x.Name.LocalName == local) ?? [];

    internal static XElement? Child(XElement? e, string local) => Children(e, local).FirstOrDefault();

    /// <summary>The number of columns a worksheet can have (A to XFD).</summary>
    private const int MaxColumns = 16_384;

    /// <summary>
    /// Bijective base 26. '@' sits just before 'A', so A..Z give 1..26. "AB" gives 1*26+2=28 and
    /// returns 27. "XFD" gives 24*676+6*26+4=16384 and returns 16383, the last valid column. Any
    /// longer run returns MaxColumns at once, before the sum can overflow, and the caller rejects
    /// that value. An empty string returns -1.
    /// </summary>
    private static int Col(string letters)
    {
        var n = 0;
        foreach (var ch in letters.ToUpperInvariant())
        {
            n = n * 26 + (ch - '@');
            if (n > MaxColumns)
            {
                return MaxColumns;
            }
        }
        return n - 1;
    }

    /// <summary>Map each header to a field. Tries the lowercased label, then the exact column name, then a short alias.</summary>
    public static SortedDictionary<int, string> GuessMapping(IReadOnlyList<string> header)
    {
        // Labels are compared lowercased and whole, so "gender (m/f)" must match including the
        // parentheses.
        var byLabel = Columns.ToDictionary(c => c.Label.ToLowerInvariant(), c => c.Field);
        var map = new SortedDictionary<int, string>();
        for (var i = 0; i < header.Count; i++)
        {
            // "  Student   Name " becomes "student name", which maps to full_name. "ADM NO"
            // becomes "adm no", which maps to admission_no through the aliases.
            var h = Spaces().Replace(header[i], " ").Trim().ToLowerInvariant();
            var field = byLabel.GetValueOrDefault(h) ?? (Columns.Any(c => c.Field == h) ? h : Aliases.GetValueOrDefault(h));
            // The first column claiming a field keeps it, and later columns for the same field
            // stay unmapped. Keys are column indexes, and unmapped columns are simply absent.
            if (field != null && !map.ContainsValue(field))
            {
                map[i] = field;
            }
        }
        return map;
    }

    // ── Preview ───────────────────────────────────────────────────────────

    /// <summary>
    /// Everything checkable without admitting anyone: required columns held; the class and section exist this session;
    /// dates, gender, opening balance and phone readable; (admission_no OR name+father+section) not already on file.
    /// </summary>
    public async Task<Import> PreviewAsync(string filename, string sha256, List<List<string>> rows, IReadOnlyDictionary<int, string>? mapping = null)
    {
        await new Authorizer(db).RequireAsync("students.admit");
        // Also hit by a file with no rows at all, not only one with a header alone.
        if (rows.Count < 2)
        {
            throw new DomainError("empty_file", "The file has a header but no student rows.");
        }

        var header = rows[0];
        var body = rows.Skip(1).ToList();
        // A caller mapping replaces the guess. It is copied into a SortedDictionary so later
        // iteration runs in column order.
        var map = mapping != null ? new SortedDictionary<int, string>(mapping.ToDictionary(p => p.Key, p => p.Value)) : GuessMapping(header);
        // Only the name and class columns are required. Every other field may be unmapped and then
        // reads as "".
        foreach (var field in new[] { "full_name", "class" })
        {
            if (!map.ContainsValue(field))
            {
                throw new DomainError("missing_column", $"The file needs a “{Label(field)}” column.");
            }
        }
        if (body.Count > 5000)
        {
            throw new DomainError("too_many_rows", "Import at most 5,000 students per file.");
        }

        var campus = db.Campus;

        // Sections by class × section name, current session — the importer resolves these, not magic IDs in the sheet.
        var sectionByKey = new Dictionary<string, Guid>();
        // Keys look like "class 5|a", lowercased on both sides, and are limited to the current
        // session.
        foreach (var (sid, cls, sec) in await db.QueryAsync<(Guid id, string @class, string section)>(
            "SELECT s.id, c.name AS class, s.name AS section FROM sections s JOIN school_classes c ON c.id = s.class_id\nJOIN academic_sessions a ON a.id = s.session_id WHERE s.campus_id = @c AND a.is_current",
            new { c = campus }))
        {
            sectionByKey[$"{cls.ToLowerInvariant()}|{sec.ToLowerInvariant()}"] = sid;
        }
        // Admission numbers are compared case-insensitively. The stored name decides between
        // existing and a clash.
        var existingNo = new Dictionary<string, string>();
        foreach (var (no, name) in await db.QueryAsync<(string no, string name)>("SELECT admission_no, full_name FROM students WHERE campus_id = @c", new { c = campus }))
        {
            existingNo[no.ToLowerInvariant()] = name;
        }
        // The key is name|father|section, lowercased. Students with no active enrollment get an
        // empty section part, and rows only check this set with a found section id, so such
        // students never match.
        var existingKeys = (await db.QueryAsync<(string name, string father, Guid? section)>(
            "SELECT s.full_name, s.father_name, e.section_id FROM students s LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active'\nWHERE s.campus_id = @c",
            new { c = campus })).Select(r => $"{r.name}|{r.father}|{r.section}".ToLowerInvariant()).ToHashSet();
        // Families without a code are left out, since rows can only reference a family by code.
        var familyCodes = new Dictionary<string, Guid>();
        foreach (var (familyId, code) in await db.QueryAsync<(Guid id, string? code)>("SELECT id, family_code FROM families WHERE campus_id = @c", new { c = campus }))
        {
            if (code != null)
            {
                familyCodes[code.ToLowerInvariant()] = familyId;
            }
        }

        // Holds the row of the latest occurrence. If one number sits on rows 2, 5 and 9, row 5
        // cites row 2 and row 9 cites row 5.
        var seenNo = new Dictionary<string, int>();
        var output = new List<Row>();
        var counts = new Dictionary<string, int> { ["new"] = 0, ["existing"] = 0, ["duplicate"] = 0, ["error"] = 0 };
        // Sums opening balances of rows that end up new, the ones a commit would charge.
        var total = 0m;

        for (var idx = 0; idx < body.Count; idx++)
        {
            var raw = body[idx];
            // Every template field starts as "", so later lookups never miss. A mapped column past
            // the end of a short row also reads as "".
            var r = Columns.ToDictionary(c => c.Field, _ => "");
            foreach (var (i, f) in map)
            {
                r[f] = (i < raw.Count ? raw[i] : "").Trim();
            }

            var errors = new List<string>();
            var status = "new";
            // For CSV, this counts non-blank rows after blank ones were dropped, so it can differ
            // from the physical line in the file.
            var line = idx + 2; // header is line 1

            if (r["full_name"] == "")
            {
                errors.Add("Student name is missing.");
            }

            var sec = r["section"];
            // A blank section means A: class "Class 5" with no section looks up "class 5|a".
            var sectionId = sectionByKey.GetValueOrDefault(r["class"].ToLowerInvariant() + "|" + (sec != "" ? sec : "A").ToLowerInvariant());
            // Guid's default means no matching section in the current session.
            if (sectionId == default)
            {
                errors.Add($"No section “{r["class"]} {(sec != "" ? sec : "A")}” this session. Create it first or fix the class / section.");
            }

            if (r["admission_no"] != "")
            {
                var no = r["admission_no"].ToLowerInvariant();
                if (seenNo.TryGetValue(no, out var clash))
                {
                    errors.Add($"Admission no {r["admission_no"]} appears twice in this file (line {clash}).");
                }
                seenNo[no] = line;
                if (existingNo.TryGetValue(no, out var exists))
                {
                    // The same number with the same name, case-insensitive, means the student is
                    // already on file. A different name is an error.
                    if (string.Equals(exists.Trim(), r["full_name"], StringComparison.OrdinalIgnoreCase))
                    {
                        status = "existing";
                    }
                    else
                    {
                        errors.Add($"Admission no {r["admission_no"]} already belongs to {exists}.");
                    }
                }
            }
            else if (sectionId != default && existingKeys.Contains($"{r["full_name"]}|{r["father_name"]}|{sectionId}".ToLowerInvariant()))
            {
                status = "duplicate";
            }

            foreach (var f in new[] { "date_of_birth", "admitted_on" })
            {
                // Valid dates are rewritten as yyyy-MM-dd, the only form CommitAsync parses. A bad
                // date keeps its text and adds an error.
                if (r[f] != "" && ParseDate(r[f]) is { } d)
                {
                    r[f] = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                else if (r[f] != "")
                {
                    errors.Add($"{Label(f)} “{r[f]}” is not a date (use DD/MM/YYYY).");
                }
            }
            if (r["gender"] != "")
            {
                // Only the first letter counts: "Male" gives M, "boy" gives B and then M, "Girl"
                // gives F. Anything else is an error.
                var g = r["gender"].Substring(0, 1).ToUpperInvariant();
                if (g is "M" or "F" or "B" or "G")
                {
                    r["gender"] = g == "B" ? "M" : g == "G" ? "F" : g;
                }
                else
                {
                    errors.Add("Gender must be M or F.");
                }
            }
            if (r["opening_balance"] != "")
            {
                // "Rs 3,500" becomes "3500" and passes. A minus sign or "RS" in capitals leaves
                // text that fails the pattern.
                var n = r["opening_balance"].Replace(",", "").Replace("Rs", "").Replace("rs", "").Replace(" ", "");
                if (!AmountPattern().IsMatch(n))
                {
                    errors.Add("Opening balance must be a positive amount (or blank).");
                }
                else
                {
                    r["opening_balance"] = Money.Text(Money.Of(n));
                }
            }
            // Counts digits only, so "0300-1234567" has eleven and passes, while anything under
            // ten digits is flagged.
            if (r["guardian_phone"] != "" && NonDigits().Replace(r["guardian_phone"], "").Length < 10)
            {
                errors.Add("Guardian phone looks incomplete.");
            }

            // Underscore keys carry resolved ids into the stored JSON for the commit. A family
            // code not yet on file stays null here and is created at commit.
            r["_family_id"] = r["family_code"] != "" && familyCodes.TryGetValue(r["family_code"].ToLowerInvariant(), out var fid) ? fid.ToString() : null;
            r["_section_id"] = sectionId == default ? null : sectionId.ToString();
            // Any error overrides existing or duplicate, so each row lands in exactly one count.
            if (errors.Count > 0)
            {
                status = "error";
            }
            counts[status]++;
            if (status == "new" && r["opening_balance"] != "")
            {
                total += Money.Of(r["opening_balance"]);
            }
            output.Add(new Row { RowNo = line, Status = status, Errors = errors, Data = r });
        }

        var ctx = map.ToDictionary(p => p.Key, p => Label(p.Value));
        // When the mapped columns are exactly 0..n-1, this stores a plain array of labels.
        // Otherwise it stores an object keyed by column index, so columns {0, 1, 3} give {"0": …,
        // "1": …, "3": …}.
        JsonNode mappingContext = ctx.Keys.SequenceEqual(Enumerable.Range(0, ctx.Count))
            ? new JsonArray(ctx.Values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray())
            : new JsonObject(ctx.Select(p => KeyValuePair.Create(p.Key.ToString(CultureInfo.InvariantCulture), (JsonNode?)JsonValue.Create(p.Value))));
        var summary = new JsonObject
        {
            ["new"] = counts["new"],
            ["existing"] = counts["existing"],
            ["duplicate"] = counts["duplicate"],
            ["error"] = counts["error"],
            ["opening_balance"] = Money.Text(total),
            ["total"] = output.Count,
            ["mapping"] = mappingContext,
        };

        // A version 7 GUID, which orders by creation time.
        var id = Guid.CreateVersion7();
        // The filename is cut to 200 characters. Rows and summary are stored as jsonb text written
        // with the relaxed encoder.
        await db.InTransactionAsync(() => db.ExecuteAsync(
            """
            INSERT INTO imports (id, tenant_id, campus_id, filename, sha256, rows, summary, created_by, created_at, updated_at)
            VALUES (@id, @t, @c, @f, @h, @rows::jsonb, @summary::jsonb, @u, now(), now())
            """,
            new
            {
                id,
                t = db.Tenant,
                c = campus,
                f = filename.Length > 200 ? filename[..200] : filename,
                h = sha256,
                rows = System.Text.Json.JsonSerializer.Serialize(output, Plain),
                summary = summary.ToJsonString(Plain),
                u = db.UserId,
            }));
        // Reloads so the caller gets the same shape as later loads. The row was just inserted in
        // this campus, so it is expected to exist.
        return (await LoadAsync(id))!;
    }

    /// <summary>Checks the upload (present, a CSV, text or .xlsx file, at most 5 MB) and previews it.</summary>
    public async Task<Import> UploadAsync(string? filename, byte[]? content)
    {
        // GetFileName drops any directory part the client sent. The name is needed for the
        // extension check and is what gets stored.
        var name = Path.GetFileName((filename ?? "").Trim());
        if (content is not { Length: > 0 } || name.Length == 0)
        {
            throw new DomainError("validation_failed", "The file field is required.");
        }
        if (!name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            throw new DomainError("validation_failed", "Upload a CSV or Excel (.xlsx) file.");
        }
        if (content.Length > MaxBytes)
        {
            // 5120 kilobytes is MaxBytes, the 5 MB limit.
            throw new DomainError("validation_failed", "The file field must not be greater than 5120 kilobytes.");
        }
        await new Authorizer(db).RequireAsync("students.admit");
        // The lowercase hex SHA-256 of the raw bytes is stored with the import alongside the
        // filename.
        return await PreviewAsync(name, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(content)), ReadFile(content, name));
    }

    /// <summary>
    /// Filters by the session's campus, so an id from another campus gives null. forUpdate appends
    /// FOR UPDATE, which locks the row only within a surrounding transaction.
    /// </summary>
    private async Task<Import?> LoadAsync(Guid id, bool forUpdate = false)
    {
        var r = await db.FirstOrDefaultAsync<ImportDbRow>(
            $"SELECT id, filename, status, rows::text AS rows, summary::text AS summary, created_at FROM imports WHERE id = @id AND campus_id = @c {(forUpdate ? "FOR UPDATE" : "")}",
            new { id, c = db.Campus });
        // SpecifyKind labels the database timestamp as UTC without shifting it. Rows deserialize
        // through the JsonPropertyName names on Row.
        return r == null ? null : new Import(r.id, r.filename, r.status, JsonNode.Parse(r.summary)!.AsObject(), System.Text.Json.JsonSerializer.Deserialize<List<Row>>(r.rows)!, r.created_at is null ? null : new DateTimeOffset(DateTime.SpecifyKind(r.created_at.Value, DateTimeKind.Utc)));
    }

    /// <summary>
    /// Admit every row that is still <c>new</c>, each in its own transaction, so a row that fails never takes
    /// the rest down; the import records how each row went.
    /// </summary>
    public async Task<Result> CommitAsync(Guid importId)
    {
        await new Authorizer(db).RequireAsync("students.admit");
        var import = await LoadAsync(importId) ?? throw DomainError.NotFound("That import was not found.");

        // Marked importing in its own transaction, so the status persists while rows run. It is
        // not reset if the run stops partway.
        await db.InTransactionAsync(() => db.ExecuteAsync("UPDATE imports SET status = 'importing', updated_at = now() WHERE id = @id", new { id = import.Id }));

        // Rows already imported by a previous attempt are skipped, so resuming is safe.
        var done = (await db.QueryAsync<(int row_no, string status)>("SELECT row_no, status FROM import_rows WHERE import_id = @id", new { id = import.Id }))
            .ToDictionary(x => x.row_no, x => x.status);

        // Families created by this import, by family code, so later rows of the same family join them.
        var families = new Dictionary<string, Guid>();

        var imported = 0;
        var skipped = 0;
        var failed = 0;
        var admissions = new AdmissionService(db);
        foreach (var row in import.Rows)
        {
            // Rows recorded by any earlier run are counted under their recorded outcome, so the
            // final totals cover the whole file.
            if (done.TryGetValue(row.RowNo, out var prev))
            {
                if (prev == "imported")
                {
                    imported++;
                }
                else if (prev == "failed")
                {
                    failed++;
                }
                else
                {
                    skipped++;
                }
                continue;
            }
            if (row.Status != "new")
            {
                // Rows that are not new are logged as skipped with a reason: the row's errors
                // joined, "Already on file.", or the duplicate note.
                await RecordAsync(import.Id, row.RowNo, "skipped", null, row.Status == "error" ? string.Join(" ", row.Errors) : row.Status == "existing" ? "Already on file." : "Possible duplicate (same name, father and class).");
                skipped++;
                continue;
            }

            var d = row.Data;
            // A missing key or a null stored value, such as an unresolved _family_id, both read as
            // "".
            string C(string k) => d.GetValueOrDefault(k) ?? "";
            string? Null(string k) => C(k) == "" ? null : C(k);

            try
            {
                // The admission, the family code and the opening charge commit or roll back
                // together. A throw here leaves no partial student.
                var admitted = await db.InTransactionAsync(async () =>
                {
                    // The family — by code on file, else by a code this import already created.
                    var familyCode = C("family_code").ToLowerInvariant();
                    // Prefers the family that preview matched by code. Otherwise it uses a family
                    // this run created for the same code earlier.
                    Guid? familyId = Guid.TryParse(C("_family_id"), out var fId)
                        ? fId
                        : familyCode != "" && families.TryGetValue(familyCode, out var f) ? f : null;
                    Guid? guardian = null;
                    if (familyId != null)
                    {
                        // Reuses an unrevoked guardian of any student in the family. With no ORDER
                        // BY, which one is whichever row the database returns first.
                        guardian = await db.ScalarAsync<Guid?>(
                            """
                            SELECT gs.guardian_id FROM guardian_student gs JOIN students s ON s.id = gs.student_id
                            WHERE s.family_id = @f AND gs.revoked_at IS NULL LIMIT 1
                            """, new { f = familyId });
                    }
                    var relation = C("guardian_relation").ToLowerInvariant();
                    // An existing guardian is linked with the file's relation text as written, or
                    // father. A new guardian, built from name and phone, gets the relation only if
                    // it is in StudentRecords.Relations, else father. Without either, no guardian
                    // is linked.
                    List<StudentRecords.GuardianLink> guardians = guardian != null ? new List<StudentRecords.GuardianLink> { new(guardian, null, null, null, Null("guardian_relation") ?? "father", true) }
                        : C("guardian_name") != "" ? [new StudentRecords.GuardianLink(null, C("guardian_name"), Null("guardian_phone"), null, StudentRecords.Relations.Contains(relation) ? relation : "father", true)]
                        : [];

                    var student = await admissions.AdmitAsync(new AdmissionService.Admission(
                        C("full_name"),
                        Guid.Parse(C("_section_id")),
                        Null("full_name_ur"),
                        Null("father_name"),
                        Null("gender"),
                        Null("date_of_birth") is { } dob ? DateOnly.ParseExact(dob, "yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
                        Null("admission_no"),
                        Null("admitted_on") is { } ad ? DateOnly.ParseExact(ad, "yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
                        Null("roll_no"),
                        familyId,
                        familyId == null ? (Null("father_name") ?? C("full_name")) + " family" : null), guardians, false);

                    // A family the admission just created takes the file's code in its original
                    // casing, is remembered for later rows, and is queued in the outbox.
                    if (familyCode != "" && familyId == null && student.FamilyId is { } newFamily)
                    {
                        families[familyCode] = newFamily;
                        await db.ExecuteAsync("UPDATE families SET family_code = @code, updated_at = now() WHERE id = @id", new { code = C("family_code"), id = newFamily });
                        await new Outbox(db).UpsertAsync("families", newFamily);
                    }

                    var opening = Null("opening_balance");
                    // Charges only a positive amount, and only once per student, keyed by
                    // source_key opening:<student id>. Preview accepts "0", and this check leaves
                    // it uncharged.
                    if (opening != null && Money.IsPositive(Money.Of(opening)) && !await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM fee_charges WHERE source_key = @k)", new { k = $"opening:{student.Id}" }))
                    {
                        // A missing TUITION head throws a DomainError, which rolls back this row's
                        // admission and records the row as failed with this message.
                        var head = await db.ScalarAsync<Guid?>("SELECT id FROM fee_heads WHERE code = 'TUITION' LIMIT 1") ?? throw new DomainError("no_head", "Add the Tuition fee head before importing opening balances.");
                        await new FeeCharges(db).CreateAsync(student.Id, head, Clock.Today(), Money.Of(opening), "opening_balance", $"opening:{student.Id}", "Opening balance (imported)", null);
                    }
                    return student;
                });
                await RecordAsync(import.Id, row.RowNo, "imported", admitted.Id, null);
                imported++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                await RecordAsync(import.Id, row.RowNo, "failed", null, ex is DomainError de ? de.Message : "Could not import this row.");
                failed++;
            }
        }
        var result = new Result(imported, skipped, failed);
        await db.InTransactionAsync(async () => {
            // Keeps the preview summary and adds the run's counts under result. The status change
            // and the audit entry share one transaction.
            var sum = import.Summary.DeepClone().AsObject();
            sum["result"] = new JsonObject { ["imported"] = imported, ["skipped"] = skipped, ["failed"] = failed };
            await db.ExecuteAsync("UPDATE imports SET status = 'completed', summary = @s::jsonb, updated_at = now() WHERE id = @id", new { s = sum.ToJsonString(Plain), id = import.Id });
            await new Audit(db).RecordAsync("students.imported", "import", import.Id, null, new { imported, skipped, failed, file = import.Filename });
        });
        return result;
    }

    /// <summary>
    /// Runs in its own transaction, so an outcome is saved even when the row's own transaction
    /// rolled back. A conflicting insert is dropped instead of failing the run.
    /// </summary>
    private Task RecordAsync(Guid importId, int rowNo, string status, Guid? studentId, string? message) =>
        db.InTransactionAsync(() => db.ExecuteAsync(
            "INSERT INTO import_rows (id, tenant_id, import_id, row_no, status, student_id, message) VALUES (@id, @t, @i, @n, @s, @sid, @m) ON CONFLICT DO NOTHING",
            new { id = Guid.CreateVersion7(), t = db.Tenant, i = importId, n = rowNo, s = status, sid = studentId, m = message }));

    /// <summary>The office's list of imports.</summary>
    public async Task<IReadOnlyList<Recent>> RecentAsync() => (await RecentPageAsync(null, PageRequest.All)).Items;

    /// <summary>
    /// The search applies to filename only. Newest first, with id as a tie-breaker so paging stays
    /// stable. The rows column is not selected, so ImportDbRow.rows keeps "[]".
    /// </summary>
    public async Task<Paged<Recent>> RecentPageAsync(string? q, PageRequest request)
    {
        await new Authorizer(db).RequireAsync("students.admit");
        var args = new DynamicParameters(new { c = db.Campus });
        var where = ListSearch.Parse(q).Sql(args, new[] { "filename" });
        var page = await Paging.OffsetAsync<ImportDbRow>(db, "id, filename, status, summary::text AS summary, created_at", $"FROM imports WHERE campus_id = @c AND {where}", "created_at DESC, id DESC", args, request);
        return page.Map(r => new Recent(r.id, r.filename, r.status, JsonNode.Parse(r.summary)!.AsObject(), r.created_at is null ? null : new DateTimeOffset(DateTime.SpecifyKind(r.created_at.Value, DateTimeKind.Utc))));
    }

    /// <summary>
    /// Property names are lowercase to match the SQL column names and aliases that Dapper maps
    /// onto.
    /// </summary>
    private sealed class ImportDbRow
    {
        public Guid id { get; set; }
        public string filename { get; set; } = "";
        public string status { get; set; } = "";
        public string rows { get; set; } = "[]";
        public string summary { get; set; } = "{}";
        public DateTime? created_at { get; set; }
    }

    public sealed record Recent(Guid Id, string Filename, string Status, JsonObject Summary, DateTimeOffset? CreatedAt);

    public sealed record RowResult(int RowNo, string Status, Guid? StudentId, string? Message);

    public sealed record Detail(Import Import, IReadOnlyList<Row> Rows, IReadOnlyDictionary<int, RowResult> Results);

    /// <summary>
    /// Results are keyed by row number for lookup beside each preview row. onlyErrors filters on
    /// the preview status, not on commit failures.
    /// </summary>
    public async Task<Detail> ShowAsync(Guid id, bool onlyErrors = false)
    {
        await new Authorizer(db).RequireAsync("students.admit");
        var import = await LoadAsync(id) ?? throw DomainError.NotFound("That import was not found.");
        var results = (await db.QueryAsync<(int row_no, string status, Guid? student_id, string? message)>("SELECT row_no, status, student_id, message FROM import_rows WHERE import_id = @id", new { id }))
            .ToDictionary(r => r.row_no, r => new RowResult(r.row_no, r.status, r.student_id, r.message));
        return new Detail(import, onlyErrors ? import.Rows.Where(r => r.Status == "error").ToList() : import.Rows, results);
    }

    /// <summary>
    /// Read a date the way the office writes it: day first (<b>DD/MM/YYYY</b>, also with <c>-</c> or <c>.</c>, or
    /// <b>D/M/YYYY</b>), <b>YYYY-MM-DD</b>, or Excel's serial number, which is what a date cell reads back as.
    /// A date that does not exist, like <c>30/02/2023</c>, gives null.
    /// </summary>
    public static DateOnly? ParseDate(string v)
    {
        v = v.Trim();
        // Five digits, optionally with a fraction, reads as an Excel serial: 10000 to 99999 covers
        // roughly 1927 to 2173. The fraction, the time of day, is dropped. Counting from
        // 1899-12-30, 45000 gives 2023-03-15.
        if (ExcelSerial().IsMatch(v))
        {
            return new DateOnly(1899, 12, 30).AddDays((int)double.Parse(v, CultureInfo.InvariantCulture));
        }
        foreach (var pattern in DateFormats)
        {
            // The round trip requires the text to be exactly the pattern's own form. "05/03/2016"
            // gives 5 March 2016, while "05/3/2016" either fails to parse or reformats differently
            // under every pattern, and gives null.
            if (DateOnly.TryParseExact(v, pattern, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                && d.ToString(pattern, CultureInfo.InvariantCulture) == v)
            {
                return d;
            }
        }
        return null;
    }

    /// <summary>
    /// Tried in order and the first match wins. d/M/yyyy comes last and accepts single digits such
    /// as "5/3/2016".
    /// </summary>
    private static readonly string[] DateFormats = ["dd/MM/yyyy", "dd-MM-yyyy", "dd.MM.yyyy", "yyyy-MM-dd", "d/M/yyyy"];
    [System.Text.RegularExpressions.GeneratedRegex(@"^\d{5}(\.\d+)?$")]
    private static partial System.Text.RegularExpressions.Regex ExcelSerial();
    /// <summary>
    /// Allows one to nine integer digits and up to two decimals, with no sign, so "0" passes.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\d{1,9}(\.\d{1,2})?$")]
    private static partial System.Text.RegularExpressions.Regex AmountPattern();
    [System.Text.RegularExpressions.GeneratedRegex(@"\D")]
    private static partial System.Text.RegularExpressions.Regex NonDigits();
    [System.Text.RegularExpressions.GeneratedRegex(@"\d+")]
    private static partial System.Text.RegularExpressions.Regex Digits();
    [System.Text.RegularExpressions.GeneratedRegex(@"\s+")]
    private static partial System.Text.RegularExpressions.Regex Spaces();

    /// <summary>
    /// These JSON names are the stored shape in imports.rows that LoadAsync reads back. Renaming
    /// them breaks imports already saved. Data also carries the _section_id and _family_id keys.
    /// </summary>
    public sealed class Row
    {
        [System.Text.Json.Serialization.JsonPropertyName("row")]
        public int RowNo { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public string Status { get; set; } = "new";

        [System.Text.Json.Serialization.JsonPropertyName("errors")]
        public List<string> Errors { get; set; } = [];

        [System.Text.Json.Serialization.JsonPropertyName("data")]
        public Dictionary<string, string> Data { get; set; } = [];
    }

    public sealed record Import(Guid Id, string Filename, string Status, JsonObject Summary, IReadOnlyList<Row> Rows, DateTimeOffset? CreatedAt);

    public sealed record Result(int Imported, int Skipped, int Failed);
}
