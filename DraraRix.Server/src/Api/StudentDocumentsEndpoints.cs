/*
 * Registers the staff and public HTTP routes for student ID cards, photos, certificates and
 * admission forms. Staff routes sit on an empty-prefix subgroup that carries a DeviceAuth filter,
 * while the two verify routes sit on the parent group and so run without it. Each handler gets a
 * database from RequestContext, passes it to a domain class (IdCards, StudentPhotos, Certificates,
 * AdmissionForm or Authorizer), and wraps the result with DomainJson.Data and a status code. Bad
 * input is raised as a DomainError, mostly with code validation_failed and status 422. The verify
 * routes trim their payloads to fixed key lists through Pick.
 */
using System.Globalization;
using System.Text.Json;
using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Students;
using Microsoft.AspNetCore.Http.Features;
using static DraraRix.Core.Text;

namespace DraraRix.Server.Api;

// The photo, the ID cards and the certificates — and the public pages that
// let a scan check one. The pages are in the API group on purpose: that
// group opens the campus schema and sets the language; they only skip the
// staff device check.
public static class StudentDocumentsEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        // An empty prefix keeps these routes at the same paths as the parent group but adds the
        // device filter to only them; anything mapped straight on api, like the verify routes
        // below, skips it.
        var staffGroup = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        // The designer asks for these as one page, so the route returns one.
        staffGroup.MapGet("id-cards", async (string? section, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A missing or non-GUID section value is passed on as null rather than rejected.
            var page = await new IdCards(db).PageAsync(Guid.TryParse(section, out var sid) ? sid : null);
            return DomainJson.Data(page, 200);
        });

        staffGroup.MapGet("id-cards/design", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var designer = await new IdCards(db).DesignerAsync();
            return DomainJson.Data(designer, 200);
        });

        // The designer saves the draft: every edit in one is a new draft,
        // and the LIVE card does not change until someone publishes it.
        staffGroup.MapPost("id-cards/design", async (DesignRequest req, RequestContext rc) =>
        {
            // Only a JSON object becomes a layout: an array, string, number or JSON null sends
            // null to SaveDraftAsync. The raw-text round trip turns the read-only JsonElement into
            // a mutable JsonNode.
            var node = req.Layout is { ValueKind: JsonValueKind.Object } layout
                ? System.Text.Json.Nodes.JsonNode.Parse(layout.GetRawText())
                : null;
            var db = await rc.DbAsync();
            var draft = await new IdCards(db).SaveDraftAsync(node);
            // saved_at is only a display clock in 12-hour form with AM/PM, taken from
            // Clock.KarachiNow, not a stored timestamp.
            return DomainJson.Data(
                new { draft.Version, draft.Status, draft.Layout,
                      saved_at = Clock.KarachiNow().ToString("hh:mm:ss tt", CultureInfo.InvariantCulture) }, 200);
        });

        staffGroup.MapPost("id-cards/design/publish", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // PublishAsync returns the published version number, which is echoed back and
            // substituted for :v in the message.
            var version = await new IdCards(db).PublishAsync();
            return DomainJson.Data(new
            {
                version,
                message = Fill("Design version :v published — every card issued from now on uses it. Cards already printed keep their design.",
                    new Dictionary<string, string> { ["v"] = version.ToString(CultureInfo.InvariantCulture) })
            }, 201 == 0 ? 0 : 200);
        });

        // POST id-cards/issue { students: [...], valid_until }
        staffGroup.MapPost("id-cards/issue", async (IssueCardsRequest req, RequestContext rc) =>
        {
            // Students is declared non-nullable, but JSON binding leaves it null when the field is
            // absent, so it is checked explicitly. An empty array passes both checks.
            if (req.Students is null)
                throw new DomainError("validation_failed", "The students field is required.", 422);
            // A list of 501 ids is rejected here with 422; 500 is accepted.
            if (req.Students.Length > 500)
                throw new DomainError("validation_failed", "The students field must not have more than 500 items.", 422);

            DateOnly? valid = null;
            // A blank or whitespace valid_until means no expiry value is passed. Any other text
            // must parse as a date under the invariant culture or the request fails.
            if (!string.IsNullOrWhiteSpace(req.ValidUntil))
            {
                if (!DateOnly.TryParse(req.ValidUntil, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                    throw new DomainError("validation_failed", "The valid until field must be a valid date.", 422);
                valid = parsed;
            }

            // Both checks above run before the database is fetched.
            var db = await rc.DbAsync();
            var ids = await new IdCards(db).IssueAsync(req.Students, valid);
            // This is the only card route that answers 201, with the new ids and their count.
            return DomainJson.Data(new { ids, count = ids.Count }, 201);
        });

        staffGroup.MapPost("id-cards/cards", async (CardsRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A missing ids field is treated as an empty list.
            var pages = await new IdCards(db).CardsAsync(req.Ids ?? []);
            return DomainJson.Data(pages, 200);
        });

        // The "Photo" button. Multipart (the PWA's FormData) and JSON with
        // a base64 string (an older client) both land here.
        staffGroup.MapPost("students/{id:guid}/photo", async (Guid id, HttpContext http, RequestContext rc) =>
        {
            byte[]? content;

            // Multipart requests are read from the form; every other content type is read as JSON.
            if (http.Request.HasFormContentType)
            {
                var form = await http.Request.ReadFormAsync();
                var file = form.Files.GetFile("photo");
                // A form without a photo file leaves content null, and the required check below
                // then rejects it.
                if (file is null) content = null;
                else
                {
                    // 5242880 bytes is 5 × 1024 × 1024, the 5120 KB in the message. This size is
                    // checked before any bytes are copied into memory.
                    if (file.Length > 5242880L)
                        throw new DomainError("validation_failed",
                            "The photo field must not be greater than 5120 kilobytes.",
                            422);
                    await using var ms = new MemoryStream();
                    await file.CopyToAsync(ms);
                    content = ms.ToArray();
                }
            }
            else
            {
                var req = await http.Request.ReadFromJsonAsync<PhotoRequest>(DomainJson.Options);
                try
                {
                    // An empty or missing base64 string gives null, which the required check below
                    // turns into a 422.
                    content = req?.PhotoBase64 is { Length: > 0 } b64
                        ? Convert.FromBase64String(b64)
                        : null;
                }
                catch (FormatException)
                {
                    // Invalid base64 is reported with the same photo_unreadable code and wording
                    // as a bad picture.
                    throw new DomainError("photo_unreadable",
                        "That file is not a JPEG, PNG or WebP picture.", 422);
                }
            }

            if (content is null || content.Length == 0)
                throw new DomainError("validation_failed", "The photo field is required.", 422);

            // This repeats the size limit for the JSON path, where the decoded size is only known
            // after Convert.FromBase64String; multipart bodies already passed it.
            if (content.Length > 5242880)
                throw new DomainError("validation_failed",
                    "The photo field must not be greater than 5120 kilobytes.",
                    422);

            var db = await rc.DbAsync();
            var url = await new StudentPhotos(db).StoreAsync(id, content);
            return DomainJson.Data(new { photo_url = url, message = "Photo saved. Cards issued from now on will carry it." }, 200);
        });

        // A plain file: the same bytes every card draws, cached for five
        // minutes.
        staffGroup.MapGet("students/{id:guid}/photo", async (Guid id, HttpContext http, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var bytes = await new StudentPhotos(db).ReadAsync(id);
            // A student without a photo gets a 404 error body rather than an empty file.
            if (bytes is null) return ApiResults.Error(404, "not_found", "This student has no photo yet.", null);
            http.Response.Headers.CacheControl = "private, max-age=300";
            // The bytes are always labelled image/jpeg, whatever StudentPhotos returned.
            return Results.File(bytes, "image/jpeg");
        });

        staffGroup.MapGet("certificates", async (string? kind, string? q, HttpContext http, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // kind and q come from the query string; the page and size come from
            // ListQuery.PageRequest reading the same request.
            var data = await new Certificates(db).RegisterAsync(kind, q, ListQuery.PageRequest(http.Request));
            return DomainJson.Data(data, 200);
        });

        // Everything one is printed from: the student, the first and last
        // history rows, the previous certificate turned into form defaults,
        // and every certificate this student already printed.
        staffGroup.MapGet("students/{id:guid}/certificates/new", async (Guid id, string? kind, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var prepared = await new Certificates(db).PrepareAsync(id);
            var auth = new Authorizer(db);

            // An absent or unknown kind falls back to leaving instead of failing, so the form
            // always opens on a known kind.
            var picked = kind is not null && Certificates.Kinds.ContainsKey(kind) ? kind : "leaving";

            return DomainJson.Data(new
            {
                student = prepared.Student,
                first = prepared.First,
                last = prepared.Last,
                payable = prepared.Payable,
                issued = prepared.Issued,
                defaults = prepared.Defaults,
                kind = picked,
                kinds = Certificates.Kinds,
                conduct = Certificates.Conduct,
                can_file_fine = await auth.CanAsync("fees.approve"),
                can_waive = await auth.CanAsync("certificates.issue")
            }, 200);
        });

        staffGroup.MapPost("students/{id:guid}/certificates", async (Guid id, CertificateRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A null MarkLeft is sent as false; every other field is passed through as sent.
            var issued = await new Certificates(db).IssueAsync(id, req.Kind,
                new Certificates.Input(req.Conduct, req.Remarks, req.FatherName, req.ClassAdmitted, req.ClassLeft,
                    req.Session, req.LeftOn, req.Reason, req.DuesWaiver, req.MarkLeft ?? false, req.LeftAs, req.Purpose));
            // The message uses the display label for the kind from Certificates.Kinds, plus the
            // serial number IssueAsync returned.
            var msg = new Dictionary<string, string> { ["kind"] = Certificates.Kinds[req.Kind], ["serial"] = issued.SerialNo };
            return DomainJson.Data(new
            {
                id = issued.Id,
                serial_no = issued.SerialNo,
                snapshot_id = issued.SnapshotId,
                message = Fill(":kind :serial issued.", msg),
                // The printable pages get the template and its values and
                // fill it in themselves.
                flash = ":kind :serial issued.",
                flash_params = msg
            }, 201);
        });

        // The admission form, on demand.
        staffGroup.MapPost("admissions/{id:guid}/form", async (Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Only the new snapshot id is returned; the printable form is built from it.
            var snap = await new AdmissionForm(db).IssueAsync(id);
            return DomainJson.Data(new { snapshot_id = snap.Id }, 201);
        });

        staffGroup.MapPost("certificates/{id:guid}/cancel", async (Guid id, ReasonRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Reason may be null here; it goes to CancelAsync unchanged.
            await new Certificates(db).CancelAsync(id, req.Reason);
            return DomainJson.Data(new { message = "Cancelled. It stays in the register and its QR now shows it as cancelled." }, 200);
        });

        // ---- the QR pages ----------------------------------------------------
        // No login: "public page for QR". What comes back is what was on the
        // document and the school's and campus' names — no address, no
        // contact, and never a money figure.
        api.MapGet("verify/card/{id}/{code}", async (string id, string code, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // An unknown id or a wrong code gives a null payload with status 200, not a 404.
            var card = await new IdCards(db).VerifyAsync(id, code);
            return DomainJson.Data(card is null ? (object?)null : new
            {
                state = card.State,
                issued_at = card.IssuedAt,
                data = Pick(card.Data, "name", "name_ur", "class", "roll_no", "admission_no", "valid_until", "photo"),
                branding = Pick(card.Branding, "school_name", "campus_name")
            }, 200);
        });

        api.MapGet("verify/certificate/{id}/{code}", async (string id, string code, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var cert = await new Certificates(db).VerifyAsync(id, code);
            return DomainJson.Data(cert is null ? (object?)null : new
            {
                kind = cert.Kind,
                serial_no = cert.SerialNo,
                issued_on = cert.IssuedOn,
                status = cert.Status,
                cancel_reason = cert.CancelReason,
                data = Pick(cert.Data, "title", "name", "name_ur", "father_name", "admission_no", "left_on"),
                branding = Pick(cert.Branding, "school_name", "campus_name")
            }, 200);
        });
    }

    /// <summary>A copy of just the named keys of a payload.</summary>
    private static System.Text.Json.Nodes.JsonObject Pick(
        System.Text.Json.Nodes.JsonObject from, params string[] keys)
        => new(keys.Select(k => KeyValuePair.Create(k, from[k]?.DeepClone())));

    public sealed record DesignRequest(JsonElement? Layout);
    /// <summary>
    /// Students is non-nullable in the record, yet the issue route still checks it for null.
    /// </summary>
    public sealed record IssueCardsRequest(Guid[] Students, string? ValidUntil);
    public sealed record CardsRequest(Guid[]? Ids);
    /// <summary>
    /// Used only by the JSON branch of the photo upload; multipart requests never bind it.
    /// </summary>
    public sealed record PhotoRequest(string? PhotoBase64);

    /// <summary>
    /// Kind is the only required string; the other fields feed Certificates.Input and may be null.
    /// </summary>
    public sealed record CertificateRequest(
        string Kind, string? Conduct, string? Remarks, string? FatherName,
        string? ClassAdmitted, string? ClassLeft, string? Session,
        string? LeftOn, string? Reason, string? DuesWaiver,
        bool? MarkLeft, string? LeftAs, string? Purpose);

    public sealed record ReasonRequest(string? Reason);
}
