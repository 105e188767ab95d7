/*
 * Serves the batch monthly-fee workflow over HTTP: a per-section overview for a month, raising
 * that month's dues, issuing challans for one section, and listing or printing challans that
 * already exist. Every route sits in one group behind a device-auth filter. Each handler opens a
 * campus session through RequestContext, calls MonthlyBilling or the snapshot query, and shapes
 * the result as JSON, with money as text and dates in invariant ISO form. The section-print and
 * batch-print routes both build their print documents through ChallanDocumentsAsync, and Msg
 * builds the messages that go back to the user.
 */
using System.Globalization;
using Dapper;
using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Fees;

namespace DraraRix.Server.Api;

/// <summary>
/// Batch monthly fees — raise for a month, issue challans per class, reports.
/// </summary>
public static partial class MonthlyFeesEndpoints
{
    /// <summary>
    /// Money goes out as text through Money.Text, and the nullable overload passes null through so
    /// an absent amount stays null in the JSON.
    /// </summary>
    static string M(decimal v) => Money.Text(v);
    static string? M(decimal? v) => v is null ? null : Money.Text(v.Value);
    /// <summary>
    /// Dates use the invariant culture so the output does not change with the server's locale; Ym
    /// keeps only year and month, for month keys.
    /// </summary>
    static string D(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    static string? D(DateOnly? d) => d is null ? null : D(d.Value);
    static string Ym(DateOnly d) => d.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    public static void Map(RouteGroupBuilder api)
    {
        // The empty prefix keeps each route's path relative to api, and the DeviceAuth filter with
        // "staff_device" applies to every route mapped on g below.
        var g = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        g.MapGet("fees/monthly", async (string? month, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // MonthlyBilling.Month receives the raw query value, which is null when the month
            // parameter is omitted.
            var @as = MonthlyBilling.Month(month);
            var o = await new MonthlyBilling(db).OverviewAsync(@as);

            var totals = o.Totals;
            // notRaised is clamped at zero, so 30 students with 32 raised dues gives 0, not -2.
            // allRaised needs at least one student, so a month with no students is not reported as
            // fully raised. balance is raised minus paid.
            return DomainJson.Data(new
            {
                month = Ym(o.Month),
                rows = o.Rows.Select(r => new
                {
                    id = r.Id, @class = r.Class, section = r.Section,
                    students = r.Students, perStudent = M(r.PerStudent), expected = M(r.Expected),
                    raisedStudents = r.RaisedStudents, raised = M(r.Raised), concession = M(r.Concession),
                    onChallan = r.OnChallan, paid = M(r.Paid),
                    notRaised = Math.Max(0, r.Students - r.RaisedStudents),
                    // what's left to put on challans for this class — issuing for it closes the gap
                    toIssue = r.ToIssue
                }),
                totals = new { students = totals.Students, expected = M(totals.Expected), raised = M(totals.Raised),
                               concession = M(totals.Concession), raisedStudents = totals.RaisedStudents,
                               onChallan = totals.OnChallan, paid = M(totals.Paid),
                               balance = M(totals.Raised - totals.Paid) },
                allRaised = totals.Students > 0 && totals.RaisedStudents >= totals.Students,
                canRaise = o.CanRaise,
                canIssue = o.CanIssue,
                months = o.Months.Select(Ym),
                // defaults for the print form
                dueOn = D(o.DefaultDue), validUntil = D(o.DefaultValid),
                lateFee = M(o.DefaultLate), minChallan = M(100m)
            });
        });

        // raise the month's dues for every section
        g.MapPost("fees/monthly/raise", async (RaiseRequest req, RequestContext rc) =>
        {
            // The month is parsed before the database session is opened, and the same value feeds
            // both the raise and the response.
            var month = MonthlyBilling.Month(req.Month);
            var db = await rc.DbAsync();
            var raised = await new MonthlyBilling(db).RaiseAsync(month);
            var m = month.ToString("MMMM yyyy", CultureInfo.InvariantCulture);
            // A count of zero picks a separate message. N0 with the invariant culture groups
            // thousands, so 1234 is shown as "1,234".
            var msg = raised == 0
                ? Msg("Everything for :month was already raised — nothing new to add.", ("month", m))
                : Msg(":n due(s) raised for :month. Now issue challans class by class.", ("n", raised.ToString("N0", CultureInfo.InvariantCulture)), ("month", m));
            return DomainJson.Data(new
            {
                month = Ym(month),
                raised,
                message = msg.message,
                template = msg.template,
                args = msg.args
            });
        });

        // Create & print challans for one class (section), on demand — this is what lets a
        // mistake be corrected before the challans exist.
        g.MapPost("fees/monthly/sections/{id:guid}/challans",
            async (Guid id, IssueRequest req, RequestContext rc) =>
        {
            // Missing or unparseable dates are not rejected here; they reach IssueForSectionAsync
            // as null.
            var due = DateOnly.TryParse(req.DueOn, CultureInfo.InvariantCulture, out var d) ? (DateOnly?)d : null;
            var valid = DateOnly.TryParse(req.ValidUntil, CultureInfo.InvariantCulture, out var v) ? (DateOnly?)v : null;
            // A blank late fee becomes 0 and a well-formed amount is parsed. Anything else, such
            // as "abc", is passed on as -1.
            var late = string.IsNullOrWhiteSpace(req.LateFee) ? 0m : IsAmount(req.LateFee) ? Money.Of(req.LateFee) : -1m;
            var db = await rc.DbAsync();
            var b = await new MonthlyBilling(db).IssueForSectionAsync(id, due, valid, late);

            // The first part is always present, while each later part is added only when its count
            // is above zero. The "100" here matches the minChallan of 100 sent by the overview.
            var parts = new List<Message> { Msg(":n challan(s) issued, Rs :amount", ("n", b.Issued.Count), ("amount", Money.Format(b.Total, false))) };
            if (b.SkippedOpen > 0) parts.Add(Msg(":n already had an open challan for these dues", ("n", b.SkippedOpen)));
            if (b.TooSmall > 0) parts.Add(Msg(":n owe less than Rs :min (collect at the counter)", ("n", b.TooSmall), ("min", "100")));
            if (b.NothingDue > 0) parts.Add(Msg(":n owe nothing", ("n", b.NothingDue)));

            // The response is 201 only when at least one challan was created; a call that only
            // skipped students returns 200.
            return DomainJson.Data(new
            {
                issued = b.Issued, snapshots = b.Snapshots,
                skippedOpen = b.SkippedOpen, nothingDue = b.NothingDue, tooSmall = b.TooSmall,
                total = M(b.Total),
                message = string.Join(" · ", parts.Select(p => p.message)) + ".",
                parts = parts
            }, b.Issued.Count > 0 ? 201 : 200);
        });

        // the class's challans that already exist, as print documents (they re-print every time)
        g.MapGet("fees/monthly/sections/{id:guid}/challans", async (Guid id, string? month, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var mb = new MonthlyBilling(db);
            // The section's snapshots for the chosen month are looked up first, then turned into
            // print documents by the shared helper.
            var m = MonthlyBilling.Month(month);
            var snapshots = await mb.SectionSnapshotsAsync(id, m);
            return DomainJson.Data(await ChallanDocumentsAsync(db, snapshots));
        });

        // several challans' documents — the fees report prints the ones on a page
        g.MapPost("fees/challans/batch", async (BatchRequest req, RequestContext rc) =>
        {
            // The pattern accepts only a non-null array of 1 to 500 ids, so null, empty or 501 ids
            // all fail with 422. In this file, only this route checks the fees.view permission.
            if (req.Ids is not { Length: > 0 and <= 500 }) throw new DomainError("validation_failed", "Choose the challans to print (at most 500).", 422);
            var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("fees.view");
            return DomainJson.Data(await ChallanDocumentsAsync(db, req.Ids));
        });

        // challans for a date range, with totals
        g.MapGet("fees/challans", async (HttpContext http, string? from, string? to, RequestContext rc) =>
        {
            var today = Clock.Today();
            // A missing or unparseable bound falls back: from becomes the first day of the current
            // month and to becomes today, both taken from Clock.Today.
            var f = DateOnly.TryParse(from, CultureInfo.InvariantCulture, out var a) ? a : new DateOnly(today.Year, today.Month, 1);
            var t = DateOnly.TryParse(to, CultureInfo.InvariantCulture, out var z) ? z : today;
            var db = await rc.DbAsync();
            // Search text and paging come from the request's query string, and the same call
            // returns both the page and the whole range.
            var r = await new MonthlyBilling(db).ChallansAsync(f, t, ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request));
            return DomainJson.Data(new
            {
                from = D(r.From), to = D(r.To),
                list = r.List.Map(ReportsEndpoints.ChallanJson),
                rows = r.Rows.Select(ReportsEndpoints.ChallanJson),   // the whole range — every matching challan, not only this page
                totals = r.Totals.ToDictionary(k => k.Key, k => new { n = k.Value.N, amount = M(k.Value.Amount) }),
                issued = new { n = r.Issued.N, amount = M(r.Issued.Amount) },
                paid = M(r.Paid),
                avgDays = r.AvgDays, onTime = r.OnTime
            });
        });

        // challans print from one click on the person's page, without opening the fees report
        g.MapGet("students/{id:guid}/challans", async (Guid id, RequestContext rc) =>
        {
            // Returns every challan MonthlyBilling finds for the student, shaped by the same JSON
            // helper as the reports.
            var rows = await new MonthlyBilling(await rc.DbAsync()).StudentChallansAsync(id);
            return DomainJson.Data(rows.Select(ReportsEndpoints.ChallanJson));
        });
    }

    /// <summary>
    /// A challan as a print document (role challan) — what is printed is what the snapshot system
    /// hashes and keeps, logo and data from the day of issue it stays as it was.
    /// </summary>
    internal static async Task<List<object>> ChallanDocumentsAsync(CampusSession db, IReadOnlyList<Guid> ids)
    {
        // An empty list returns at once, with no query.
        if (ids.Count is 0) return [];
        // every column explicitly — SELECT * hands positional dapper a column name it has no type for
        var rows = await db.QueryAsync<(Guid id, string kind, string subjectType, Guid subjectId, string layout, string data, string branding, DateTime createdAt, string sha256)>(
            "SELECT id, kind, subject_type, subject_id, layout::text, data::text, branding::text, created_at, sha256 FROM document_snapshots\n" +
            "WHERE id = ANY(@ids) AND campus_id = @c AND kind = 'bank_challan'",
            new { ids = ids.ToArray(), c = db.Campus });
        // The query is limited to this campus and to bank_challan snapshots, so requested ids
        // outside those limits simply do not appear in byId.
        var byId = rows.ToDictionary(r => r.id);
        // Output follows the caller's order, with duplicates removed and unknown ids skipped, so
        // [B, A, B, X] with X not found yields [B, A]. created_at is labelled UTC without
        // conversion. The JSON columns are parsed into elements so they go out as nested JSON
        // rather than strings.
        return [..ids.Distinct().Where(byId.ContainsKey).Select(i => byId[i]).Select(d => new
        {
            id = d.id, kind = d.kind, subjectType = d.subjectType, subjectId = d.subjectId,
            createdAt = new DateTimeOffset(DateTime.SpecifyKind(d.createdAt, DateTimeKind.Utc)), sha256 = d.sha256,
            layout = System.Text.Json.JsonDocument.Parse(d.layout).RootElement,
            data = System.Text.Json.JsonDocument.Parse(d.data).RootElement,
            branding = System.Text.Json.JsonDocument.Parse(d.branding).RootElement,
            isMine = (string?)null
        })];
    }

    /// <summary>
    /// Month is optional, and RaiseAsync raises dues for every section at once.
    /// </summary>
    public sealed record RaiseRequest(string? Month);   // every section
    public sealed record IssueRequest(string? DueOn, string? ValidUntil, string? LateFee);
    public sealed record BatchRequest(Guid[]? Ids);

    /// <summary>
    /// Keeps the filled text together with its template and arguments, so a client can rebuild the
    /// message itself.
    /// </summary>
    internal sealed record Message(string message, string template, IReadOnlyDictionary<string, string> args);

    internal static Message Msg(string template, params (string, object)[] args)
    {
        // Each argument becomes a string using the invariant culture, and null becomes empty. A
        // repeated argument name makes ToDictionary throw.
        var a = args.ToDictionary(a => a.Item1, a => Convert.ToString(a.Item2, CultureInfo.InvariantCulture) ?? "");
        return new(Text.Fill(template, a), template, a);
    }
    /// <summary>
    /// After trimming, the value must be 1 to 12 digits with an optional point and 1 or 2 decimals.
    /// "1500" and "99.5" pass, while "1,500", ".5", "-3" and "1.234" fail.
    /// </summary>
    internal static bool IsAmount(string? v) => v is not null && System.Text.RegularExpressions.Regex.IsMatch(v.Trim(), @"^\d{1,12}(\.\d{1,2})?$");
}
