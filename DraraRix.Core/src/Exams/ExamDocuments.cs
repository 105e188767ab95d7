using System.Globalization;
using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Documents;
using Npgsql;

namespace DraraRix.Core.Exams;

/// <summary>
/// Exam documents: date sheets, admit cards (slips) and the gazette. The
/// content is reproduced from the snapshot, never recomputed, and releasing
/// mints one immutable snapshot per document.
/// </summary>
public sealed class ExamDocuments(CampusSession db)
{
    /// <summary>
    /// Every format and parse uses the invariant culture, so day and month names in a frozen
    /// document never depend on the server's settings.
    /// </summary>
    static readonly System.Globalization.CultureInfo En = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>A slip's fixed wording. The rules are just text; what matters
    /// is that they freeze with the slip, so reprints never change.</summary>
    public const string SlipRules =
        "Bring this slip to every paper; no slip, no entry. Reach the hall 15 minutes "
      + "early. Mobile phones and notes are not allowed. Use of unfair means cancels "
      + "the paper.";

    // "09:00" as the customary "9:00". Stored times are "HH:mm" text.
    static string T(string hhmm) => TimeOnly.ParseExact(hhmm, "HH:mm", En)
        .ToString("h:mm", En);
    /// <summary>
    /// Hours 0 to 11 read "am" and 12 to 23 "pm", so "12:00" prints as "12:00 pm" and "00:30" as
    /// "12:30 am".
    /// </summary>
    static string TA(string hhmm) => TimeOnly.ParseExact(hhmm, "HH:mm", En).Hour < 12 ? "am" : "pm";
    static string TF(string hhmm) => T(hhmm) + " " + TA(hhmm);

    /// <summary>
    /// The machine-readable date is fixed as "yyyy-MM-dd" in the invariant culture, so it stays
    /// stable across the server's locale.
    /// </summary>
    static string ServiceDate(DateOnly d) => d.ToString("yyyy-MM-dd", En);

    // ---------------- date sheet ----------------

    /// <summary>The date-sheet data: papers in order per class, the count of
    /// missing ones, and whether it is complete.</summary>
    public sealed record DateSheetData(Guid exam_id, string exam,
        IReadOnlyList<DateSheetClass> classes, bool complete, int missing,
        IReadOnlyList<string> signatures);

    public sealed record DateSheetClass(Guid class_id, string @class,
        IReadOnlyList<DateSheetPaper> papers);

    public sealed record DateSheetPaper(Guid subject_id, string subject, string sits_on,
        string day, string date, string starts_at, string ends_at, string time, string room,
        string? note);

    public async Task<Snapshots.Frozen> DateSheetAsync(Guid examId)
    {
        DateSheet.Grid grid = await new DateSheet(db).GridAsync(examId);
        var exam = grid.exam;

        // Paper rows carry a formatted time range and a printed date;
        // papers without a slot are left out.
        var data = new DateSheetData(exam.id, exam.name,
            grid.classes.Select(c => new DateSheetClass(c.class_id, c.@class,
                c.rows.Where(r => r.slot is not null).OrderBy(r => r.slot!.sits_on)
                      .ThenBy(r => r.slot!.starts_at, StringComparer.Ordinal)
                    .Select(r => new DateSheetPaper(r.subject_id, r.subject,
                        ServiceDate(r.slot!.sits_on),
                        r.slot.sits_on.ToString("dddd", En), r.slot.sits_on.ToString("d MMM yyyy", En),
                        r.slot.starts_at, r.slot.ends_at, TF(r.slot.starts_at) + " – " + TF(r.slot.ends_at),
                        r.slot.room, r.slot.note))
                    .ToList()))
                // every class gets a sheet, even with nothing scheduled yet
                .ToList(),
            grid.complete, grid.missing, ["Exam controller", "", "Principal"]);

        // The snapshot is minted inside a transaction. The grid itself is read before the
        // transaction begins.
        return await db.InTransactionAsync(() => new Snapshots(db).FreezeAsync(
            "date_sheet", "exam", grid.exam.id, data));
    }

    // ---------------- admit cards ----------------

    /// <summary>One candidate's slip: who, which class, where, and every
    /// paper with its slot — denormalised so the frozen slip reads standalone.</summary>
    public sealed record AdmitCardData(Guid exam_id, string exam,
        Guid candidate_id, Guid student_id, int roll_no, string name, string? name_ur, string? father_name,
        string @class, string section, string class_roll, string? admission_no, string? photo,
        IReadOnlyList<SlipPaperLine> papers, string rules, IReadOnlyList<string> signatures);

    public sealed record SlipPaperLine(Guid subject_id, string subject,
        string sits_on, string date, string day, string starts_at, string ends_at, string time, string room);

    public sealed record SlipsPrinted(ExamRow exam, IReadOnlyList<Snapshots.Frozen> slips, int withheld);

    /// <summary>Admit cards for every candidate in the exam (optionally one
    /// section), with the count of withheld candidates.</summary>
    public async Task<SlipsPrinted> SlipsAsync(Guid examId, Guid? sectionId = null)
    {
        await new Authorizer(db).RequireAsync("timetable.view");
        var sheet = new DateSheet(db);
        // Slips are built even while some papers still lack a slot; those papers simply do not
        // appear on the slip.
        DateSheet.Slips built = await sheet.SlipsAsync(examId, sectionId);
        DateSheet.Slips s = built;
        var all = await sheet.CandidatesAsync(examId, sectionId);
        // The withheld count is taken from every candidate in the scope, separately from the built
        // slips, and only reported back beside them.
        int withheld = all.Count(c => c.status == "withheld");


        // All slips of one call are frozen in a single transaction, so a failure part way leaves
        // none of them minted rather than a partial set.
        var ids = await db.InTransactionAsync(async () =>
        {
            var minted = new List<Snapshots.Frozen>();
            var snapshots = new Snapshots(db);
            foreach (var slip in s.slips)
            {
                DateSheet.Candidate c = slip.candidate;
                var data = new AdmitCardData(s.exam.id, s.exam.name,
                    c.id, c.student_id, c.roll_no, c.full_name, c.full_name_ur, c.father_name,
                    c.@class, c.section, c.class_roll, c.admission_no, slip.photo,
                    slip.papers.Select(p => new SlipPaperLine(p.subject_id, p.subject,
                        ServiceDate(p.sits_on), p.sits_on.ToString("d MMM", En), p.sits_on.ToString("ddd", En),
                        p.starts_at, p.ends_at, T(p.starts_at) + "–" + TF(p.ends_at), p.room)).ToList(),
                    SlipRules, ["Student", "Class teacher", "Exam controller"]);
                // Each slip is keyed to the student rather than the candidate row, one snapshot
                // per student.
                minted.Add(await snapshots.FreezeAsync(
                    "admit_card", "student", c.student_id, data));
            }
            return minted;
        });
        return new SlipsPrinted(s.exam, ids, withheld);
    }

    // ---------------- gazette ----------------

    public sealed record GazetteData(Guid exam_id, string exam, int version,
        Gazette.SectionRef section, IReadOnlyList<Gazette.Row> rows, IReadOnlyList<Gazette.Subject> subjects,
        Gazette.Stats stats, string footnote, IReadOnlyList<string> signatures);

    /// <summary>The gazette for the published exam, frozen with its footnote.</summary>
    public async Task<Snapshots.Frozen> GazetteAsync(Guid examId, Guid? sectionId = null)
    {
        Gazette.Built built = await new Gazette(db).BuildAsync(examId, sectionId);
        Gazette.Built b = built;
        // The published version is written both into the data and into the footnote, so a reprint
        // names the result cards it was drawn from.
        var data = new GazetteData(b.exam.id, b.exam.name, b.exam.published_version,
            b.section, b.rows, b.subjects, b.stats,
            $"From published result cards (version {b.exam.published_version}). " +
            $"Positions: competition ranking among complete results; absent counts as zero, exempt is excluded.",
            ["Class teacher", "Exam controller", "Principal"]);

        // The gazette is keyed to the exam even when it is built for one section.
        return await db.InTransactionAsync(() => new Snapshots(db).FreezeAsync(
            "gazette", "exam", b.exam.id, data));
    }
}
