using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Exams;

/// <summary>
/// The headteacher's <b>grade scales</b> — the lines between a percentage and a grade.
/// <para>
/// Every tenant has at least one: the <b>Default</b> scale, the fixed A+/A/B/C/D/E/F split,
/// created on demand. A scale is a list of bands — each band has a minimum percentage, a grade and,
/// optionally, a remark; the highest minimum a result reaches wins. An exam can be marked against
/// another scale.
/// </para>
/// <para>
/// A scale belongs to the tenant, as school settings do: a school's scales serve all its campuses.
/// </para>
/// </summary>
public sealed partial class GradeScales
{
    private readonly CampusSession _db;

    public GradeScales(CampusSession db)
    {
        _db = db;
        Auth = new Authorizer(db);
    }

    /// <summary>
    /// Marking an exam against a grade scale is the same right as approving results.
    /// </summary>
    private Authorizer Auth
    {
        get;
    }

    /// <summary>
    /// The fixed split: recorded percentages become A+ 80–100, A 70–79,
    /// B 60–69, C 50–59, D 40–49, E 33–39, F below 33, with grading remarks. Always the
    /// tenant's <b>Default</b> scale.
    /// </summary>
    public static IReadOnlyList<Band> DefaultBands() =>
        new[]
        {
            new Band { min = 80, grade = "A+", remark = "Outstanding" },
            new Band { min = 70, grade = "A", remark = "Excellent" },
            new Band { min = 60, grade = "B", remark = "Very good" },
            new Band { min = 50, grade = "C", remark = "Good" },
            new Band { min = 40, grade = "D", remark = "Fair" },
            new Band { min = 33, grade = "E", remark = "Pass" },
            new Band { min = 0, grade = "F", remark = "Fail" },
        };

    /// <summary>
    /// Parses a stored <c>bands</c> jsonb (a JSON array of band records). A blank value or a JSON
    /// null falls back to <see cref="DefaultBands"/>.
    /// </summary>
    internal static List<Band> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return DefaultBands().ToList();
        }

        // A stored value of JSON null deserializes to null and falls back to the default bands; an
        // empty array comes back as an empty list.
        return JsonSerializer.Deserialize<List<Band>>(json, CardJson.Options) ?? DefaultBands().ToList();
    }

    /// <summary>This tenant's grade scales — the Default one first (created on demand), then the rest alphabetically, with a count of this campus's exams marked against each.</summary>
    public async Task<IReadOnlyList<Scale>> ListAsync()
    {
        await Auth.RequireAsync("results.approve");
        await EnsureDefaultAsync();

        // Usage counts cover only this campus's exams, while the scales themselves are listed for
        // the whole tenant; a scale no exam here uses gets 0 from GetValueOrDefault.
        var uses = (await _db.QueryAsync<(Guid grade_scale_id, int n)>(
                "SELECT grade_scale_id, count(*)::int AS n FROM exams WHERE campus_id = @c AND grade_scale_id IS NOT NULL GROUP BY grade_scale_id",
                new { c = _db.Campus }))
            .ToDictionary(r => r.grade_scale_id, r => r.n);
        var rows = await _db.QueryAsync<Row>(
            "SELECT id, name, bands::text AS bands FROM grade_scales ORDER BY name = 'Default' DESC, name", null);
        return rows.Select(r => new Scale(r.id, r.name, Parse(r.bands), uses.GetValueOrDefault(r.id))).ToList();
    }

    /// <summary>
    /// The tenant's <b>Default</b> grade scale — the fixed A+/A/B/C/D/E/F split, created the first
    /// time anyone needs it.
    /// </summary>
    public async Task<Saved> EnsureDefaultAsync() =>
        await _db.InTransactionAsync(
            async () =>
            {
                var row = await _db.FirstOrDefaultAsync<Row>(
                    "SELECT id, name, bands::text AS bands FROM grade_scales WHERE name = 'Default' ORDER BY created_at LIMIT 1",
                    null);
                // Once a Default row exists, its stored bands are returned as they stand,
                // including any edits, not the fixed split.
                if (row is not null)
                {
                    return new Saved(row.id, row.name, Parse(row.bands));
                }

                var id = Guid.CreateVersion7();
                await _db.ExecuteAsync(
                    "INSERT INTO grade_scales (id, tenant_id, name, bands, created_at, updated_at) VALUES (@id, @t, 'Default', @b::jsonb, now(), now())",
                    new { id, t = _db.Tenant, b = JsonSerializer.Serialize(DefaultBands()) });
                // Queuing the new row for sync in the same transaction means it is never synced
                // unless the insert commits.
                await new Outbox(_db).UpsertAsync("grade_scales", id);
                return new Saved(id, "Default", DefaultBands());
            },
            IsolationLevel.ReadCommitted);

    /// <summary>
    /// Creates a grade scale (<paramref name="id"/> null) or saves changes to one (its id): a name
    /// and its bands (<see cref="Validate"/>'s validation). The Default scale keeps its name —
    /// saving it under another one would leave <see cref="EnsureDefaultAsync"/> making a new one —
    /// but its bands can be edited like any other scale's.
    /// </summary>
    public async Task<Saved> SaveAsync(Guid? id, string name, IReadOnlyList<BandInput> bands)
    {
        await Auth.RequireAsync("results.approve");
        name = name.Trim();
        if (name.Length is 0 or > 60)
        {
            throw new DomainError("invalid", "Give the grade scale a name (up to 60 characters).", 422);
        }

        var clean = Validate(bands);
        return await _db.InTransactionAsync(
            async () =>
            {
                // This check excludes the row being saved, so saving a scale under its own name is
                // not reported as a duplicate.
                var taken = await _db.ScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM grade_scales WHERE name = @n AND (@id::uuid IS NULL OR id <> @id))",
                    new { n = name, id });
                if (taken)
                {
                    throw DomainError.Of("duplicate", "A grade scale named :name already exists.", ("name", name));
                }

                Row? current = null;
                if (id is { } existing)
                {
                    current = await _db.FirstOrDefaultAsync<Row>(
                        "SELECT id, name, bands::text AS bands FROM grade_scales WHERE id = @id", new { id = existing });
                    if (current is null)
                    {
                        throw DomainError.NotFound("That grade scale was not found.");
                    }

                    // Renaming the Default scale would make EnsureDefaultAsync insert a fresh
                    // Default on its next call, because it looks the scale up by name.
                    if (current.name == "Default" && name != "Default")
                    {
                        throw new DomainError("invalid", "The Default scale keeps its name; save a copy under a new name instead.", 422);
                    }
                }

                var json = JsonSerializer.Serialize(clean);
                // An existing row keeps its id; a new scale gets a time-ordered version 7 id.
                var saved = current?.id ?? Guid.CreateVersion7();
                if (current is null)
                {
                    await _db.ExecuteAsync(
                        "INSERT INTO grade_scales (id, tenant_id, name, bands, created_at, updated_at) VALUES (@id, @t, @n, @b::jsonb, now(), now())",
                        new { id = saved, t = _db.Tenant, n = name, b = json });
                }
                else
                {
                    await _db.ExecuteAsync(
                        "UPDATE grade_scales SET name = @n, bands = @b::jsonb, updated_at = now() WHERE id = @id",
                        new { id = saved, n = name, b = json });
                }

                await new Outbox(_db).UpsertAsync("grade_scales", saved);
                // The audit entry records the previous bands as raw JSON, or null when the scale
                // is new, next to the cleaned bands now saved.
                await new Audit(_db).RecordAsync(
                    "grades.scale_saved",
                    "grade_scale",
                    saved,
                    null,
                    new { name, bands = current is null ? null : (JsonElement?)JsonSerializer.Deserialize<JsonElement>(current.bands), to = clean });
                return new Saved(saved, name, clean);
            },
            IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Marks <paramref name="examId"/> against <paramref name="scaleId"/> — an ordinary outbox row.
    /// A no-op when it is already that scale.
    /// </summary>
    public async Task UseForAsync(Guid examId, Guid scaleId)
    {
        await Auth.RequireAsync("results.approve");
        var exam = await ExamService.RequireExamAsync(_db, examId);
        var scale = await _db.FirstOrDefaultAsync<Row>(
            "SELECT id, name, bands::text AS bands FROM grade_scales WHERE id = @id", new { id = scaleId })
            ?? throw DomainError.NotFound("That grade scale was not found.");
        // Returning here skips the transaction, the outbox row and the audit entry when the exam
        // already uses this scale.
        if (exam.grade_scale_id == scale.id)
        {
            return;
        }

        await _db.InTransactionAsync(
            async () =>
            {
                await _db.ExecuteAsync(
                    "UPDATE exams SET grade_scale_id = @g, updated_at = now() WHERE id = @id",
                    new { id = exam.id, g = scale.id });
                // Changing the scale is synced as an update to the exam row, since the choice of
                // scale lives on the exam.
                await new Outbox(_db).UpsertAsync("exams", exam.id);
                await new Audit(_db).RecordAsync(
                    "grades.exam_scale", "exam", exam.id, null, new { scale = scale.name });
            });
    }

    /// <summary>A band's grade: letters, digits, <c>+</c>/<c>-</c>, 1–4 characters.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9+\-]{1,4}$")]
    private static partial Regex GradePattern();

    /// <summary>
    /// Validates an editor's bands — 2 to 12, each with a grade and a 0–100 minimum (both filled,
    /// or both blank, which is a blank line skipped), distinct minimums and grades, and the lowest
    /// one at 0 so every result has a grade. Returns the cleaned bands, highest minimum first.
    /// </summary>
    public static List<Band> Validate(IReadOnlyList<BandInput> bands)
    {
        var clean = new List<Band>();
        foreach (var b in bands)
        {
            var grade = (b.grade ?? "").Trim();
            var min = (b.min ?? "").Trim();
            // A row with both fields blank is an empty editor line and is skipped; it does not
            // count towards the 2 to 12 band limit.
            if (grade.Length is 0 && min.Length is 0)
            {
                continue;
            }

            // The minimum is parsed with the invariant culture, so the decimal separator is a
            // point whatever the server's culture; a grade that is filled in with a blank minimum,
            // or the reverse, fails here.
            if (!GradePattern().IsMatch(grade) || !decimal.TryParse(min, NumberStyles.Number, CultureInfo.InvariantCulture, out var minimum) || minimum is < 0 or > 100)
            {
                // When the grade itself is blank, "?" stands in the message so the placeholder is
                // never left empty.
                throw DomainError.Of("invalid", "Each band needs a grade of up to 4 letters (A+, B, D-, 1) and a minimum from 0 to 100% — check “:grade”.", ("grade", grade.Length > 0 ? grade : "?"));
            }

            var remark = (b.remark ?? "").Trim();
            // A whole minimum is stored without a fractional part and any other is rounded to two
            // places, half away from zero; 33.0 becomes 33 and 49.995 becomes 50.00, so the
            // Distinct check below compares the stored values rather than the typed text.
            clean.Add(new Band { min = decimal.Truncate(minimum) == minimum ? decimal.Truncate(minimum) : Math.Round(minimum, 2, MidpointRounding.AwayFromZero), grade = grade, remark = remark.Length > 40 ? remark[..40] : remark });
        }

        // Sorting happens before the count and zero checks because they rely on it: clean[^1] must
        // be the lowest minimum, and the stored order is highest minimum first.
        clean = clean.OrderByDescending(b => b.min).ToList();
        if (clean.Count is < 2 or > 12)
        {
            throw new DomainError("invalid", "A grade scale has between 2 and 12 bands.", 422);
        }

        if (clean[^1].min != 0)
        {
            throw new DomainError("invalid", "The lowest band must start at 0%, so every result gets a grade.", 422);
        }

        // Grades are compared case-insensitively, so "a" and "A" count as the same grade, while
        // minimums are compared after rounding, so 49.999 and 50 clash.
        if (clean.Select(b => b.min).Distinct().Count() != clean.Count || clean.Select(b => b.grade.ToUpperInvariant()).Distinct().Count() != clean.Count)
        {
            throw new DomainError("invalid", "Two bands share the same minimum or the same grade.", 422);
        }

        return clean;
    }

    /// <summary>A tenant grade scale: its id, name, the bands that turn a percentage into a grade, and how many of this campus's exams are marked against it.</summary>
    public sealed record Scale(Guid id, string name, IReadOnlyList<Band> bands, int exams);

    /// <summary>A grade-scale row, read back (<c>bands</c> arrives as the raw jsonb text).</summary>
    private sealed class Row
    {
        public Guid id { get; set; }

        public string name { get; set; } = "";

        /// <summary>
        /// The "[]" default stands until Dapper fills the field from the query.
        /// </summary>
        public string bands { get; set; } = "[]";
    }

    /// <summary>A grade scale that was just created or saved, back to the client: its id plus the cleaned bands.</summary>
    public sealed record Saved(Guid id, string name, IReadOnlyList<Band> bands);

    /// <summary>One band as a headteacher types it: a minimum percentage, a grade, and an optional remark — raw text from the form's fields, validated by <see cref="Validate"/>.</summary>
    public sealed record BandInput(string min, string grade, string? remark = null);
}
