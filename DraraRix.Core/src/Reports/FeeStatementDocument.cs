/*
 * Turns a pupil's or a household's fee ledger into a printable document snapshot. PrintAsync first
 * checks the fees.view permission and that the student belongs to the current campus. It then
 * settles the date range and has FeeStatement build the ledger. Every date and amount is rendered
 * as text into the nested records, and the result is frozen inside a transaction.
 */
using Dapper;
using DraraRix.Core.Data;
using DraraRix.Core.Fees;

namespace DraraRix.Core.Reports;

/// <summary>The school statement of account, as a printable document, built from FeeStatement.</summary>
public sealed class FeeStatementDocument
{
    /// <summary>
    /// All dates and amounts here are strings: dates pass through Ymd and amounts through
    /// Money.Text before they reach this record, so the document holds the figures exactly as
    /// printed.
    /// </summary>
    public sealed record FeeStatementData(
        string title, string heading, bool family_statement,
        IReadOnlyList<DocStudent> students, DocFamily family,
        string from, string to, string opening,
        IReadOnlyList<DocLine> rows,
        string charged, string paid, string closing,
        string concessions, string upcoming,
        string footnote, IReadOnlyList<string> signatures);

    /// <summary>A pupil as the statement prints them.</summary>
    public sealed record DocStudent(
        Guid id, string full_name, string admission_no, string father_name, string status,
        string roll_no, string @class);

    /// <summary>A household, as it stood when the statement was printed.</summary>
    public sealed record DocFamily(string code, string name);

    /// <summary>One ledger line: a due, a concession, a receipt or an advance, in date order.</summary>
    public sealed record DocLine(
        string date, string text, string note, string @ref,
        string charged, string paid, string balance);
    private readonly CampusSession Db;
    /// <summary>
    /// Invariant culture keeps the dates, including the month name in the footnote, the same
    /// whatever the server's locale is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo En = System.Globalization.CultureInfo.InvariantCulture;

    public FeeStatementDocument(CampusSession db) => Db = db;

    /// <summary>Freeze a pupil's statement, or — with <paramref name="family"/> — the whole household's,
    /// as a document snapshot. Defaults to the start of the current session (or 1 January) → today. Needs fees.view.</summary>
    public async Task<Documents.Snapshots.Frozen> PrintAsync(
        Guid studentId, bool family = false, DateOnly? from = null, DateOnly? to = null)
    {
        // The permission check runs before the student lookup, so a caller without fees.view
        // cannot learn whether an id exists.
        await new Access.Authorizer(Db).RequireAsync("fees.view");
        // The lookup is scoped to the session's campus, so an id from another campus fails with
        // NotFound just like an unknown id.
        if (!await Db.ScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM students WHERE id = @id AND campus_id = @c)",
                new { id = studentId, c = Db.Campus }))
            throw DomainError.NotFound("That student is not on this campus.");

        var y = await Db.ScalarAsync<DateTime?>(
            "SELECT starts_on FROM academic_sessions WHERE campus_id = @c AND is_current LIMIT 1",
            new { c = Db.Campus });
        // An explicit from wins. Otherwise the range starts on the current academic session's
        // start date. With no current session it starts on 1 January of Clock.Today()'s year.
        var f = from ?? (y is { } d ? DateOnly.FromDateTime(d) : new DateOnly(Clock.Today().Year, 1, 1));
        var t = to ?? Clock.Today();

        var statements = new FeeStatement(Db);
        // A family print widens the ids to the household through FamilyOfAsync. Otherwise only the
        // given student is used.
        var ids = family ? await statements.FamilyOfAsync(studentId) : new List<Guid> { studentId };
        var built = await statements.BuildAsync(ids, f, t, Db.Campus);
        // Single or family wording follows the built result, not the flag. A family request that
        // yields one pupil prints as an individual statement.
        var single = built.Students.Count == 1;
        var first = built.Students[0];
        var kind = single ? "Fee statement" : "Family fee statement";
        var heading = single ? kind + " · " + first.FullName : kind + " · " + (built.Family?.Code);

        // title receives the full heading with the pupil's name or family code, while heading
        // receives only the bare kind text.
        var data = new FeeStatementData(
            title: heading, heading: kind, family_statement: !single,
            students: built.Students.Select(k => new DocStudent(
                k.Id, k.FullName, k.AdmissionNo, k.FatherName, k.Status, k.RollNo, k.Class)).ToList(),
            family: built.Family is { } h ? new DocFamily(h.Code, h.Name) : null,
            from: Ymd(built.From), to: Ymd(built.To), opening: Money.Text(built.Opening),
            rows: built.Rows.Select(r =>
                new DocLine(Ymd(r.Date), r.Text, r.Note, r.Ref,
                    r.Charged is { } ch ? Money.Text(ch) : null,
                    r.Paid is { } pa ? Money.Text(pa) : null,
                    Money.Text(r.Balance))).ToList(),
            charged: Money.Text(built.Charged), paid: Money.Text(built.Paid),
            closing: Money.Text(built.Closing), concessions: Money.Text(built.Concessions),
            upcoming: Money.Text(built.Upcoming),
            footnote: "Dues are shown on their due date, after any concession; receipts on the date the money was received (a bank deposit on its deposit date). Dues falling due after " + built.To.ToString("d MMM yyyy", En) + " are not included. “Cr” means the school holds money in advance.",
            signatures: ["Accounts office", "Principal", "Parent / guardian"]);

        // The snapshot is keyed to studentId under "student" even for a family statement.
        return await Db.InTransactionAsync(() => new Documents.Snapshots(Db).FreezeAsync(
                "fee_statement", "student", studentId, data, logo: true));
    }

    /// <summary>
    /// Formats dates as year-month-day with invariant digits, for example 2 March 2025 becomes
    /// 2025-03-02.
    /// </summary>
    private static string Ymd(DateOnly d) => d.ToString("yyyy-MM-dd", En);
}
