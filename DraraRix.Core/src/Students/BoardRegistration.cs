using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Services;

namespace DraraRix.Core.Students;

/// <summary>
/// «Are my students ready to register for Class 10?» - one screen instead of a
/// spreadsheet that someone keeps hand-filling.
///
/// Boards want a specific envelope per candidate: father's name, father's CNIC,
/// B-Form, mobile, religion, nationality, address - most of which a school
/// already has somewhere. What it usually hasn't got is religion, nationality
/// and address.
///
/// So this page does not "handle registration". It reports which candidates are
/// missing what, lets you fill the small gaps once, and produces the two things
/// that actually go to a board: a spreadsheet and the photos.
///
/// Nothing here is sent anywhere. Every board's portal differs, and a school
/// still signs the form.
/// </summary>
public sealed partial class BoardRegistration
{
  private static readonly CultureInfo En = CultureInfo.InvariantCulture;

  public static readonly IReadOnlyDictionary<string, string> Religions =
    new Dictionary<string, string> { ["muslim"] = "Muslim", ["non_muslim"] = "Non-Muslim" };

  private readonly CampusSession _db;
  public BoardRegistration(CampusSession db) => _db = db;


  /// <summary>The current sections, classes that sit board exams first.</summary>
  public async Task<IReadOnlyList<SectionOption>> SectionsAsync() =>
    (await _db.QueryAsync<SectionOption>(
      """
      SELECT s.id, c.name || ' ' || s.name AS label FROM sections s JOIN school_classes c ON c.id = s.class_id JOIN academic_sessions a ON a.id = s.session_id
      WHERE a.is_current AND s.campus_id = @c
      ORDER BY CASE WHEN c.name ~* '(9|10|inter|1st year|2nd year|part)' THEN 0 ELSE 1 END, c.level_order, s.name
      """, new { c = _db.Campus })).ToList();

  /// <summary>
  /// The register for these sections, each student carrying what a board wants
  /// and a list of what is still missing.
  /// </summary>
  public async Task<IReadOnlyList<Candidate>> CandidatesAsync(IReadOnlyCollection<Guid> sectionIds, DateOnly? asOf = null)
  {
    await new Authorizer(_db).RequireAsync("students.edit");

    var rows = await _db.QueryAsync<RCandidate>(
      """
      SELECT s.id, s.admission_no, s.full_name, s.full_name_ur, s.father_name, s.gender, s.date_of_birth, s.b_form_no, s.photo_path, s.board_details::text AS board_details,
             e.roll_no, e.subject_groups::text AS subject_groups, c.name || ' ' || sec.name AS section,
             (SELECT g.cnic FROM guardian_student gs JOIN guardians g ON g.id = gs.guardian_id WHERE gs.student_id = s.id AND gs.revoked_at IS NULL
              ORDER BY (gs.relation = 'father') DESC, gs.is_primary DESC LIMIT 1) AS father_cnic,
             (SELECT g.phone FROM guardian_student gs JOIN guardians g ON g.id = gs.guardian_id WHERE gs.student_id = s.id AND gs.revoked_at IS NULL
              ORDER BY gs.is_primary DESC LIMIT 1) AS mobile
      FROM enrollments e JOIN students s ON s.id = e.student_id JOIN sections sec ON sec.id = e.section_id JOIN school_classes c ON c.id = sec.class_id
      WHERE e.campus_id = @c AND e.status = 'active' AND s.status = 'active' AND e.section_id = ANY(@ids)
      ORDER BY c.level_order, sec.name, e.roll_no
      """, new { c = _db.Campus, ids = sectionIds.ToArray() });

    var photos = new StudentPhotos(_db);
    var today = asOf ?? Clock.Today();
    var list = new List<Candidate>();

    foreach (var s in rows)
    {
      // An empty column, or JSON that is not an object, is treated as no details rather than
      // failing the whole register.
      var bd = string.IsNullOrEmpty(s.board_details)
        ? new JsonObject()
        : JsonNode.Parse(s.board_details) as JsonObject ?? new JsonObject();
      // Only string values are read; a number, object or null under the key reads as absent.
      string? Str(string k) => bd[k] is JsonValue v && v.TryGetValue<string>(out var x) ? x : null;

      var problems = new List<string>();
      var warnings = new List<string>();

      var bForm = Phones.Digits(s.b_form_no);
      var fCnic = Phones.Digits(s.father_cnic);

      // Counts digits only, so dashed and plain forms are both accepted; any length other than 13
      // is a problem.
      if (bForm.Length != 13)    problems.Add("B-Form");
      if (s.date_of_birth is null) problems.Add("date of birth");
      if (string.IsNullOrWhiteSpace(s.father_name)) problems.Add("father’s name");
      if (fCnic.Length != 13)      problems.Add("father’s CNIC");
      if (s.gender is not ("M" or "F")) problems.Add("gender");
      // A religion counts only if it is one of the Religions keys; a display label such as
      // "Muslim" stored as the value is still reported missing.
      if (!Religions.ContainsKey(Str("religion") ?? "")) problems.Add("religion");
      if (string.IsNullOrWhiteSpace(Str("address"))) problems.Add("address");
      if (Phones.Normalize(s.mobile) is null) problems.Add("mobile");
      // Both must hold: a stored path, and a file that PathAsync still resolves. has_photo below
      // is derived from this entry, so the label "photo" must stay in step with it.
      if (string.IsNullOrEmpty(s.photo_path) || await photos.PathAsync(s.id) is null) problems.Add("photo");

      if (s.date_of_birth is { } dob)
      {
        // Whole years completed: subtract one when this year's birthday is still ahead. Born
        // 2010-09-01, on 2025-06-15 that gives 2025 - 2010 - 1 = 14.
        var age = today.Year - dob.Year - (today < dob.AddYears(today.Year - dob.Year) ? 1 : 0);
        if (age < 12 || age > 22) warnings.Add($"age {age} — check the date of birth");
      }
      if (s.full_name.Length > 35) warnings.Add("name longer than the board form usually allows");

      var groups = string.IsNullOrEmpty(s.subject_groups)
        ? []
        : JsonSerializer.Deserialize<string[]>(s.subject_groups) ?? [];

      list.Add(new Candidate(
        s.id, s.admission_no, s.full_name, s.full_name_ur, s.father_name, s.gender,
        s.date_of_birth?.ToString("yyyy-MM-dd", En), Phones.Cnic(bForm) ?? s.b_form_no, Phones.Cnic(fCnic) ?? s.father_cnic,
        Phones.Display(s.mobile), Str("religion"), Str("nationality") ?? "Pakistani", Str("address"),
        s.section, s.roll_no, string.Join(", ", groups),
        has_photo: !problems.Contains("photo"),
        problems, warnings, ready: problems.Count == 0));
    }

    return list;
  }

  /// <summary>Fill what the school doesn't hold - once, for every exam.</summary>
  public async Task SaveDetailsAsync(Guid studentId, Details input)
  {
    await new Authorizer(_db).RequireAsync("students.edit");

    var religion = input.Religion ?? "";
    // An empty or null religion means leave it as is; only a non-empty unknown value is refused.
    if (religion != "" && !Religions.ContainsKey(religion))
      throw new DomainError("invalid", "Choose Muslim or Non-Muslim.", 422);

    await _db.InTransactionAsync(async () =>
    {
      // FOR UPDATE holds the row until commit, so two saves for one student can't each read the
      // old JSON and lose the other's field.
      var row = await _db.FirstOrDefaultAsync<(Guid Id, string? Bd)?>(
        "SELECT id, board_details::text FROM students WHERE campus_id = @c AND id = @id FOR UPDATE",
        new { c = _db.Campus, id = studentId });
      if (row is null) throw new DomainError("not_found", "Student not found.", 404);

      var bd = string.IsNullOrEmpty(row.Value.Bd)
        ? new JsonObject()
        : JsonNode.Parse(row.Value.Bd) as JsonObject ?? new JsonObject();

      var nationality = input.Nationality?.Trim() ?? "";
      var address = input.Address?.Trim() ?? "";
      // Only non-empty inputs overwrite; a blank field keeps the stored value, so a value can't be
      // cleared through this method.
      if (religion != "") bd["religion"] = religion;
      if (nationality != "") bd["nationality"] = nationality;
      // Address is cut at 250 characters after trimming.
      if (address != "") bd["address"] = address.Length > 250 ? address[..250] : address;

      await _db.ExecuteAsync("UPDATE students SET board_details = @d::jsonb, updated_at = now() WHERE id = @id",
        new { d = bd.ToJsonString(), id = studentId });

      await new Audit(_db).RecordAsync("student.board_details", "student", studentId);
    });
  }


  /// <summary>
  /// The register as CSV — Excel opens it directly. Boards take spreadsheet
  /// headers that no two of them spell the same way, so this uses familiar
  /// English names and the school maps them once on their portal.
  /// </summary>
  public async Task<string> CsvAsync(IReadOnlyCollection<Guid> sectionIds)
  {
    // Runs the same checks as the screen, including its permission check, so the export never
    // disagrees with what staff saw.
    var rows = await CandidatesAsync(sectionIds);
    // What was handed to a board, and which pupils, is a disclosure.
    await _db.InTransactionAsync(() => new Audit(_db).RecordAsync("students.board_export", "campus", _db.Campus, null, new { count = rows.Count }));
    // The BOM must be the first character; anything written before it would stop Excel treating
    // the file as UTF-8.
    var sb = new StringBuilder("\uFEFF"); // BOM so Excel reads Urdu as UTF-8
    Line(sb, ["Sr", "Name", "Name (Urdu)", "Father name", "Gender", "Date of birth", "B-Form no", "Father CNIC",
      "Religion", "Nationality", "Mobile", "Address", "Class", "Group", "Admission no", "Photo file", "Ready", "Missing"]);

    var i = 0;
    foreach (var r in rows)
      Line(sb, [
        (++i).ToString(En),
        r.name.ToUpperInvariant(),
        r.name_ur,
        (r.father_name ?? "").ToUpperInvariant(),
        r.gender == "F" ? "Female" : r.gender == "M" ? "Male" : "",
        r.date_of_birth is null ? "" : DateOnly.ParseExact(r.date_of_birth, "yyyy-MM-dd", En).ToString("dd-MM-yyyy", En),
        r.b_form,
        r.father_cnic,
        r.religion is not null && Religions.TryGetValue(r.religion, out var re) ? re : "",
        r.nationality,
        r.mobile,
        r.address,
        r.section,
        r.group,
        r.admission_no,
        r.has_photo ? PhotoName(r) + ".jpg" : "",
        r.ready ? "Yes" : "No",
        string.Join("; ", r.problems)
      ]);

    return sb.ToString();
  }

  private static void Line(StringBuilder sb, IReadOnlyList<string> fields)
  {
    sb.Append(string.Join(",", fields.Select(f =>
    {
      var s = f ?? "";
      // Quotes any field containing a comma, quote, space, tab or line break, doubling inner
      // quotes: a"b c becomes "a""b c". Null turns into an empty field.
      return s.IndexOfAny([',', '"', ' ', '\t', '\n', '\r']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    })));
    sb.Append('\n');
  }

  private static string PhotoName(Candidate r)
  {
    // Named the way the portal expects — the B-Form number is what it matches on.
    var d = Phones.Digits(r.b_form);
    // Falls back to the admission number with anything outside letters, digits and hyphen
    // stripped, so the entry name stays one flat file name; two admission numbers that differ only
    // in stripped characters end up with the same name.
    return (d != null && d.Length == 13) ? d : NotFileSafe().Replace(r.admission_no, "");
  }

  /// <summary>
  /// Photos, named so a board's upload can match them: by B-Form number,
  /// falling back to admission number.
  /// </summary>
  public async Task<byte[]> PhotosZipAsync(IReadOnlyCollection<Guid> sectionIds)
  {
    // Rows flagged without a photo are skipped before any file is read.
    var rows = (await CandidatesAsync(sectionIds)).Where(r => r.has_photo).ToList();
    if (rows.Count == 0) throw new DomainError("nothing", "None of these students has a photo yet.", 422);

    var photos = new StudentPhotos(_db);
    using var ms = new MemoryStream();
    // leaveOpen keeps the stream alive after the archive is disposed; the archive has to be
    // disposed before ToArray so its central directory is written.
    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
    {
      foreach (var r in rows)
      {
        var path = await photos.PathAsync(r.id);
        // The file may have gone since the register was built; it is skipped, though the audited
        // count still includes it.
        if (path is null) continue;
        var entry = zip.CreateEntry(PhotoName(r) + ".jpg", CompressionLevel.Optimal);
        await using var es = entry.Open();
        await es.WriteAsync(await System.IO.File.ReadAllBytesAsync(path));
      }
    }
    // Audited only once the zip has been built, so a failure part-way through records nothing.
    await _db.InTransactionAsync(() => new Audit(_db).RecordAsync("students.board_photos", "campus", _db.Campus, null, new { count = rows.Count }));
    return ms.ToArray();
  }

  [GeneratedRegex("[^A-Za-z0-9-]")]
  private static partial Regex NotFileSafe();


  public sealed record SectionOption(Guid id, string label);

  public sealed record Candidate(
    Guid id, string admission_no, string name, string? name_ur, string? father_name, string gender, string? date_of_birth,
    string? b_form, string? father_cnic, string? mobile, string? religion, string nationality, string? address,
    string section, string? roll_no, string group, bool has_photo,
    IReadOnlyList<string> problems, IReadOnlyList<string> warnings, bool ready);

  /// <summary>The few board-only fields a school rarely holds already.</summary>
  public sealed record Details(string? Religion, string? Nationality, string? Address);

  private sealed class RCandidate
  {
    public string admission_no { get; set; } = "";
    public string full_name { get; set; } = "";
    public string? full_name_ur { get; set; }
    public string? father_name { get; set; }
    public string? gender { get; set; }
    public DateOnly? date_of_birth { get; set; }
    public string? b_form_no { get; set; }
    public string? photo_path { get; set; }
    public string? board_details { get; set; }
    public string? roll_no { get; set; }
    public string? subject_groups { get; set; }
    public string section { get; set; } = "";
    public string? father_cnic { get; set; }
    public string? mobile { get; set; }
    public Guid id { get; set; }
  }
}
