/*
 * Registers the staff report, saved-view, home-dashboard and setup HTTP routes on one route group
 * guarded by a DeviceAuth filter. Each handler takes a database handle from RequestContext and
 * usually resolves a Period from preset/from/to via Period.ForCampusAsync. It passes that period
 * to a Core report, export or print class and wraps the result with DomainJson.Data. CSV routes
 * return file bytes instead, and print, save-view and new-section routes answer 201. Explicit
 * permission checks appear only on the metrics and subjects routes, plus an Authorizer check
 * inside the bank setup route.
 */
using System.Globalization;
using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Fees;
using DraraRix.Core.Onboarding;
using DraraRix.Core.Reports;
using DraraRix.Core.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;

namespace DraraRix.Server.Api;

public static partial class ReportsEndpoints
{
    /// <summary>
    /// Invariant culture, so that Date parses yyyy-MM-dd the same way whatever the server locale
    /// is.
    /// </summary>
    static readonly System.Globalization.CultureInfo En = System.Globalization.CultureInfo.InvariantCulture;

    // The saved-view params are captured from the live page, which reads query
    // strings — so they arrive either as {"k":"v"} or as that encoded string.
    public static void Map(RouteGroupBuilder api)
    {
        // The empty prefix keeps these routes directly under api, and the "staff_device" filter
        // applies to every route mapped on g below.
        var g = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        // The landing payload combines the catalog visible to the caller with the caller's saved
        // views, both read through the same db handle.
        g.MapGet("reports", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            return DomainJson.Data(new
            {
                catalog = await new ReportCatalog(db).ForMeAsync(),
                savedViews = await new SavedViews(db).MineAsync(),
            });
        });
        g.MapGet("reports/metrics", async (RequestContext rc) =>
        {
            // The requirement is awaited before MetricDictionary.All is read, so the dictionary is
            // returned only after the check has completed.
            var auth = await rc.AuthAsync(); await auth.RequireAsync("reports.finance");
            return DomainJson.Data(MetricDictionary.All);
        });

        g.MapGet("reports/period", async (string? preset, string? from, string? to, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Returns the resolved period, its previous counterpart and the preset key/label
            // pairs, which gives a client everything it needs for a period picker in one call.
            var p = await Period.ForCampusAsync(db, preset, from, to);
            return DomainJson.Data(new { current = p, previous = p.Previous(), presets = Period.Presets.Select(x => new { key = x.Key, label = x.Value }) });
        });

        g.MapGet("reports/collection", async (string? preset, string? from, string? to, bool? compare, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var report = new CollectionReport(db);
            var p = await Period.ForCampusAsync(db, preset, from, to);
            // compare is nullable, and only an explicit true enables comparison; null and false
            // both pass false.
            return DomainJson.Data(await report.SummaryAsync(p, compare == true));
        });
        g.MapGet("reports/collection/entries", async (HttpContext http, string? preset, string? from, string? to,
            string? method, string? kind, Guid? cashier, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var report = new CollectionReport(db);
            var p = await Period.ForCampusAsync(db, preset, from, to);
            // Search text and paging are read from the raw request by ListQuery rather than from
            // bound parameters, which is why HttpContext is injected alongside the filters.
            return DomainJson.Data(await report.EntriesAsync(p, new CollectionReport.Filters(method, kind, cashier,
                ListQuery.Search(http.Request)), ListQuery.PageRequest(http.Request)));
        });
        g.MapGet("reports/dues", async (string? preset, string? from, string? to, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var report = new CollectionReport(db);
            var p = await Period.ForCampusAsync(db, preset, from, to);
            return DomainJson.Data(await report.DuesAsync(p));
        });
        g.MapGet("reports/collection/export.csv", async (string? preset, string? from, string? to, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var p = await Period.ForCampusAsync(db, preset, from, to);
            var bytes = await new ReportExports(db).CollectionCsvAsync(p);
            // The same period drives both the CSV content and the download name, which is built
            // with a "fee-collection" stem.
            return Results.File(bytes, "text/csv; charset=utf-8", ReportExports.FileName("fee-collection", "csv", p));
        });
        g.MapGet("reports/collection/entries.csv", async (string? preset, string? from, string? to, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var p = await Period.ForCampusAsync(db, preset, from, to);
            // This export takes only the period, so the method, kind and cashier filters of the
            // JSON entries route do not reach it.
            var bytes = await new ReportExports(db).EntriesCsvAsync(p);
            return Results.File(bytes, "text/csv; charset=utf-8", ReportExports.FileName("collection-entries", "csv", p));
        });

        // The period comes from the JSON body (PeriodRequest) rather than the query string; the
        // 201 response carries the id and kind of the produced document.
        g.MapPost("reports/collection/print", async (PeriodRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var p = await Period.ForCampusAsync(db, req.Preset, req.From, req.To);
            var f = await new ReportExports(db).PrintCollectionAsync(p);
            return DomainJson.Data(new { id = f.Id, kind = f.Kind }, 201);
        });
        g.MapPost("students/{id:guid}/statement/print", async (Guid id, StatementPrintRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A null Family counts as false, and From/To that are missing or not exactly
            // yyyy-MM-dd become null dates through Date.
            var f = await new FeeStatementDocument(db).PrintAsync(id, req.Family == true, Date(req.From), Date(req.To));
            return DomainJson.Data(new { id = f.Id, kind = f.Kind }, 201);
        });

        g.MapGet("reports/compare", async (string? preset, string? from, string? to, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var compare = new CampusComparison(db);
            var p = await Period.ForCampusAsync(db, preset, from, to);
            return DomainJson.Data(await compare.BuildAsync(p));
        });

        g.MapGet("reports/challans", async (HttpContext http, string? preset, string? from, string? to, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Only this route passes a fourth argument, "this_month", to Period.ForCampusAsync.
            var p = await Period.ForCampusAsync(db, preset, from, to, "this_month");
            var r = await new MonthlyBilling(db).ChallansAsync(p.From, p.To, ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request));
            // Both the paged list and the full row set go through ChallanJson, and per-state
            // totals are keyed by state with n and amount for each.
            return DomainJson.Data(new
            {
                period = p, from = r.From, to = r.To, paged = r.List.Map(ChallanJson),
                rows = r.Rows.Select(ChallanJson),
                byState = r.Totals.ToDictionary(k => k.Key, k => new { n = k.Value.N, amount = k.Value.Amount }),
                issued = new { n = r.Issued.N, amount = r.Issued.Amount },
                paid = r.Paid, avgDays = r.AvgDays, onTime = r.OnTime,
            });
        });

        g.MapGet("reports/subjects", async (Guid? exam, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var reports = new MoreReports(db);
            var auth = await rc.AuthAsync(); await auth.RequireAsync("reports.academic");
            // The permission check runs before any lookup; with no exam in the query the latest
            // published one is used, and if none exists a no_exam DomainError is thrown.
            var id = exam ?? await reports.LatestPublishedAsync()
                ?? throw new DomainError("no_exam", "Subject analysis needs at least one published exam.");
            return DomainJson.Data(await reports.SubjectsAsync(id));
        });

        g.MapGet("reports/teachers", async (string? week, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A week that is missing or malformed falls back to Clock.Today().
            return DomainJson.Data(await new MoreReports(db).TeacherLoadAsync(Date(week) ?? Clock.Today()));
        });
        g.MapGet("reports/attendance", async (string? from, string? to, Guid? section, int? threshold, bool? below, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Threshold maps null or 0 to 75 and clamps everything else to 1..100, so 150 becomes
            // 100 and -5 becomes 1.
            var report = await new SessionAttendance(db).ReportAsync(from, to, section, Threshold(threshold));
            // Builds the section picker from the current academic session on this campus, labelled
            // as class name plus a space plus section name, ordered by class level_order and then
            // section name.
            var sections = await db.QueryAsync<(Guid Id, string Label)>(@"SELECT s.id, c.name || ' ' || s.name AS label FROM sections s JOIN school_classes c ON c.id = s.class_id JOIN academic_sessions a ON a.id = s.session_id
WHERE a.is_current AND s.campus_id = @c ORDER BY c.level_order, s.name", new { c = db.Campus });
            // With below=true a with-expression copy keeps only rows flagged Below; otherwise the
            // report goes out unchanged. The response field named threshold carries the below
            // flag, not the number.
            var rows = below == true ? report with { Rows = report.Rows.Where(x => x.Below).ToList() } : report;
            return DomainJson.Data(new { report = rows, threshold = below == true, sections = sections.Select(s => new { id = s.Id, label = s.Label }) });
        });
        g.MapGet("reports/attendance.csv", async (string? from, string? to, Guid? section, int? threshold, bool? below, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var report = await new SessionAttendance(db).ReportAsync(from, to, section, Threshold(threshold));
            // The CSV gets the below flag itself rather than a pre-filtered report.
            return Results.File(SessionAttendance.Csv(report, below == true), "text/csv; charset=utf-8", SessionAttendance.CsvName(report));
        });

        g.MapGet("reports/cashier", async (string? preset, string? from, string? to, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var p = await Period.ForCampusAsync(db, preset, from, to);
            var rows = await new CashierService(db).ReportAsync(p.From, p.To);
            // The campus name is looked up by db.Campus and sent with the drawer rows, which are
            // flattened by DrawerJson.
            return DomainJson.Data(new { period = p, campus = await db.ScalarAsync<string>("SELECT name FROM campuses WHERE id = @c", new { c = db.Campus }), rows = rows.Select(DrawerJson) });
        });

        g.MapGet("reports/views", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            return DomainJson.Data(await new SavedViews(db).MineAsync());
        });
        g.MapPost("reports/views", async (SaveViewRequest req, RequestContext rc) =>
        {
            // A string is parsed as a query string. An object becomes name→string: strings as-is,
            // null stays null, true is "1", false is "0", and numbers, arrays and objects become
            // their raw JSON text, so {"page":2,"paid":true} gives page="2", paid="1". Anything
            // else yields an empty dictionary.
            var ps = req.Params is { ValueKind: System.Text.Json.JsonValueKind.String } s
                ? SavedViews.ParseQuery(s.GetString())
                : req.Params is { ValueKind: System.Text.Json.JsonValueKind.Object } o
                    ? o.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ValueKind switch
                    { System.Text.Json.JsonValueKind.String => p.Value.GetString(), System.Text.Json.JsonValueKind.Null => null,
                      System.Text.Json.JsonValueKind.True => "1", System.Text.Json.JsonValueKind.False => "0",
                      _ => p.Value.GetRawText() })
                    : new Dictionary<string, string?>();
            var db = await rc.DbAsync();
            var v = await new SavedViews(db).SaveAsync(req.Route, req.Name, ps);
            // The :name placeholder is filled with the stored view's name, and message, template
            // and args are all returned so a client can re-render the text.
            var m = MonthlyFeesEndpoints.Msg("Saved as “:name” — it is in the Report Center under My views.", ("name", v.Name));
            return DomainJson.Data(new { view = v, message = m.message, template = m.template, args = m.args }, 201);
        });
        g.MapPost("reports/views/{id:guid}/delete", async (Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Deletion is a POST to a /delete path, and the response echoes the id with deleted =
            // true.
            await new SavedViews(db).DeleteAsync(id);
            return DomainJson.Data(new { id, deleted = true });
        });

        g.MapGet("home", async (RequestContext rc) => { var db = await rc.DbAsync(); return DomainJson.Data(await new HomeDashboard(db).BuildAsync()); });
        g.MapGet("setup", async (RequestContext rc) => { var db = await rc.DbAsync(); return DomainJson.Data(await new SetupChecklist(db).PageAsync()); });
        g.MapPost("setup/section", async (SectionRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var setup = new SetupChecklist(db);
            // The new section id is returned together with the refreshed setup page, so the
            // checklist updates without a second request.
            var id = await setup.AddSectionAsync(req.ClassId, req.Name, req.Medium, req.Shift);
            var m = MonthlyFeesEndpoints.Msg("Section created.");
            return DomainJson.Data(new { id, message = m.message, template = m.template, args = m.args, page = await setup.PageAsync() }, 201);
        });
        g.MapPost("setup/bank", async (SetupChecklist.BankInput req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var setup = new SetupChecklist(db);
            var id = await setup.SaveBankAsync(req);
            var modules = new SchoolModules(db);
            // The bank module is switched on only when it is currently off and the caller may
            // manage modules; otherwise the account is still saved and the module is left as it
            // was.
            if (!await modules.OnAsync("bank") && await new Authorizer(db).CanAsync("modules.manage"))
                await modules.SetAsync("bank", true);
            var m = MonthlyFeesEndpoints.Msg("Bank account saved — it will print on challans.");
            return DomainJson.Data(new { id, message = m.message, template = m.template, args = m.args, page = await setup.PageAsync() });
        });
    }

    // ---- helpers ----
    private static int Threshold(int? t) => Math.Max(1, Math.Min(100, t.GetValueOrDefault() == 0 ? 75 : t!.Value));
    /// <summary>
    /// Only strings of exactly 10 characters matching yyyy-MM-dd parse; null, shorter forms without
    /// zero padding, or any other layout give null.
    /// </summary>
    private static DateOnly? Date(string? v) => v?.Length == 10 && DateOnly.TryParseExact(v, "yyyy-MM-dd", En, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
    /// <summary>
    /// OpenedAt and ClosedAt are marked as UTC before wrapping, so the DateTimeOffset carries a
    /// zero offset instead of the server's local one; a null ClosedAt stays null, and non-cash
    /// totals are flattened per method.
    /// </summary>
    private static object DrawerJson(CashierService.Summary s) => new {
        id = s.Id, status = s.Status, cashier = s.Cashier, openedAt = new DateTimeOffset(DateTime.SpecifyKind(s.OpenedAt, DateTimeKind.Utc)),
        closedAt = s.ClosedAt is { } c ? new DateTimeOffset(DateTime.SpecifyKind(c, DateTimeKind.Utc)) : (DateTimeOffset?)null,
        openingFloat = s.OpeningFloat, cashReceipts = s.CashReceipts, cashIn = s.CashIn, cashRefunds = s.CashRefunds,
        cashOut = s.CashOut, expected = s.Expected, counted = s.Counted, difference = s.Difference,
        handedOverTo = s.HandedOverTo, notes = s.Notes,
        nonCash = s.NonCash.Select(n => new { method = n.Method, net = n.Net, entries = n.Entries }),
    };
}
