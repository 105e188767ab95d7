/*
 * Maps the staff routes for bank statement reconciliation, online payment records and the
 * defaulters report, all in one group behind a device filter. Each handler opens the database from
 * the request context, hands the work to a Core service and shapes the result for DomainJson.Data.
 * The routes that change a statement (upload, confirm, ignore, assign) read the review again
 * afterwards, so the response shows the statement's state after the change. ReviewJson and
 * StatementJson give every such route the same shape. Money goes out as text through Money.Text,
 * and dates go out as ISO strings.
 */
using System.Globalization;
using System.Text;
using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Fees;
using DraraRix.Core.Reports;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace DraraRix.Server.Api;

public static class BankEndpoints
{
    static string M(decimal v) => Money.Text(v);
    /// <summary>
    /// The nullable overload passes null through rather than formatting it as zero.
    /// </summary>
    static string? M(decimal? v) => v is decimal x ? Money.Text(x) : null;
    /// <summary>
    /// The format uses the invariant culture, so the output is the same whatever the server locale;
    /// null stays null.
    /// </summary>
    static string? D(DateOnly? d) => d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// SpecifyKind only relabels the value as UTC and does not convert it, so 10:00 stored with any
    /// Kind goes out as 10:00+00:00.
    /// </summary>
    static DateTimeOffset? Utc(DateTime? t) => t is DateTime d ? new DateTimeOffset(DateTime.SpecifyKind(d, DateTimeKind.Utc)) : null;

    public static void Map(RouteGroupBuilder api)
    {
        // The empty prefix adds no path segment, but every route mapped on m below gets the
        // DeviceAuth filter with "staff_device".
        var m = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        // ── Bank reconciliation ─────────────────────────────────────
        m.MapGet("bank", async (HttpContext http, RequestContext rc) =>
        {
            var s = await rc.DbAsync();
            // Search text and paging both come from the query string.
            var r = await new BankReconciliation(s).IndexAsync(ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request));
            // The summaries are looked up by each listed row's id, so Summaries must hold an entry
            // for every row on the page.
            var page = r.List.Map(row => StatementJson(row, r.Summaries[row.id]));
            return DomainJson.Data(new
            {
                accounts = r.Accounts.Select(a => new { id = a.id, bank_name = a.bank_name, account_no = a.account_no, is_default = a.is_default }),
                statements = page,
                statement_rows = page.Items,
                open = new { count = r.Open.N, amount = M(r.Open.Amount) },
            });
        });

        // Upload a statement. Posted as multipart/form-data (the `statement` or `file` part carries the bytes);
        // JSON {filename, content_base64} or {filename, csv} is accepted as well.
        m.MapPost("bank", async (HttpContext http, RequestContext rc) =>
        {
            // account stays null unless a parseable GUID arrives.
            string? name; byte[]? content; Guid? account = null;
            if (http.Request.HasFormContentType)
            {
                var form = await http.Request.ReadFormAsync();
                // The "statement" part is used when present; "file" is the fallback.
                var file = form.Files.GetFile("statement") ?? form.Files.GetFile("file");
                name = file?.FileName;
                // A bank_account_id that does not parse is ignored and leaves account null, not an
                // error.
                if (Guid.TryParse(form["bank_account_id"].ToString(), out var fa)) account = fa;
                if (file == null) content = null;
                else
                {
                    // 10485760 bytes is 10 × 1024 × 1024, the 10240 kilobytes named in the
                    // message.
                    if (file.Length > 10485760L)
                        throw new DomainError("validation_failed", "The statement field must not be greater than 10240 kilobytes.");
                    // The whole file is buffered in memory; the size check above bounds this for
                    // form uploads.
                    using var ms = new MemoryStream();
                    await file.CopyToAsync(ms);
                    content = ms.ToArray();
                }
            }
            else
            {
                // A JSON body of null becomes an all-null request, so UploadAsync decides how to
                // report the missing content.
                var req = await http.Request.ReadFromJsonAsync<UploadRequest>(DomainJson.Options) ?? new UploadRequest(null, null, null);
                name = req.Filename;
                account = req.BankAccountId;
                // content_base64 takes precedence over csv, and csv text is stored as UTF-8 bytes.
                // When both are empty, content is null. Invalid base64 is reported with the same
                // "required" message as missing content.
                try { content = !string.IsNullOrEmpty(req.ContentBase64) ? Convert.FromBase64String(req.ContentBase64!) : (!string.IsNullOrEmpty(req.Csv) ? Encoding.UTF8.GetBytes(req.Csv!) : null); }
                catch (FormatException) { throw new DomainError("validation_failed", "The statement field is required."); }
            }
            var s = await rc.DbAsync();
            var bank = new BankReconciliation(s);
            // UploadAsync returns the new statement's id, which is reviewed at once so the 201
            // response carries its lines.
            var id = await bank.UploadAsync(name, content, account);
            var r = await bank.ReviewAsync(id);
            return DomainJson.Data(ReviewJson(r), 201);
        });

        m.MapGet("bank/practice.csv", async (RequestContext rc) =>
        {
            var s = await rc.DbAsync();
            var csv = await new BankReconciliation(s).PracticeCsvAsync();
            // UTF8Encoding(false) writes no byte-order mark. The bytes are served as a download
            // named practice-bank-statement.csv.
            return Results.File(new UTF8Encoding(false).GetBytes(csv), "text/csv; charset=utf-8", "practice-bank-statement.csv");
        });

        m.MapGet("bank/{id:guid}", async (Guid id, HttpContext http, string? tab, RequestContext rc) =>
        {
            // Paging applies only when page or per_page is in the query. Otherwise null is passed
            // and ReviewAsync receives no page request.
            bool paged = http.Request.Query.ContainsKey("page") || http.Request.Query.ContainsKey("per_page");
            var s = await rc.DbAsync();
            var r = await new BankReconciliation(s).ReviewAsync(id, ListQuery.Search(http.Request), tab,  paged ? ListQuery.PageRequest(http.Request) : null);
            return DomainJson.Data(ReviewJson(r), 200);
        });

        // Confirm the chosen ready lines. Partial success — per-line failures come back with their lines.
        m.MapPost("bank/{id:guid}/confirm", async (Guid id, ConfirmLinesRequest req, RequestContext rc) =>
        {
            // The array must hold 1 to 2000 ids inclusive. Null, empty and oversized arrays all
            // give the same validation message.
            if (req.Lines == null || req.Lines.Length is < 1 or > 2000)
                throw new DomainError("validation_failed", "The lines field is required.");
            var s = await rc.DbAsync();
            var bank = new BankReconciliation(s);
            var done = await bank.ConfirmAsync(id, req.Lines);
            // "#,0" rounds to whole rupees with group separators, so 12500.75 shows as "12,501".
            var msgs = new List<Api.MonthlyFeesEndpoints.Message> { MonthlyFeesEndpoints.Msg(":n deposit(s) recorded — Rs :amount. Receipts are dated the deposit date.",
                ("n", done.Count), ("amount", done.Amount.ToString("#,0", CultureInfo.InvariantCulture))) };
            // The failure message is added only when at least one line failed.
            if (done.Failed.Count > 0) msgs.Add(MonthlyFeesEndpoints.Msg(":n could not be recorded; see the notes on those lines.", ("n", done.Failed.Count)));
            // The review is read after confirming so that the returned lines show their new
            // statuses.
            var r = await bank.ReviewAsync(id);
            return DomainJson.Data(new
            {
                confirmed = done.Count,
                amount = M(done.Amount),
                failed = done.Failed.Select(f => new { line = f.Line, message = f.Message }),
                message = string.Join(" ", msgs.Select(p => p.message)),
                messages = msgs,
                review = ReviewJson(r),
            });
        });

        m.MapPost("bank/{id:guid}/lines/{line:guid}/ignore", async (Guid id, Guid line, RequestContext rc) =>
        {
            var s = await rc.DbAsync();
            var bank = new BankReconciliation(s);
            // The line is ignored first, then the review is re-read so the response reflects it.
            await bank.IgnoreAsync(id, line);
            var r = await bank.ReviewAsync(id);
            return DomainJson.Data(ReviewJson(r));
        });

        m.MapPost("bank/{id:guid}/lines/{line:guid}/assign", async (Guid id, Guid line, AssignRequest req, RequestContext rc) =>
        {
            var s = await rc.DbAsync();
            var bank = new BankReconciliation(s);
            // AssignAsync runs before the review is read, so the assigned line appears in the
            // returned review.
            await bank.AssignAsync(id, line, req.ChallanNo);
            var msg = MonthlyFeesEndpoints.Msg("Line matched — review and confirm it.");
            var r = await bank.ReviewAsync(id);
            return DomainJson.Data(new { message = msg.message, template = msg.template, args = msg.args, review = ReviewJson(r) });
        });

        // ── Online payments ─────────────────────────────────────────
        m.MapGet("fees/online", async (HttpContext http, int? days, RequestContext rc) =>
        {
            // The window defaults to 30 days when days is absent.
            var db = await rc.DbAsync(); var r = await new OnlinePayments(db).PageAsync(days ?? 30, ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request));
            var page = r.List.Map(x => new
            {
                id = x.id, created_at = Utc(x.created_at), student_id = x.student_id, full_name = x.full_name,
                admission_no = x.admission_no, whole_family = x.whole_family, parent = x.parent, provider = x.provider,
                provider_label = OnlinePayments.Labels.GetValueOrDefault(x.provider, x.provider),
                txn_ref = x.txn_ref, provider_txn = x.provider_txn, status = x.status,
                response_message = x.response_message, paid_at = Utc(x.paid_at), payment_id = x.payment_id,
                receipt_no = x.receipt_no, amount = M(x.amount), can_settle = x.status == "paid" && x.payment_id == null,
            });
            return DomainJson.Data(new
            {
                records = page,
                list = page.Items,
                providers = OnlinePayments.Labels,
                totals = new { received = M(r.Totals.Received), paid = r.Totals.Paid, waiting = r.Totals.Waiting, declined = r.Totals.Declined },
                can_settle = await new Authorizer(db).CanAsync("settings.manage"),
            });
        });

        // Settle any waiting paid instructions.
        m.MapPost("fees/online/settle", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // The response returns the settlement result's receipts and errors as they come back.
            var r = await new OnlinePayments(db).SettleWaitingAsync();
            return DomainJson.Data(new { receipts = r.Receipts, errors = r.Errors });
        });

        // ── Defaulters report ───────────────────────────────────────
        m.MapGet("reports/defaulters", async (HttpContext http, string? as_of, bool? family, Guid? section, RequestContext rc) =>
        {
            // A missing as_of, or one not in yyyy-MM-dd form, falls back to Clock.Today().
            var asOf = DateOnly.TryParseExact(as_of, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : Clock.Today();
            var s = await rc.DbAsync();
            // family == true maps an absent flag to false.
            var r = await new DefaultersReport(s).RunAsync(asOf, family == true, section,  ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request));
            var rows = r.List.Map(Row);
            return DomainJson.Data(new
            {
                as_of = D(r.AsOf), by_family = r.ByFamily, campus = r.Campus, count = r.Count,
                buckets = r.Buckets,
                totals = r.Totals.ToDictionary(k => k.Key, k => M(k.Value)),
                records = rows,
                list = r.Rows.Select(Row),
            });
        });
    }

    /// <summary>
    /// summary is keyed by status string, and each total becomes a count plus an amount as money
    /// text.
    /// </summary>
    static object StatementJson(BankReconciliation.StatementRow s, IReadOnlyDictionary<string, BankReconciliation.StatusTotal> summary) => new
    {
        id = s.id, filename = s.filename, bank_account_id = s.bank_account_id, bank_name = s.bank_name, account_no = s.account_no,
        period_from = D(s.period_from), period_to = D(s.period_to), created_at = Utc(s.created_at), by = s.by,
        summary = summary.ToDictionary(k => k.Key, k => new { count = k.Value.N, amount = M(k.Value.Amount) }),
    };

    // Shared by every route that returns a statement's review.
    static object ReviewJson(BankReconciliation.Review r)
    {
        // Each line carries its money, its dates and its challan/student links, plus the action
        // flags below.
        var page = r.List.Map(x => new {
            id = x.id, txn_date = D(x.txn_date), description = x.description, amount = M(x.amount), expected = M(x.expected),
            reference = x.reference, status = x.status, note = x.note, student_id = x.student_id, full_name = x.full_name,
            admission_no = x.admission_no, challan_no = x.challan_no, challan_id = x.challan_id, due_on = D(x.due_on),
            receipt_no = x.receipt_no, line_no = x.line_no, payment_id = x.payment_id,
            // The actions Core takes on a line: confirming a matched one, ignoring or assigning any not yet recorded.
            can_confirm = BankReconciliation.Confirmable.Contains(x.status),
            can_ignore = x.status != "confirmed", can_assign = x.status != "confirmed" });
        // The ready lines go out apart from the page, with only id and amount.
        return new { statement = StatementJson(r.Statement, r.Summary), records = page, list = page.Items,
            ready = r.Ready.Select(x => new { id = x.id, amount = M(x.amount) }) };
    }

    /// <summary>
    /// Names a defaulter row's name and ref_, but not its money, which goes out through M. Each
    /// bucket keeps its key and gets its amount as text. ref is a C# keyword, hence ref_.
    /// </summary>
    internal static object Row(DefaultersReport.Row x) => new
    {
        name = x.Name, ref_ = x.Ref, students = x.Students, section = x.Section, level = x.Level,
        buckets = x.Buckets.ToDictionary(k => k.Key, k => M(k.Value)),
        overdue = M(x.Overdue), advance = M(x.Advance), net = M(x.Net),
        oldest_days = x.OldestDays, months = x.Months, student_id = x.StudentId,
    };

    /// <summary>
    /// The JSON form of a statement upload, read with DomainJson.Options; BankAccountId may be left
    /// out.
    /// </summary>
    public sealed record UploadRequest(string? Filename, string? ContentBase64, string? Csv,
        Guid? BankAccountId = null);
    /// <summary>
    /// The body of the confirm route, holding the ids of the lines to confirm.
    /// </summary>
    public sealed record ConfirmLinesRequest(Guid[] Lines);
    /// <summary>
    /// The body of the assign route, holding the challan number passed to AssignAsync.
    /// </summary>
    public sealed record AssignRequest(string ChallanNo);
}
