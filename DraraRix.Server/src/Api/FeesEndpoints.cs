/*
 * Serves the fee desk's HTTP API: student search and account views, posting payments and refunds,
 * bank challans, print logging, fetching stored documents, cashier drawers, late fees, extra
 * charges and fee statements. Every route sits in one group behind the DeviceAuth("staff_device")
 * filter, and each handler gets a CampusSession from RequestContext.DbAsync, checks the request's
 * strings and hands the work to a Core service. Payments, refunds and challan confirmations need
 * an Idempotency-Key header, read by Key. They answer through PostedAsync, which shapes the
 * payment with PaymentJsonAsync and returns 201, or 200 when the service reports a replay. Amounts
 * leave as strings via M and dates as yyyy-MM-dd via D.
 */
using System.Text.Json;
using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Fees;
using DraraRix.Core.Students;

namespace DraraRix.Server.Api;

/// <summary>
/// Holds no state: every handler builds its services fresh around the session for its own request.
/// </summary>
public static class FeesEndpoints
{
    /// <summary>
    /// Amounts go out as text from Money.Text, so clients receive strings, never JSON numbers.
    /// </summary>
    static string M(decimal v) => Money.Text(v);
    /// <summary>
    /// The nullable overload keeps a missing amount as JSON null instead of showing it as zero.
    /// </summary>
    static string? M(decimal? v) => v == null ? null : Money.Text(v.Value);
    /// <summary>
    /// Uses the invariant culture so the server's regional settings can't change the digits or
    /// calendar of the yyyy-MM-dd text.
    /// </summary>
    static string D(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts 1 to 12 digits with an optional 1 or 2 decimal places, and no sign, separator or
    /// exponent. For example "0" and "12.5" pass, while "-5", ".5", "12.345" and "1,000" fail.
    /// Because zero passes, any rule that an amount must be positive is left to the services.
    /// </summary>
    static bool IsAmount(string? v) => v != null && System.Text.RegularExpressions.Regex.IsMatch(v, @"^\d{1,12}(\.\d{1,2})?$");

    /// <summary>
    /// Blank or null input becomes null; anything else is trimmed and cut to max characters. For
    /// example "  HP  " becomes "HP", and a 130-character printer name with max 120 keeps its first
    /// 120.
    /// </summary>
    static string? Trim(string? v, int max) => string.IsNullOrWhiteSpace(v) ? null : (v.Trim().Length <= max ? v.Trim() : v.Trim()[..max]);

    /// <summary>
    /// A missing header gives an empty string, which fails the GUID parse and raises a 400 before
    /// any service runs. The parsed key goes to the service, so a repeated submission with the same
    /// key is recognised as a replay rather than a second write.
    /// </summary>
    static Guid Key(Microsoft.AspNetCore.Http.HttpContext http)
    {
        if (!Guid.TryParse(http.Request.Headers["Idempotency-Key"].ToString(), out var key))
            throw new DomainError("idempotency_key_required", "Send an Idempotency-Key header (a UUID created when the form opened).", 400);
        return key;
    }

    // A successful post is 201 Created; replaying the same key is 200 and says Idempotent-Replayed: true,
    // so the client never has to parse the body to know the write did not happen twice.
    static async Task<IResult> PostedAsync(Microsoft.AspNetCore.Http.HttpContext http, CampusSession db, PostedPayment posted)
    {
        // The header is always set, to "true" or "false", so clients can rely on it being present.
        http.Response.Headers["Idempotent-Replayed"] = posted.Replayed ? "true" : "false";
        // The snapshot id from the posting is passed along so PaymentJsonAsync skips its own
        // lookup; the GET route passes null instead.
        var body = await PaymentJsonAsync(db, posted.Payment, posted.SnapshotId);
        // The body repeats the replay flag, alongside the header and the status code.
        body["replayed"] = posted.Replayed;
        return ApiResults.Data(body, posted.Replayed ? 200 : 201);
    }

    /// <summary>
    /// Builds the payment body shared by the POST routes and GET payments/{id}. It returns a
    /// mutable dictionary so PostedAsync can add "replayed" afterwards.
    /// </summary>
    static async Task<Dictionary<string, object?>> PaymentJsonAsync(CampusSession db, PaymentRow p, Guid? snapshotId)
    {
        // When the caller does not know the receipt's snapshot, the payment service looks it up.
        snapshotId ??= await new PaymentService(db).ReceiptSnapshotAsync(p.id);

        // Lists how the payment was spread over students and charges. fee_charge_id may be null,
        // and such a row still appears in the list.
        var allocations = await db.QueryAsync<Alloc>(
            "SELECT student_id, fee_charge_id, amount, kind FROM payment_allocations WHERE payment_id = @p", new { p = p.id });
        // posted_at is tagged as UTC before conversion, so the offset is zero instead of the
        // server's local offset. document_url and print_url are always null here, and saved is
        // always true.
        return new()
        {
            ["id"] = p.id, ["receipt_no"] = p.receipt_no, ["kind"] = p.kind, ["method"] = p.method,
            ["amount"] = M(p.amount), ["posting_date"] = D(p.posting_date), ["posted_at"] = new DateTimeOffset(DateTime.SpecifyKind(p.posted_at, DateTimeKind.Utc)),
            ["student_id"] = p.student_id, ["related_payment_id"] = p.related_payment_id,
            ["allocations"] = allocations.Select(a => new { student_id = a.student_id, fee_charge_id = a.fee_charge_id, amount = M(a.amount), kind = a.kind }).ToList(),
            ["snapshot_id"] = snapshotId, ["document_url"] = null, ["print_url"] = null,
            ["saved"] = true,
        };
    }

    /// <summary>
    /// Row shape for the eight most recent payments on the account view.
    /// </summary>
    private sealed record Recent(Guid id, string receipt_no, string kind, string method, decimal amount, DateOnly posting_date, DateTime posted_at);
    /// <summary>
    /// Row shape for one active sibling in the account view's family list.
    /// </summary>
    private sealed record SiblingRow(Guid id, string admission_no, string full_name);

    /// <summary>
    /// Routes are added to an empty-prefix group under the caller's api group, so every path below
    /// is relative to that group.
    /// </summary>
    public static void Map(RouteGroupBuilder api)
    {
        // Every route here needs a registered staff device.
        var g = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        // q comes from the query string. After the students.view check, a blank query or one over
        // 80 characters is rejected with 422, and at most 20 matches are returned.
        g.MapGet("students/search", async (string q, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("students.view");
            if (string.IsNullOrWhiteSpace(q) || q.Length > 80)
                throw new DomainError("validation_failed", "Type a name, admission number, roll number, family code or phone.", 422);
            var hits = await new StudentSearch(db).SearchAsync(q, 20);
            return ApiResults.Data(hits.Select(h => new
            {
                h.Id, admission_no = h.AdmissionNo, name = h.Name, name_ur = h.NameUr, father_name = h.FatherName,
                @class = h.Class, roll_no = h.RollNo, family_code = h.FamilyCode, family_id = h.FamilyId, status = h.Status,
                has_photo = h.HasPhoto, outstanding = M(h.Outstanding), payable = M(h.Payable), match = h.Match,
            }));
        });

        // The fees.view check happens inside AccountAsync, not here.
        g.MapGet("students/{id:guid}/account", async (Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            return ApiResults.Data(await AccountAsync(db, id));
        });

        // Accepts either a single payment (StudentId plus Amount, optionally for the whole family)
        // or a Split across several children. The header is read before the body is checked, so a
        // missing key fails with 400 even when the body is also invalid.
        g.MapPost("payments", async (HttpContext http, PayRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var key = Key(http);
            var service = new PaymentService(db);

            // A non-empty Split takes over, and StudentId, Amount and WholeFamily are then
            // ignored.
            if (req.Split != null && req.Split.Count > 0)
            {
                // One bad value rejects the whole split; nothing is posted partly.
                if (req.Split.Values.Any(v => !IsAmount(v))) throw new DomainError("validation_failed", "Enter an amount for each child.", 422);
                // The total is the sum of the split values and the payment is filed under the
                // first student enumerated. For example, a split of A "1500" and B "500.50" posts
                // 2000.50 with A as the student. Method defaults to cash.
                return await PostedAsync(http, db, await service.PostAsync(new PostPayment(key, req.Split.Keys.First(), req.Split.Sum(p => Money.Of(p.Value)), req.Method ?? "cash",
                    Split: req.Split.ToDictionary(p => p.Key, p => Money.Of(p.Value)), Reference: req.Reference, PayerName: req.PayerName)));
            }
            // The single-payment path needs both a valid amount and a student; WholeFamily
            // defaults to false.
            if (!IsAmount(req.Amount) || req.StudentId is not { } studentId)
                throw new DomainError("validation_failed", "Choose the student and enter the amount.", 422);
            return await PostedAsync(http, db, await service.PostAsync(new PostPayment(
                key, studentId, Money.Of(req.Amount!), req.Method ?? "cash", req.WholeFamily ?? false,
                Reference: req.Reference, PayerName: req.PayerName)));
        });

        // The lookup is limited to the session's campus, and one message covers both a missing
        // payment and one on another campus. A null snapshot id makes PaymentJsonAsync find the
        // receipt snapshot itself.
        g.MapGet("payments/{id:guid}", async (Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("fees.view");
            var p = await db.FirstOrDefaultAsync<PaymentRow>("SELECT * FROM payments WHERE id = @id AND campus_id = @c", new { id, c = db.Campus })
                ?? throw DomainError.NotFound("That record was not found, or you cannot see it.");
            return ApiResults.Data(await PaymentJsonAsync(db, p, null));
        });

        // The key is read first, before the body is checked or a session is opened. Kind must be
        // null, "refund" or "reversal", and null becomes "refund". The reason must be non-blank
        // and at most 500 characters. The session's user is passed as the one making the refund.
        g.MapPost("payments/{id:guid}/refunds", async (HttpContext http, Guid id, RefundRequest req, RequestContext rc) =>
        {
            var key = Key(http);
            if (!IsAmount(req.Amount) || string.IsNullOrWhiteSpace(req.Reason) || req.Reason.Length > 500
                || (req.Kind != null && req.Kind != "refund" && req.Kind != "reversal"))
                throw new DomainError("validation_failed", "Enter the amount and the reason.", 422);
            var db = await rc.DbAsync();
            return await PostedAsync(http, db, await new RefundService(db).RefundAsync(id, Money.Of(req.Amount), req.Reason, key, req.Kind ?? "refund", db.UserId));
        });

        // Every print is recorded. A second successful print of the same snapshot is a reprint: it needs
        // its own permission and is written to the audit log.
        g.MapPost("documents/{snapshot:guid}/prints", async (Guid snapshot, PrintRequest req, RequestContext rc) =>
        {
            // Needs at least one copy name, and an outcome of exactly "sent" or "failed".
            if (req.Copies is not { Length: > 0 } || req.Outcome is not ("sent" or "failed"))
                throw new DomainError("validation_failed", "Say which copies were printed and whether it worked.", 422);
            var db = await rc.DbAsync();
            // When no row matches, the tuple comes back as its default with id Guid.Empty, which
            // the next line treats as not found. The query is limited to the session's campus.
            var doc = await db.FirstOrDefaultAsync<(Guid id, string subject_type, Guid subject_id)>(
                "SELECT id, subject_type, subject_id FROM document_snapshots WHERE id = @id AND campus_id = @c", new { id = snapshot, c = db.Campus });
            if (doc.id == Guid.Empty) throw DomainError.NotFound("That document was not found.");

            // Only an earlier print with outcome "sent" makes this a reprint. So a failed first
            // attempt followed by a retry counts as a first print, and needs no reprint
            // permission.
            var reprint = await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM document_prints WHERE snapshot_id = @id AND outcome = 'sent')", new { id = snapshot });
            if (reprint) await new Authorizer(db).RequireAsync("receipts.reprint");

            // Writes the print row and, for a reprint, its audit entry inside one transaction
            // call.
            var id = await db.InTransactionAsync(async () =>
            {
                // Copies are serialised to JSON and cast to jsonb. Printer and workstation are cut
                // to 120 characters and the error text to 500, and blank values are stored as
                // null. is_reprint is recorded even when this attempt's outcome is "failed".
                var pid = await db.ScalarAsync<Guid>(
                    "INSERT INTO document_prints (tenant_id, snapshot_id, copies, is_reprint, outcome, printer, workstation, error, printed_by, created_at)\n" +
                    "VALUES (@t, @s, @c::jsonb, @r, @o, @p, @w, @e, @u, now()) RETURNING id",
                    new { t = db.Tenant, s = snapshot, c = JsonSerializer.Serialize(req.Copies), r = reprint, o = req.Outcome,
                          p = Trim(req.Printer, 120), w = Trim(req.Workstation, 120), e = Trim(req.Error, 500), u = db.UserId });
                if (reprint) await new Audit(db).RecordAsync("document.reprinted", doc.subject_type, doc.subject_id, null, new { copies = req.Copies });
                return pid;
            });
            // Returns the new print row's id with the reprint flag, so the client knows whether
            // the audit path was taken.
            return ApiResults.Data(new { id, reprint }, 201);
        });

        // A document is a snapshot, composed once at issue and returned untouched: nothing is recomputed here.
        g.MapGet("documents/{snapshot:guid}", async (Guid snapshot, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // The jsonb columns are cast to text so they can be read as strings and parsed below.
            // The query is limited to the session's campus.
            var doc = await db.FirstOrDefaultAsync<(Guid id, string kind, string subject_type, Guid subject_id, string layout, string data, string branding, DateTime created_at, string sha256)>(
                "SELECT id, kind, subject_type, subject_id, layout::text, data::text, branding::text, created_at, sha256 FROM document_snapshots WHERE id = @id AND campus_id = @c",
                new { id = snapshot, c = db.Campus });
            if (doc.id == Guid.Empty) throw DomainError.NotFound("That document was not found.");
            // The permission depends on the document kind. salary_tax_certificate is caught by the
            // payroll branch before the general _certificate rule. In the final fallback, date
            // sheets and admit cards need timetable.view, while student cards, admission forms and
            // other kinds ending in _certificate need students.view. Every kind not named anywhere
            // needs fees.view.
            var auth = new Authorizer(db);
            if (doc.kind == "result_card")
            {
                // Result cards open for any one of three academic permissions, not for all three
                // together.
                if (!await auth.CanAsync("reports.academic") && !await auth.CanAsync("results.approve") && !await auth.CanAsync("marks.enter"))
                    throw new DomainError("forbidden", "You do not have permission to see result cards.", 403);
            }
            else if (doc.kind == "gazette")
            {
                // The gazette needs either permission, not both.
                if (!await auth.CanAsync("reports.academic") && !await auth.CanAsync("results.publish"))
                    throw new DomainError("forbidden", "You do not have permission to see the result gazette.", 403);
            }
            else if (doc.kind is "payslip" or "salary_tax_certificate") await auth.RequireAsync("payroll.run");
            else if (doc.kind == "staff_attendance") await auth.RequireAsync("staff.attendance");
            else if (doc.kind is "voucher" or "accounts_book" or "accounts_statement" or "fixed_assets") await auth.RequireAsync("accounts.view");
            else if (doc.kind == "transport_route") await auth.RequireAsync("transport.manage");
            else if (doc.kind == "collection_report")
            {
                // Every collection report needs reports.export. One whose stored data text holds
                // an "entries" array, in either of the two spacings tested, also needs
                // reports.finance.counter.
                await auth.RequireAsync("reports.export");
                if (doc.data.Contains("\"entries\": [", StringComparison.Ordinal) || doc.data.Contains("\"entries\":[", StringComparison.Ordinal))
                    await auth.RequireAsync("reports.finance.counter");
            }
            else await auth.RequireAsync(doc.kind is "date_sheet" or "admit_card" ? "timetable.view"
                : doc.kind is "student_card" or "admission_form" || doc.kind.EndsWith("_certificate", StringComparison.Ordinal) ? "students.view" : "fees.view");
            // The data is parsed once, used here to find the verify link and then returned as
            // parsed JSON.
            var data = JsonDocument.Parse(doc.data).RootElement;
            // For student cards the verify link is built from the document id and the data's
            // card_code, with an empty string when that is missing or null. For other kinds it is
            // the data's verify_url, but only when the data is an object and verify_url is a
            // string; otherwise it is null.
            var verify = doc.kind == "student_card" ? DraraRix.Core.Documents.PublicLinks.Card(doc.id, data.TryGetProperty("card_code", out var code) ? code.GetString() ?? "" : "")
                : data.ValueKind == JsonValueKind.Object && data.TryGetProperty("verify_url", out var url) && url.ValueKind == JsonValueKind.String ? url.GetString() : null;
            // layout and branding are returned as parsed JSON rather than escaped strings, and
            // created_at is tagged as UTC like posted_at above.
            return ApiResults.Data(new { id = doc.id, kind = doc.kind, subject_type = doc.subject_type, subject_id = doc.subject_id,
                created_at = new DateTimeOffset(DateTime.SpecifyKind(doc.created_at, DateTimeKind.Utc)), sha256 = doc.sha256,
                layout = JsonDocument.Parse(doc.layout).RootElement, data,
                branding = JsonDocument.Parse(doc.branding).RootElement, verify_url = verify });
        });

        // A challan is a bank slip the family pays at the bank counter; it stays unpaid until the deposit is confirmed.
        g.MapPost("challans", async (ChallanRequest req, RequestContext rc) =>
        {
            // Both dates must parse with the invariant culture, and valid_until may equal due_on
            // but not fall before it. For example, due on the 10th and valid until the 5th is
            // rejected. A late fee is optional, but when given it must pass IsAmount.
            if (req.StudentId is null || !DateOnly.TryParse(req.DueOn, System.Globalization.CultureInfo.InvariantCulture, out var due)
                || !DateOnly.TryParse(req.ValidUntil, System.Globalization.CultureInfo.InvariantCulture, out var valid) || valid < due
                || (req.LateFee != null && !IsAmount(req.LateFee)))
                throw new DomainError("validation_failed", "Choose the student, the due date and the last date the bank may accept the challan.", 422);
            var db = await rc.DbAsync();
            // ForFamily defaults to false. The charge ids and the bank account are passed to the
            // service as sent.
            var c = await new ChallanService(db).IssueAsync(req.StudentId.Value, due, valid, req.ChargeIds,
                req.BankAccountId, Money.Of(req.LateFee), req.ForFamily.GetValueOrDefault());
            // Answers 201 with the challan's number, amount due, status and snapshot id, so the
            // client can fetch the printable document next.
            return ApiResults.Data(new { c.id, c.challan_no, amount_due = M(c.amount_due), c.status, c.snapshot_id, c.family_id }, 201);
        });

        // Confirming a deposit posts a payment, so it shares the idempotency key and replay answer
        // of the payments route.
        g.MapPost("challans/{id:guid}/confirm", async (HttpContext http, Guid id, ConfirmRequest req, RequestContext rc) =>
        {
            var key = Key(http);
            // Needs a valid amount, a deposit date that parses, and a bank reference that is
            // non-blank and at most 60 characters.
            if (!IsAmount(req.Amount) || !DateOnly.TryParse(req.DepositDate, System.Globalization.CultureInfo.InvariantCulture, out var date) || string.IsNullOrWhiteSpace(req.BankReference) || req.BankReference.Length > 60)
                throw new DomainError("validation_failed", "Enter the deposited amount, the deposit date and the bank's reference.", 422);
            var db = await rc.DbAsync();
            return await PostedAsync(http, db, await new ChallanService(db).ConfirmAsync(id, Money.Of(req.Amount), date, req.BankReference, key));
        });

        // Takes no idempotency key. A null reason is passed as an empty string, and the service
        // decides whether that is allowed.
        g.MapPost("challans/{id:guid}/cancel", async (Guid id, CancelRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new ChallanService(db).CancelAsync(id, req.Reason ?? "");
            // Reports "cancelled" whenever the service returns without throwing.
            return ApiResults.Data(new { id, status = "cancelled" });
        });

        // The desk's drawer: the session that is open now, if any.
        g.MapGet("cashier/current", async (RequestContext rc) =>
        {
            // Needs fees.collect. The data is null when no drawer is open.
            var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("fees.collect");
            var cashier = new CashierService(db);
            var current = await cashier.CurrentAsync();
            return ApiResults.Data(current is null ? null : DrawerJson(await cashier.SummaryAsync(current)));
        });

        // The last closed drawer, with the users it may be handed over to.
        g.MapGet("cashier/closing", async (RequestContext rc) =>
        {
            // Returns the summary of the last closed drawer, or null if there is none, together
            // with the users HandoverAsync lists.
            var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("fees.collect");
            var cashier = new CashierService(db);
            var closed = await cashier.LastClosedAsync();
            return ApiResults.Data(new
            {
                drawer = closed is null ? null : DrawerJson(await cashier.SummaryAsync(closed)),
                users = (await cashier.HandoverAsync()).Select(u => new { id = u.Id, name = u.Name })
            });
        });

        g.MapPost("cashier/open", async (DrawerOpen req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var cashier = new CashierService(db);
            // A missing or invalid opening float opens the drawer at zero rather than failing. For
            // example "-100" or "abc" becomes 0.
            var opened = await cashier.OpenAsync(Money.Of(IsAmount(req.OpeningFloat) ? req.OpeningFloat : "0"));
            return ApiResults.Data(DrawerJson(await cashier.SummaryAsync(opened)), 201);
        });

        g.MapPost("cashier/close", async (DrawerClose req, RequestContext rc) =>
        {
            // The counted cash is the only required field when closing.
            if (!IsAmount(req.Counted))
                throw new DomainError("validation_failed", "Enter the cash counted in the drawer.", 422);
            var db = await rc.DbAsync();
            // Keys that are not integers are dropped without error. For example
            // {"500":3,"coin":4,"100":2} becomes {500:3,100:2}. A null map stays null.
            var denominations = req.Denominations?.Where(d => int.TryParse(d.Key, out _))
                .ToDictionary(d => int.Parse(d.Key, System.Globalization.CultureInfo.InvariantCulture), d => d.Value);
            // HandedOverTo and Notes are passed to the service as sent.
            var summary = await new CashierService(db).CloseAsync(Money.Of(req.Counted), req.HandedOverTo, req.Notes, denominations);
            return ApiResults.Data(DrawerJson(summary));
        });

        // Late fees: the rule, a preview of what today's run would add, and the run itself.
        g.MapGet("fees/late", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var late = new LateFees(db);
            var rule = await late.RuleAsync();
            // The preview and the apply route both use Clock.Today, so the preview shows what an
            // apply run on the same day would add.
            var today = Clock.Today();
            var plan = await late.PreviewAsync(today);
            // Returns the saved rule, the allowed modes, today's plan (students affected, new
            // charges, grown charges and the total) and the late fee applied on challans.
            return ApiResults.Data(new
            {
                rule = new { mode = rule.Mode, amount = M(rule.Amount), cap = M(rule.Cap), grace = rule.Grace },
                modes = LateFees.Modes,
                today = new { students = plan.Students, @new = plan.New, grown = plan.Grown, amount = M(plan.Amount) },
                on_challans = M(await late.ChallanLateFeeAsync())
            });
        });

        g.MapPost("fees/late/rule", async (LateRule req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A missing or invalid amount is sent as -1, a value IsAmount can never produce. An
            // invalid cap becomes null, a missing grace becomes 0 and a missing mode becomes an
            // empty string; the service judges each of these.
            await new LateFees(db).SaveRuleAsync(req.Mode ?? "", IsAmount(req.Amount) ? Money.Of(req.Amount) : -1,
                IsAmount(req.Cap) ? Money.Of(req.Cap) : null, req.Grace ?? 0);
            return ApiResults.Data(new { ok = true });
        });

        g.MapPost("fees/late/apply", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Runs the late-fee pass for today and answers with the same counts the preview gives.
            var plan = await new LateFees(db).ApplyAsync(Clock.Today());
            return ApiResults.Data(new { students = plan.Students, @new = plan.New, grown = plan.Grown, amount = M(plan.Amount) });
        });

        g.MapGet("fees/charges", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var x = new ExtraCharges(db);
            // The list shows batches of extra charges with their per-student rows, plus the fee
            // heads, classes and sections for the add form.
            var batches = await x.BatchesAsync(120);
            var (heads, classes, sections) = await x.ChoicesAsync();
            var auth = new Authorizer(db);
            return ApiResults.Data(new
            {
                batches = batches.Select(b => new { key = b.Key, source = b.Source, description = b.Description, head = b.Head,
                    due_on = b.DueOn.ToString("yyyy-MM-dd"), n = b.N, amount = M(b.Amount), paid = M(b.Paid),
                    paid_n = b.PaidN, cancelled_n = b.CancelledN,
                    rows = b.Rows.Select(r => new { id = r.id, student_id = r.student_id, name = r.full_name,
                        admission = r.admission_no, cls = r.@class, amount = M(r.amount), paid = M(r.paid),
                        status = r.status, cancelled_reason = r.cancelled_reason }) }),
                heads = heads.Select(h => new { id = h.id, name = h.name, code = h.code }),
                classes = classes.Select(s => new { id = s.id, name = s.name }),
                sections = sections.Select(s => new { id = s.id, name = s.name }),
                may_add = await auth.CanAsync("fees.assess"),
                may_delete = await auth.CanAsync("fees.approve"),
                may_late_rule = await auth.CanAsync("settings.manage")
            });
        });

        g.MapPost("fees/charges", async (ChargeRequest req, RequestContext rc) =>
        {
            // Needs a fee head, a batch key, a valid amount and a due date that parses; Scope and
            // Description default to empty strings.
            if (req.FeeHeadId is not { } head || req.BatchKey is not { } batch || !IsAmount(req.Amount) || !DateOnly.TryParse(req.DueOn, System.Globalization.CultureInfo.InvariantCulture, out var due))
                throw new DomainError("invalid", "Enter the amount (more than zero) and what the charge is for.", 422);
            var db = await rc.DbAsync();
            var added = await new ExtraCharges(db).AddAsync(req.Scope ?? "", req.TargetId, head, Money.Of(req.Amount), due, req.Description ?? "", batch);
            // Answers 201 when at least one charge was created. When nothing new is created, for
            // example when the same batch is sent again, it answers 200 with the Already count.
            return ApiResults.Data(new { added.Created, added.Already, total = M(added.Total), n = added.Students }, added.Created > 0 ? 201 : 200);
        });

        g.MapPost("fees/charges/{id:guid}/cancel", async (Guid id, CancelRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Like challan cancel, a null reason becomes an empty string for the service to judge.
            await new ExtraCharges(db).CancelAsync(id, req.Reason ?? "");
            return ApiResults.Data(new { id, status = "cancelled" });
        });

        g.MapGet("students/{id:guid}/statement", async (Guid id, bool? family, string? from, string? to, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new Authorizer(db).RequireAsync("fees.view");
            // The default start is the current academic session's start date on this campus, or 1
            // January of this year when no session is current.
            var first = await db.ScalarAsync<DateOnly?>("SELECT starts_on FROM academic_sessions WHERE campus_id = @c AND is_current", new { c = db.Campus })
                ?? new DateOnly(Clock.Today().Year, 1, 1);
            // A from or to value that fails to parse falls back silently to the default, with no
            // error.
            var f = DateOnly.TryParse(from, System.Globalization.CultureInfo.InvariantCulture, out var fx) ? fx : first;
            var t = DateOnly.TryParse(to, System.Globalization.CultureInfo.InvariantCulture, out var tx) ? tx : Clock.Today();
            var stds = new FeeStatement(db);
            // family=true widens the statement to the family FamilyOfAsync returns; otherwise it
            // covers only this student.
            var ids = family == true ? await stds.FamilyOfAsync(id) : new List<Guid> { id };
            var s = await stds.BuildAsync(ids, f, t, db.Campus);
            return ApiResults.Data(new
            {
                students = s.Students.Select(k => new { id = k.Id, name = k.FullName, admission = k.AdmissionNo, father = k.FatherName, status = k.Status, roll_no = k.RollNo, cls = k.Class }),
                family = (object?)(s.Family is { } fam ? new { code = fam.Code, name = fam.Name } : null),
                from = D(s.From), to = D(s.To), opening = M(s.Opening),
                lines = s.Rows.Select(r => new { date = D(r.Date), text = r.Text, note = r.Note, @ref = r.Ref, charged = M(r.Charged), paid = M(r.Paid), balance = M(r.Balance) }),
                charged = M(s.Charged), paid = M(s.Paid), closing = M(s.Closing),
                concessions = M(s.Concessions), upcoming = M(s.Upcoming)
            });
        });
    }

    /// <summary>
    /// One allocation of a payment to a student and, when there is one, a fee charge.
    /// </summary>
    private sealed record Alloc(Guid student_id, Guid? fee_charge_id, decimal amount, string kind);

    /// <summary>
    /// Builds the account view: student details, the ledger balance, open dues, active siblings
    /// with what each owes, the family total, recent payments and recent challans.
    /// </summary>
    private static async Task<object> AccountAsync(CampusSession db, Guid id)
    {
        await new Authorizer(db).RequireAsync("fees.view");
        // Left joins let a student with no active enrollment or no family still load, with class,
        // section, roll number and family fields null. The student must belong to this campus.
        var s = await db.FirstOrDefaultAsync<(Guid id, string admission_no, string full_name, string? full_name_ur,
                string? father_name, string status, string? photo_path, Guid? family_id, string? roll_no, string? cls, string? section, string? family_code, string? family_name)>(
            "SELECT s.id, s.admission_no, s.full_name, s.full_name_ur, s.father_name, s.status, s.photo_path, s.family_id, e.roll_no, c.name, sec.name, f.family_code, f.name\n" +
            "FROM students s LEFT JOIN enrollments e ON e.student_id = s.id AND e.status = 'active' LEFT JOIN sections sec ON sec.id = e.section_id\n" +
            "LEFT JOIN school_classes c ON c.id = sec.class_id LEFT JOIN families f ON f.id = s.family_id WHERE s.id = @id AND s.campus_id = @c",
            new { id, c = db.Campus });
        // A default tuple (Guid.Empty) means no student on this campus matched.
        if (s.id == Guid.Empty) throw DomainError.NotFound("That student is not on this campus.");

        var ledger = new Ledger(db);
        var siblings = new List<object>();
        var siblingsPayable = 0m;
        // Only active siblings, excluding this student, are listed. Each gets its own ledger
        // summary, and their payables are added up for the family total.
        if (s.family_id is { } family)
        {
            var others = await db.QueryAsync<SiblingRow>(
                "SELECT id, admission_no, full_name FROM students WHERE family_id = @f AND id <> @id AND status = 'active' ORDER BY admission_no",
                new { f = family, id });
            foreach (var o in others)
            {
                var owed = (await ledger.SummaryAsync(o.id)).Payable;
                // For example, siblings owing 1200 and 800 with this student's payable at 500 give
                // a family_payable of 2500.
                siblingsPayable += owed;
                siblings.Add(new { id = o.id, admission_no = o.admission_no, full_name = o.full_name, payable = M(owed) });
            }
        }
        var today = Clock.Today();
        var student = await ledger.SummaryAsync(id);
        // Lists up to eight of the student's payments, newest posted first.
        var recent = await db.QueryAsync<Recent>(
            "SELECT id, receipt_no, kind, method, amount, posting_date, posted_at FROM payments WHERE student_id = @id ORDER BY posted_at DESC LIMIT 8",
            new { id });
        // Finds challans issued to the student, or holding a line for one of the student's
        // charges, such as a family challan. Issued ones come first, then newer issue dates, up to
        // eight in all.
        var challans = await db.QueryAsync<(Guid id, string challan_no, DateOnly due_on, DateOnly valid_until, decimal amount_due, string status, string? closed_reason, Guid? snapshot_id, Guid? family_id)>(
            "SELECT c.id, c.challan_no, c.due_on, c.valid_until, c.amount_due, c.status, c.closed_reason, c.snapshot_id, c.family_id FROM challans c WHERE (c.student_id = @student OR EXISTS (SELECT 1 FROM challan_lines cl JOIN fee_charges fc ON fc.id = cl.fee_charge_id WHERE cl.challan_id = c.id AND fc.student_id = @student)) ORDER BY c.status = 'issued' DESC, c.issued_on DESC LIMIT 8",
            new { student = id });
        // In class_name, null parts concatenate as empty strings before the trim. "Grade 5" with
        // section "A" gives "Grade 5 A", only "Grade 5" gives "Grade 5", and neither gives "".
        // photo_url is always null here.
        return new
        {
            student = new { id = s.id, admission_no = s.admission_no, name = s.full_name, name_ur = s.full_name_ur, father_name = s.father_name,
                status = s.status, class_name = (s.cls + " " + s.section).Trim(), roll_no = s.roll_no,
                family_code = s.family_code, family_name = s.family_name, photo_url = (string?)null },
            balance = new
            {
                dues = M(student.Dues), concessions = M(student.Concessions), paid = M(student.Paid), advance = M(student.Advance),
                outstanding = M(student.Outstanding), payable = M(student.Payable), overdue = M(student.Overdue),
                months = student.Months
            },
            // Charges still owed, each marked overdue when its due date is before today.
            due = (await ledger.DuesAsync(new[] { id }, true)).Select(d => new { id = d.id, head = d.head,
                period = d.Period?.ToString("MMM yyyy", System.Globalization.CultureInfo.InvariantCulture), due_on = D(d.DueOn), amount = M(d.amount), concession = M(d.concession_amount),
                paid = M(d.paid), balance = M(d.balance), overdue = d.DueOn < today }),
            siblings, family_payable = M(student.Payable + siblingsPayable),
            recent = recent.Select(r => new { id = r.id, receipt_no = r.receipt_no, kind = r.kind, method = r.method, amount = M(r.amount), posting_date = D(r.posting_date), posted_at = new DateTimeOffset(DateTime.SpecifyKind(r.posted_at, DateTimeKind.Utc)) }),
            challans = challans.Select(c => new { id = c.id, challan_no = c.challan_no, due_on = D(c.due_on), valid_until = D(c.valid_until), amount_due = M(c.amount_due), status = c.status, closed_reason = c.closed_reason, snapshot_id = c.snapshot_id, family_id = c.family_id })
        };
    }

    /// <summary>
    /// Amounts arrive as strings and are checked with IsAmount. Split maps each student id to that
    /// child's amount.
    /// </summary>
    public sealed record PayRequest(Guid? StudentId, string? Amount, string? Method, bool? WholeFamily,
        Dictionary<Guid, string>? Split, string? Reference, string? PayerName);

    public sealed record RefundRequest(string? Amount, string? Reason, string? Kind);

    public sealed record PrintRequest(string[]? Copies, string? Outcome, string? Printer, string? Workstation, string? Error);

    public sealed record ChallanRequest(Guid? StudentId, string? DueOn, string? ValidUntil, Guid[]? ChargeIds, Guid? BankAccountId, string? LateFee, bool? ForFamily);

    public sealed record ConfirmRequest(string? Amount, string? DepositDate, string? BankReference);

    public sealed record CancelRequest(string? Reason);

    public sealed record DrawerOpen(string? OpeningFloat);

    /// <summary>
    /// Denomination keys are strings because JSON object keys are strings; the close route turns
    /// the integer ones into ints.
    /// </summary>
    public sealed record DrawerClose(string? Counted, Guid? HandedOverTo, string? Notes, Dictionary<string, int>? Denominations);

    /// <summary>
    /// Amount and Cap are strings checked with IsAmount. Grace is a plain integer that defaults to
    /// 0.
    /// </summary>
    public sealed record LateRule(string? Mode, string? Amount, string? Cap, int? Grace);

    /// <summary>
    /// BatchKey groups the rows that one request creates.
    /// </summary>
    public sealed record ChargeRequest(string? Scope, Guid? TargetId, Guid? FeeHeadId, string? Amount, string? DueOn, string? Description, Guid? BatchKey);

    /// <summary>
    /// The drawer shape shared by the current, closing, open and close routes. Times are tagged as
    /// UTC, and closed_at stays null while the drawer is open. Receipt and refund counts are
    /// numbers, while amounts are strings via M. Non-cash methods are listed with their net amount
    /// and entries.
    /// </summary>
    private static object DrawerJson(CashierService.Summary s) => new
    {
        id = s.Id, status = s.Status, cashier = s.Cashier,
        opened_at = new DateTimeOffset(DateTime.SpecifyKind(s.OpenedAt, DateTimeKind.Utc)),
        closed_at = s.ClosedAt == null ? (DateTimeOffset?)null : new DateTimeOffset(DateTime.SpecifyKind(s.ClosedAt.Value, DateTimeKind.Utc)),
        opening_float = M(s.OpeningFloat), cash_receipts = s.CashReceipts, cash_in = M(s.CashIn), cash_refunds = s.CashRefunds, cash_out = M(s.CashOut),
        expected = M(s.Expected), counted = M(s.Counted), difference = M(s.Difference),
        handed_over_to = s.HandedOverTo, notes = s.Notes,
        non_cash = s.NonCash.Select(n => new { method = n.Method, net = M(n.Net), entries = n.Entries })
    };
}
