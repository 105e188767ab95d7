/*
 * Serves the payroll, income tax and provident fund screens as HTTP endpoints, all behind one
 * staff-device filter. Each handler opens the campus session from the request context, hands the
 * work to a domain service (Payroll, TaxAndFund or StaffDocuments) and wraps the result in
 * DomainJson.Data. Payroll edits (prepare, adjust, approve, paid) answer through ChangedAsync,
 * which reloads the whole run so the page can redraw from that one response. Tax and fund writes
 * answer with a message from MonthlyFeesEndpoints.Msg, copying its message, template and args, and
 * the three create actions return 201.
 */
using DraraRix.Core;
using DraraRix.Core.Academics;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Documents;
using DraraRix.Core.Staff;

namespace DraraRix.Server.Api;

/// <summary>
/// Payroll and taxes: the monthly payroll run with its payslips and bank sheet, income tax deposits,
/// tax certificates and the provident fund.
/// </summary>
public static class PayrollEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        // An empty prefix adds the DeviceAuth filter to every endpoint mapped on g without
        // changing any route path.
        var g = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        // ----- PAYROLL -----

        g.MapGet("payroll", async (RequestContext rc) =>
        {
            // Every handler gets its session this way; the session carries the campus, which the
            // NTN query further down reads as db.Campus.
            var db = await rc.DbAsync();
            var p = new Payroll(db);
            var runs = await p.RunsAsync();
            var now = Clock.Today();
            // The tax year is derived from the first of the current month and then passed through
            // ShownYear, and that same shown year selects the slab table, so the year label and
            // the slabs sent to the page always agree.
            var thisMonth = new DateOnly(now.Year, now.Month, 1);
            var year = IncomeTax.ShownYear(IncomeTax.TaxYear(thisMonth));
            // The current month and the two before it, newest first, as yyyy-MM strings; in
            // January the list wraps back to December and November of the previous year.
            var months = Enumerable.Range(0, 3).Select(i => Ym(thisMonth.AddMonths(-i))).ToList();
            var rules = await p.RulesAsync();
            // This is only a flag for the page to show or hide approval; it does not block any
            // endpoint here.
            bool canApprove = await new Authorizer(db).CanAsync("payroll.approve");
            // Slab rates are fractions converted to percentages for display, so a rate of 0.05m
            // goes out as ratePct 5.0.
            return DomainJson.Data(new
            {
                runs,
                months,
                rules,
                canApprove,
                taxYear = year,
                taxSlabs = IncomeTax.SlabsFor(year)
                    .Select(s => new { from = s.From, fixedAmount = s.Fixed, ratePct = (double)(s.Rate * 100m) })
                    .ToList()
            });
        });

        g.MapPost("payroll/rules", async (RulesRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var p = new Payroll(db);
            // Both shares arrive as raw strings; SaveRulesAsync does the parsing and checking.
            await p.SaveRulesAsync(req.PfEmployeePct, req.PfEmployerPct);
            var m = MonthlyFeesEndpoints.Msg("Provident fund shares saved. They apply when a payroll is prepared or refreshed.");
            // The rules are read back after saving so the response shows the stored values rather
            // than the request text.
            return DomainJson.Data(new { rules = await p.RulesAsync(), message = m.message, template = m.template, args = m.args });
        });

        g.MapPost("payroll/prepare", async (PrepareRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A blank month means today's full date; otherwise the trimmed yyyy-MM text gets "-01"
            // appended and is parsed, and text that does not parse is rejected with a 422
            // validation_failed error.
            var month = string.IsNullOrWhiteSpace(req.Month)
                ? Clock.Today()
                : SchoolDates.TryParse(req.Month.Trim() + "-01") ?? throw new DomainError("validation_failed", "Choose the month.", 422);
            var run = await new Payroll(db).PrepareAsync(month);
            return await ChangedAsync(db, run, MonthlyFeesEndpoints.Msg(
                "Payroll prepared from the staff records. Adjust unpaid days, bonuses and deductions, then approve."));
        });

        g.MapGet("payroll/{id:guid}", async (System.Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            return DomainJson.Data(await new Payroll(db).RunAsync(id));
        });

        g.MapPost("payroll/slips/{slip:guid}", async (System.Guid slip, AdjustRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var p = new Payroll(db);
            // The adjustment values stay strings here and are parsed by AdjustAsync.
            await p.AdjustAsync(slip, req.UnpaidDays, req.Bonus, req.OtherDeduction, req.Note);
            // The route carries only the payslip id, so the owning run is looked up after the
            // change to let ChangedAsync return that run.
            var runId = await db.ScalarAsync<System.Guid>("SELECT run_id FROM payslips WHERE id = @id", new { id = slip });
            return await ChangedAsync(db, runId, MonthlyFeesEndpoints.Msg("Payslip updated."));
        });

        g.MapPost("payroll/{id:guid}/approve", async (System.Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var p = new Payroll(db);
            await p.ApproveAsync(id);
            return await ChangedAsync(db, id, MonthlyFeesEndpoints.Msg(
                "Payroll approved. Payslips are now final; print them and send the bank sheet."));
        });

        g.MapPost("payroll/{id:guid}/paid", async (System.Guid id, PaidRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var p = new Payroll(db);
            // The whole body may be absent, so req is null-checked and a missing PaidOn reaches
            // StaffEndpoints.Day as null.
            await p.MarkPaidAsync(id, StaffEndpoints.Day(req?.PaidOn));
            return await ChangedAsync(db, id, MonthlyFeesEndpoints.Msg("Marked paid. Advance recoveries are applied."));
        });

        // Prints the run's payslips as frozen documents.
        g.MapPost("payroll/{id:guid}/payslips/print", async (System.Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // PayslipsAsync gives back the run and its slips; the slip ids become the document ids
            // loaded for the response.
            var printed = await new StaffDocuments(db).PayslipsAsync(id);
            var documents = await ExamsEndpoints.DocumentsAsync(db, printed.slips.Select(s => s.Id).ToList());
            return DomainJson.Data(new { run = printed.run, documents });
        });

        g.MapGet("payroll/{id:guid}/bank-sheet.csv", async (System.Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // The service supplies both the download file name and the CSV bytes.
            var (file, bytes) = await new Payroll(db).BankSheetAsync(id);
            return Results.File(bytes, "text/csv; charset=UTF-8", file);
        });

        // ----- TAXES AND THE PROVIDENT FUND -----

        g.MapGet("payroll/tax-and-fund", async (int? year, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var thisYear = IncomeTax.TaxYear(Clock.Today());
            // A requested year is kept only between 2020 and the year after the current tax year;
            // anything else or nothing falls back to the current one, so with thisYear 2025 a
            // request for 2026 is kept while 2019 or 2027 shows 2025.
            var shown = year is { } y && y >= 2020 && y <= thisYear + 1 ? y : thisYear;
            var tax = new TaxAndFund(db);
            var data = await tax.TaxYearAsync(shown);
            var certificates = await tax.CertificatesAsync(shown);
            var members = await tax.FundAsync();
            bool canApprove = await new Authorizer(db).CanAsync("payroll.approve");
            // The campus NTN is read straight from the campuses table and may be null.
            var ntn = await db.ScalarAsync<string?>("SELECT ntn FROM campuses WHERE id = @c", new { c = db.Campus });
            return DomainJson.Data(new { year = shown, thisYear, data, certificates, members, canApprove, ntn });
        });

        // A deposit is recorded and entered in the books.
        g.MapPost("payroll/tax-deposits", async (DepositRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var id = await new TaxAndFund(db).RecordDepositAsync(new TaxAndFund.DepositInput(
                req.Month, req.CprNo, req.DepositedOn, req.Amount, req.Method));
            // The deposit is already recorded by this point; the month text is read again only for
            // the message, taking at most its first seven characters plus "-01" and formatting it
            // as full month name and year in the invariant culture.
            var month = SchoolDates.TryParse((req.Month ?? "").Substring(0, Math.Min(7, (req.Month ?? "").Length)) + "-01")!.Value;
            var m = MonthlyFeesEndpoints.Msg("Deposit for :month recorded and entered in the books.",
                ("month", month.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture)));
            return DomainJson.Data(new { id, message = m.message, template = m.template, args = m.args }, 201);
        });

        // A deposit is voided with a reason; its voucher is voided with it.
        g.MapPost("payroll/tax-deposits/{id:guid}/void", async (System.Guid id, ReasonRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new TaxAndFund(db).VoidDepositAsync(id, req.Reason);
            var m = MonthlyFeesEndpoints.Msg("Deposit voided; its voucher is void too.");
            return DomainJson.Data(new { id, message = m.message, template = m.template, args = m.args });
        });

        // Certificates are printed on demand, for one member or for all of a year.
        g.MapPost("payroll/tax-certificates/{year:int}/print", async (int year, System.Guid? staff, RequestContext rc) =>
        {
            // staff binds from the query string; left out, it is passed as null to
            // TaxCertificatesAsync.
            var db = await rc.DbAsync();
            var document = await new StaffDocuments(db).TaxCertificatesAsync(year, staff);
            var documents = await ExamsEndpoints.DocumentsAsync(db, document.Select(f => f.Id).ToList());
            return DomainJson.Data(new { year, documents });
        });

        g.MapPost("payroll/fund/payout", async (PayoutRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A missing StaffId is sent as Guid.Empty, not null, leaving PayOutAsync to deal with
            // it.
            var id = await new TaxAndFund(db).PayOutAsync(req.StaffId ?? System.Guid.Empty,
                req.Amount, req.Method, req.PaidOn, req.Reason);
            var m = MonthlyFeesEndpoints.Msg("Provident fund paid out and entered in the books.");
            return DomainJson.Data(new { id, message = m.message, template = m.template, args = m.args }, 201);
        });

        g.MapPost("payroll/fund/payouts/{id:guid}/reverse", async (System.Guid id, ReasonRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new TaxAndFund(db).ReversePayoutAsync(id, req.Reason);
            var m = MonthlyFeesEndpoints.Msg("Payout reversed; the money is back in the member’s balance.");
            return DomainJson.Data(new { id, message = m.message, template = m.template, args = m.args });
        });

        g.MapPost("payroll/fund/loans", async (LoanRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // As with payouts, a missing StaffId becomes Guid.Empty; Monthly is the recovery
            // instalment taken on later payslips.
            var id = await new TaxAndFund(db).GiveLoanAsync(req.StaffId ?? System.Guid.Empty,
                req.Amount, req.Monthly, req.Method, req.GivenOn, req.Reason);
            var m = MonthlyFeesEndpoints.Msg("Fund loan given and entered in the books; it is recovered on the payslips from the next payroll.");
            return DomainJson.Data(new { id, message = m.message, template = m.template, args = m.args }, 201);
        });

        g.MapPost("payroll/fund/loans/{id:guid}/cancel", async (System.Guid id, ReasonRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new TaxAndFund(db).CancelLoanAsync(id, req.Reason);
            var m = MonthlyFeesEndpoints.Msg("Loan cancelled; its voucher is void.");
            return DomainJson.Data(new { id, message = m.message, template = m.template, args = m.args });
        });
    }

    /// <summary>
    /// The payroll page after one change: the message together with the same run and its totals,
    /// so the page needs no second fetch.
    /// </summary>
    private static async Task<IResult> ChangedAsync(CampusSession db, System.Guid runId, MonthlyFeesEndpoints.Message msg)
    {
        // A fresh Payroll rereads the run after the change so totals reflect the adjusted,
        // approved or paid state.
        var run = await new Payroll(db).RunAsync(runId);
        return DomainJson.Data(new { message = msg.message, template = msg.template, args = msg.args, run });
    }

    /// <summary>
    /// Invariant culture keeps the yyyy-MM form fixed whatever the server culture is.
    /// </summary>
    private static string Ym(DateOnly d) => d.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The provident fund shares on the payroll page, applied to the next prepared or refreshed payroll.</summary>
    public sealed record RulesRequest(string? PfEmployeePct, string? PfEmployerPct);

    public sealed record PrepareRequest(string? Month);   // "YYYY-MM"

    /// <summary>A payslip's adjustments: unpaid days, bonus, deduction, and the note shown on the payslip.</summary>
    public sealed record AdjustRequest(string? UnpaidDays, string? Bonus, string? OtherDeduction, string? Note);

    /// <summary>
    /// PaidOn is optional; the handler also tolerates no body at all.
    /// </summary>
    public sealed record PaidRequest(string? PaidOn);

    /// <summary>
    /// All fields are strings parsed by TaxAndFund; Month is also reread by the endpoint to build
    /// the confirmation message.
    /// </summary>
    public sealed record DepositRequest(string? Month, string? CprNo, string? DepositedOn, string? Amount, string? Method);

    /// <summary>Why a deposit, a payout or a loan is being voided, reversed or cancelled.</summary>
    public sealed record ReasonRequest(string? Reason);

    /// <summary>A provident fund payout to a member.</summary>
    public sealed record PayoutRequest(System.Guid? StaffId, string? Amount, string? Method, string? PaidOn, string? Reason);

    /// <summary>A provident fund loan to a member, recovered monthly on the payslips.</summary>
    public sealed record LoanRequest(System.Guid? StaffId, string? Amount, string? Monthly, string? Method, string? GivenOn, string? Reason);
}
