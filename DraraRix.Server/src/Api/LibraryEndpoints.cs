/*
 * Maps the library's HTTP endpoints. The desk routes share a staff-device filter, and the student
 * record route sits outside that group behind a "students.view" permission check. Each handler
 * opens a database from the RequestContext and calls one method on the Library service. It returns
 * the result through DomainJson.Data, and writes also send a message built by Msg from
 * MonthlyFeesEndpoints as message, template and args. Request fields that are missing become 0 or
 * an empty string before they reach the service, so the service judges them.
 */
using System.Globalization;
using DraraRix.Core;
using Microsoft.AspNetCore.Routing;
using DraraRix.Core.Academics;
using DraraRix.Core.Services;

namespace DraraRix.Server.Api;

using static MonthlyFeesEndpoints;

/// <summary>
/// Section 3.21 — the library's round trip (looking a book up, issuing, returning, marking lost,
/// the shelf intake). Late and lost charges are added to the student's fees. The desk is open to
/// staff devices.
/// </summary>
public static class LibraryEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        // The empty prefix adds nothing to the paths. The group exists so the staff device filter
        // covers every desk route, but not the student route, which is registered on api directly.
        var desk = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        desk.MapGet("library/desk", async (RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            return DomainJson.Data(await new DraraRix.Core.Services.Library(db).DeskAsync());
        });

        desk.MapGet("library/borrowers/{code}", async (string code, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            return DomainJson.Data(await new DraraRix.Core.Services.Library(db).BorrowerAsync(code));
        });

        desk.MapPost("library/issue", async (IssueRequest req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            // A missing accession number becomes 0 and a missing borrower becomes "". The due date
            // the service returns, not the requested DueOn, is what the response and message
            // report.
            var due = await new DraraRix.Core.Services.Library(db).IssueAsync(req.AccessionNo ?? 0, req.Borrower ?? "", SchoolDates.TryParse(req.DueOn));
            // Invariant culture keeps English day and month names in the message whatever the
            // server culture is, while the response also carries the date in SchoolDates.Ymd form.
            var message = Msg("Issued. Due back on :date.", ("date", due.ToString("ddd d MMM", CultureInfo.InvariantCulture)));
            // Status 201 marks that a new loan was created.
            return DomainJson.Data(new { due = SchoolDates.Ymd(due), message = message.message, template = message.template, args = message.args }, 201);
        });

        desk.MapPost("library/return", async (ReturnRequest req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            var returned = await new DraraRix.Core.Services.Library(db).ReturnAsync(req.AccessionNo ?? 0, req.WaiveReason);
            // A late return picks one of two texts by whether the fine was waived, and an on-time
            // return omits days and fine. For example, late_days 3 with waived false gives ":days
            // day(s) late, fine :fine added to the student's fees" with days filled in as 3.
            var message = returned.late_days > 0
                ? Msg(returned.waived ? "Returned: :title from :name — :days day(s) late, fine :fine waived." : "Returned: :title from :name — :days day(s) late, fine :fine added to the student’s fees.",
                    ("title", returned.title), ("name", returned.borrower), ("days", returned.late_days), ("fine", Money.Format(returned.fine)))
                : Msg("Returned: :title from :name on time.", ("title", returned.title), ("name", returned.borrower));
            // The whole return result is sent alongside the message, so the client also gets the
            // raw fields behind the text.
            return DomainJson.Data(new { returned, message = message.message, template = message.template, args = message.args });
        });

        desk.MapPost("library/lost", async (LostRequest req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            // Amount goes through as the raw request string, and the service returns the amount
            // actually charged.
            var charged = await new DraraRix.Core.Services.Library(db).LostAsync(req.AccessionNo ?? 0, req.Amount);
            // A charge that Money.IsPositive rejects, such as zero, gets the plain "Marked lost."
            // with no amount.
            var message = Money.IsPositive(charged)
                ? Msg("Marked lost. :amount added to the student’s fees.", ("amount", Money.Format(charged)))
                : Msg("Marked lost.");
            return DomainJson.Data(new { charged, message = message.message, template = message.template, args = message.args });
        });

        // === 3.26 — the library's own pages, not the shared issue/return lookup: the catalogue, the
        // shelf intake, the rules (loan period, charges), and a student's loan history. ===
        desk.MapGet("library/catalogue", async (string? q, string? category, HttpContext http, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            var lib = new DraraRix.Core.Services.Library(db);
            // An empty category becomes null, so it applies no filter, and paging comes from the
            // request's query through ListQuery.PageRequest.
            var page = await lib.CatalogueAsync(q, string.IsNullOrEmpty(category) ? null : category, ListQuery.PageRequest(http.Request));
            return DomainJson.Data(new
            {
                page,
                categories = await lib.CategoriesAsync(),
                languages = DraraRix.Core.Services.Library.Languages,
                // what the list came from — so an export writes the same books
                search = q ?? "",
                category = category,
            });
        });

        desk.MapPost("library/books", async (BookRequest req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            // Copies defaults to 1 when absent, and the service returns the accession number of
            // each copy it creates.
            var accessions = await new DraraRix.Core.Services.Library(db).AddBookAsync(
                new DraraRix.Core.Services.Library.BookInput(req.Title, req.Author, req.Publisher, req.Isbn, req.Category, req.Language, req.Shelf, req.Price),
                req.Copies ?? 1, req.BookId);
            // The text uses the first and last accession numbers. For example, three copies
            // numbered 101, 102 and 103 give "3 copies added: accession numbers 101–103."
            var message = accessions.Count == 1
                ? Msg("Copy added: accession number :no.", ("no", accessions[0]))
                : Msg(":n copies added: accession numbers :from–:to.", ("n", accessions.Count), ("from", accessions[0]), ("to", accessions[^1]));
            return DomainJson.Data(new { accessions, message = message.message, template = message.template, args = message.args }, 201);
        });

        desk.MapPost("library/withdraw", async (WithdrawRequest req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            await new DraraRix.Core.Services.Library(db).WithdrawAsync(req.AccessionNo ?? 0, req.Reason ?? "");
            var message = Msg("Copy withdrawn from the shelf.");
            return DomainJson.Data(new { message = message.message, template = message.template, args = message.args });
        });

        desk.MapPost("library/rules", async (RulesRequest req, RequestContext rc) =>
        {
            // The rules are built before the database opens, and any missing value goes to
            // SaveRulesAsync as 0. The response echoes the rules as received.
            var rules = new DraraRix.Core.Services.Library.Rules(req.LoanDays ?? 0, req.MaxBooks ?? 0, req.FinePerDay ?? 0, req.FineCap ?? 0);
            await using var db = await rc.DbAsync();
            await new DraraRix.Core.Services.Library(db).SaveRulesAsync(rules);
            var message = Msg("Library rules saved.");
            return DomainJson.Data(new { rules, message = message.message, template = message.template, args = message.args });
        });

        // ----- a student's library record — on that student's page, not the shared desk -----
        api.MapGet("students/{id:guid}/library", async (Guid id, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            // The permission check runs before any library data is loaded, so a caller without
            // "students.view" gets no record.
            await new DraraRix.Core.Access.Authorizer(db).RequireAsync("students.view");
            return DomainJson.Data(await new DraraRix.Core.Services.Library(db).ForStudentAsync(id));
        });
    }

    /// <summary>
    /// Every request field is nullable, so a field missing from the JSON binds as null and the
    /// handlers supply the defaults.
    /// </summary>
    public sealed record IssueRequest(int? AccessionNo, string? Borrower, string? DueOn);
    public sealed record ReturnRequest(int? AccessionNo, string? WaiveReason);
    public sealed record LostRequest(int? AccessionNo, string? Amount);
    public sealed record BookRequest(Guid? BookId, int? Copies, string? Title, string? Author, string? Publisher, string? Isbn, string? Category, string? Language, string? Shelf, string? Price);
    public sealed record WithdrawRequest(int? AccessionNo, string? Reason);
    public sealed record RulesRequest(int? LoanDays, int? MaxBooks, int? FinePerDay, int? FineCap);
}
