using DraraRix.Core;
using DraraRix.Core.Data;
using DraraRix.Core.Platform;
using DraraRix.Core.Support;
using System.Text.Json;

namespace DraraRix.Server.Api;

/// <summary>Support and operator publishing. The help desk, the operator's notices and the school's
/// subscription screen, all open to signed-in staff.</summary>
public static class SupportEndpoints {

    /// <summary>A ticket as the clients send it. The attachment arrives base64-encoded inside the
    /// JSON body — a multipart upload would add a second transport to every client.</summary>
    public sealed record TicketRequest(string Subject, string Category, string Priority, string Body,
                                       string? AttachmentBase64, string? AttachmentName);

    public sealed record ReplyRequest(string Body, string? AttachmentBase64, string? AttachmentName);

    public sealed record ResolveRequest(bool Reopen);

    public sealed record PlanRequest(string Plan, string? Cycle, string? Note, string? Coupon);

    public sealed record ReferenceRequest(string Reference);

    /// <summary>The support categories as name/label pairs, for the client's combo boxes.</summary>
    private static object[] Categories()
        => Helpdesk.Categories.Select(c => new { v = c.Key, l = c.Value }).ToArray();

    /// <summary>A request as (fields, attachment). JSON for the clients, multipart form data for the
    /// web app — the same shape either way, so no second set of rules behind it.</summary>
    private static async Task<(T? Body, Helpdesk.Upload? Att)> ReadAsync<T>(HttpContext http,
        Func<Func<string, string?>, T?> fromForm, Func<T, (string? Base64, string? Name)> attachment) where T : class
    {
        if (http.Request.HasFormContentType)
        {
            var form = await http.Request.ReadFormAsync();
            // A missing form field reads as null, not as an empty string, so every request builder
            // must accept null fields.
            string? Field(string k) => form.TryGetValue(k, out var v) ? v.ToString() : null;
            Helpdesk.Upload? upload = null;
            var file = form.Files.GetFile("attachment");
            // A zero-length file part counts as no attachment, the same as having none.
            if (file is not null && file.Length > 0)
            {
                // Form uploads stop at 5 MB, checked here before the file is copied into memory.
                // Only this branch checks size, so JSON uploads are decoded whatever their length.
                if (file.Length > 5 * 1024 * 1024)
                    throw new DomainError("invalid", "Attach a screenshot (PNG, JPG) or a PDF up to 5 MB.", 422);
                // The file is buffered whole so Upload can hold its bytes; the 5 MB check above
                // bounds this buffer.
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                upload = new Helpdesk.Upload(ms.ToArray(), file.FileName);
            }
            return (fromForm(Field), upload);
        }
        // Without form content type the body is read as JSON, so a client that sends neither
        // reaches the deserializer and fails there.
        var body = await http.Request.ReadFromJsonAsync<T>(DomainJson.Options);
        // A JSON body of null yields (null, null). Callers go on with null fields, and Helpdesk
        // gets to apply its rules to them.
        if (body is null) return (null, null);
        var (b64, name) = attachment(body);
        // Null and empty base64 both mean no attachment.
        if (string.IsNullOrEmpty(b64)) return (body, null);
        // A missing name becomes an empty string, never null. Bad base64 throws FormatException,
        // and it is given the same 422 text as an oversized form file, so clients see one rule.
        try { return (body, new Helpdesk.Upload(Convert.FromBase64String(b64), name ?? "")); }
        catch (FormatException) { throw new DomainError("invalid", "Attach a screenshot (PNG, JPG) or a PDF up to 5 MB.", 422); }
    }

    public static void Map(RouteGroupBuilder api)
    {
        // Reading and writing the help desk is open to signed-in staff devices.
        var support = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        /// <summary>The help desk home: this school's tickets, the contact block, whether the caller
        /// sees every school's tickets, and the current notices.</summary>
        support.MapGet("support", async (HttpContext http, RequestContext rc) =>
        {
            // Each handler opens the school's database through RequestContext before building
            // Helpdesk or Subscription over it.
            var db = await rc.DbAsync();
            var desk = new Helpdesk(db);
            return DomainJson.Data(new
            {
                tickets = await desk.TicketsPageAsync(http.Request.Search(), http.Request.PageRequest()),
                categories = Categories(), contact = await PlatformSettings.ContactAsync(db),
                operatorView = await desk.SeesAllAsync(), announcements = await desk.AnnouncementsAsync(),
            });
        });

        /// <summary>Open a ticket to the Fenrelia operator. JSON in the clients, multipart form data
        /// (with a screenshot or PDF attached) in the web app.</summary>
        support.MapPost("support", async (HttpContext http, RequestContext rc) =>
        {
            var (r, att) = await ReadAsync(http,
                f => new TicketRequest(f("subject"), f("category"), f("priority"), f("body"), null, null), r => (r.AttachmentBase64, r.AttachmentName));
            var db = await rc.DbAsync();
            var id = await new Helpdesk(db).OpenAsync(r?.Subject, r?.Category, r?.Priority, r?.Body, att);
            // Msg packs the message with its template and args, and the responses spread those
            // three fields.
            var m = MonthlyFeesEndpoints.Msg("Ticket sent to Fenrelia. You will see the reply here.");
            // 201 marks a created ticket; the new id is returned beside the message.
            return DomainJson.Data(new { id, m.message, m.template, m.args }, 201);
        });

        /// <summary>A ticket and its thread.</summary>
        support.MapGet("support/{id:guid}", async (Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var thread = await new Helpdesk(db).TicketAsync(id);
            return DomainJson.Data(new { ticket = thread.Ticket, messages = thread.Messages, categories = Categories() });
        });

        /// <summary>Reply on a ticket thread (multipart form data with a screenshot or PDF attached when
        /// the web app sends one: same rule as opening).</summary>
        support.MapPost("support/{id:guid}/reply", async (Guid id, HttpContext http, RequestContext rc) =>
        {
            // The null-forgiving mark only silences the compiler: a form with no "body" field
            // still passes null on to ReplyAsync.
            var (r, att) = await ReadAsync(http, f => new ReplyRequest(f("body")!, null, null), r => (r.AttachmentBase64, r.AttachmentName));
            var db = await rc.DbAsync();
            await new Helpdesk(db).ReplyAsync(id, r?.Body, att);
            var m = MonthlyFeesEndpoints.Msg("Reply sent.");
            return DomainJson.Data(new { m.message, m.template, m.args });
        });

        /// <summary>Mark the issue resolved or reopen it.</summary>
        support.MapPost("support/{id:guid}/resolve", async (Guid id, ResolveRequest? req, RequestContext rc) =>
        {
            // A missing body or Reopen false both mean resolve. Only an explicit true reopens, and
            // ResolveAsync receives the inverse.
            var reopen = req?.Reopen == true;
            var db = await rc.DbAsync();
            await new Helpdesk(db).ResolveAsync(id, !reopen);
            var m = MonthlyFeesEndpoints.Msg(reopen ? "Reopened." : "Marked as resolved. Thank you!");
            return DomainJson.Data(new { m.message, m.template, m.args });
        });

        /// <summary>A ticket's screenshot or PDF, for downloading.</summary>
        support.MapGet("support/files/{message:guid}", async (Guid message, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var att = await new Helpdesk(db).AttachmentAsync(message);
            // The stored name goes into the download header, so the browser saves the file under
            // it.
            return Results.File(att.Content, att.ContentType, att.FileName);
        });

        /// <summary>The operator's notices being published right now.</summary>
        support.MapGet("announcements", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            return DomainJson.Data(await new Helpdesk(db).AnnouncementsAsync());
        });

        /// <summary>Dismiss one notice.</summary>
        support.MapPost("announcements/{id:guid}/dismiss", async (Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new Helpdesk(db).DismissAsync(id);
            return DomainJson.Data(new { ok = true });
        });

        // Schools: your plan, what you are using, and the invoices.
        support.MapGet("subscription", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var sub = new Subscription(db);
            var s = await sub.PageAsync();
            return DomainJson.Data(new
            {
                plan = s.Plan, state = s.State, trialEndsAt = s.TrialEndsAt, paidThrough = s.PaidThrough,
                trialDaysLeft = s.TrialDaysLeft, usage = s.Usage, invoices = s.Invoices, request = s.Request,
                plans = await sub.PlansAsync(s.Edition), payTo = await PlatformSettings.PayToAsync(db),
                announcements = await new Helpdesk(db).AnnouncementsAsync(),
                edition = s.Edition, lifetime = s.Lifetime, addons = s.Addons, reaches = s.Reaches,
                addonCatalogue = await sub.AddonsAsync(s.Edition),
            });
        });

        /// <summary>Ask for a plan or a renewal; the invoice follows.</summary>
        support.MapPost("subscription/request", async (PlanRequest? req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Null or empty cycle defaults to "yearly". Plan, note and coupon pass through
            // unchecked, so RequestPlanAsync sees nulls as given.
            await new Subscription(db).RequestPlanAsync(req?.Plan, string.IsNullOrEmpty(req?.Cycle) ? "yearly" : req!.Cycle!, req?.Note, req?.Coupon);
            var m = MonthlyFeesEndpoints.Msg("Request sent to Fenrelia. You will receive the invoice; nothing changes in your school until then.");
            return DomainJson.Data(new { m.message, m.template, m.args });
        });

        /// <summary>The school's bank-transfer reference against an invoice.</summary>
        support.MapPost("subscription/invoices/{id:guid}", async (Guid id, ReferenceRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new Subscription(db).SubmitPaymentAsync(id, req.Reference);
            var m = MonthlyFeesEndpoints.Msg("Thank you — the payment reference was sent. The invoice shows “paid” once Fenrelia has verified it.");
            return DomainJson.Data(new { m.message, m.template, m.args });
        });

        /// <summary>How to pay Fenrelia.</summary>
        support.MapGet("platform/pay-to", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Tenant is read and discarded. The pay-to details themselves come from platform
            // settings.
            _ = db.Tenant;
            return DomainJson.Data(await PlatformSettings.PayToAsync(db));
        });
    }
}
