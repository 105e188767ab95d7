/*
 * Maps the document designer's HTTP routes, all behind one device-auth filter. Each handler opens
 * the request's database, builds a fresh DocumentDesigner over it and makes one call. The result
 * goes back through DomainJson.Data. Handlers that change something also return the message,
 * template and args from MonthlyFeesEndpoints.Msg. Saving a draft can publish it in the same
 * request; the other routes each do a single step.
 */
using DraraRix.Core;
using DraraRix.Core.Data;
using DraraRix.Core.Documents;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;

namespace DraraRix.Server.Api;

/// <summary>
/// The document designer: edit how each printed document is laid out, one document kind at a time.
/// An edit is a draft until someone publishes it; Reset brings back the built-in layout as the draft.
/// Every change is returned with a localisable message.
///
/// <em>Request shapes:</em>
/// <c>DraftRequest</c> — <c>POST /settings/documents/{kind}</c>
/// <c>BrandingRequest</c> — <c>POST /settings/branding</c>
/// <c>CopyRequest</c> — the label copies inside <c>DraftRequest</c>
/// </summary>
public static class DocumentDesignEndpoints
{
    /// <summary>
    /// Collects the optional checklist and fields strings under the keys "checklist" and "fields".
    /// It returns null when both are null, so sending no lists differs from sending an empty set.
    /// For example, Checklist "a" alone gives {"checklist": "a"}. An empty string still counts as
    /// sent, because only null is skipped.
    /// </summary>
    private static Dictionary<string, string>? Lists(DraftRequest req)
    {
        var lists = new Dictionary<string, string>();
        if (req.Checklist is not null) lists["checklist"] = req.Checklist;
        if (req.Fields is not null) lists["fields"] = req.Fields;
        return lists.Count > 0 ? lists : null;
    }

    public static void Map(RouteGroupBuilder api)
    {
        // The empty prefix keeps every route's path unchanged while attaching the DeviceAuth
        // filter with "staff_device". Only routes mapped on designer get the filter, not those
        // mapped directly on api.
        var designer = api.MapGroup("").AddEndpointFilter(new DeviceAuth(new[] { "staff_device" }));

        // Every document kind and the branding, in one response.
        designer.MapGet("settings/documents", async (RequestContext rc) =>
        {
            // A DocumentDesigner is built per request over that request's database and is not
            // shared across requests.
            var db = await rc.DbAsync();
            var svc = new DocumentDesigner(db);
            var branding = await svc.BrandingAsync();
            return DomainJson.Data(new
            {
                kinds = DocumentDesigner.Kinds.Select(k => new { kind = k.Key, name = k.Name, icon = k.Icon, options = k.Options }),
                branding,
            });
        });

        // One document: what is in effect, and the copies.
        designer.MapGet("settings/documents/{kind}", async (string kind, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var state = await new DocumentDesigner(db).CurrentAsync(kind);
            // The static descriptor from KindOf supplies the name, icon and options; the stored
            // state comes from CurrentAsync.
            var info = DocumentDesigner.KindOf(kind);
            return DomainJson.Data(new { kind = info.Key, name = info.Name, icon = info.Icon, options = info.Options, state });
        });

        // The school's name and logo.
        // The logo travels as base64 in the JSON envelope; `removeLogo` clears it.
        designer.MapPost("settings/branding", async (BrandingRequest req, RequestContext rc) =>
        {
            byte[]? logo = null;
            // A missing or whitespace-only Logo leaves logo null. What happens to the stored logo
            // then rests on RemoveLogo and SaveBrandingAsync.
            if (!string.IsNullOrWhiteSpace(req.Logo))
            {
                var b64 = req.Logo.Trim();
                // Strips a data-URL prefix: "data:image/png;base64,AAAA" becomes "AAAA", the text
                // after the first comma. The match is ordinal and case-sensitive.
                if (b64.StartsWith("data:", StringComparison.Ordinal) && b64.Contains(','))
                    b64 = b64[(b64.IndexOf(',') + 1)..];
                // Only a base64 FormatException is caught here, and it becomes a 422 DomainError
                // with code logo_unreadable. Decoding itself does not inspect the image format.
                try { logo = Convert.FromBase64String(b64); }
                catch (FormatException) { throw new DomainError("logo_unreadable", "That file is not a PNG, JPEG or WebP image.", 422); }
            }

            // The logo is decoded before the database is opened, so unreadable input is rejected
            // without touching it.
            var db = await rc.DbAsync();
            var designer = new DocumentDesigner(db);
            await designer.SaveBrandingAsync(
                new DocumentDesigner.BrandingInput(req.SchoolName, req.SchoolNameUr, req.PrimaryColor, req.CampusAddress, req.CampusPhone),
                logo, req.RemoveLogo ?? false);

            var msg = MonthlyFeesEndpoints.Msg("Branding saved. Documents issued from now on carry it; documents already issued keep theirs.");
            // Branding is read back after the save, so the response shows what was stored rather
            // than echoing the request.
            var branding = await designer.BrandingAsync();
            return DomainJson.Data(new { branding, message = msg.message, template = msg.template, args = msg.args });
        });

        // Save one draft — and optionally publish it straight away.
        designer.MapPost("settings/documents/{kind}", async (string kind, DraftRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var designer = new DocumentDesigner(db);
            // Copies are converted to CopyInput entries keyed the same way, and a null Copies
            // stays null. Lists(req) supplies the checklist and fields.
            var draft = await designer.SaveDraftAsync(kind, new DocumentDesigner.DraftInput(
                req.Copies?.ToDictionary(c => c.Key, c => new DocumentDesigner.CopyInput(c.Value.Enabled, c.Value.Label, c.Value.LabelUr)),
                req.Show, req.Instructions, req.Style, req.Paper, req.Orientation, req.PerSheet,
                req.Margins, req.FontSize,
                req.Header, req.FooterText, req.Signatures, Lists(req)));

            // The comparison is ordinal and case-sensitive, so only the exact string "publish"
            // publishes; null or any other value stops at the draft. Publishing runs after the
            // save, so the draft just saved is the one published.
            if (req.Action == "publish")
            {
                var version = await designer.PublishAsync(kind);
                // The :v and :document placeholders are filled from the args pairs; the kind's
                // name is lowercased with the invariant culture.
                var m = MonthlyFeesEndpoints.Msg("Published as version :v. Every new :document uses it; issued ones keep their layout.",
                    ("v", version), ("document", DocumentDesigner.KindOf(kind).Name.ToLowerInvariant()));
                // The version comes from PublishAsync and the layout from the saved draft.
                return DomainJson.Data(new
                {
                    version,
                    status = "published",
                    draft.Layout,
                    message = m.message,
                    template = m.template,
                    args = m.args,
                });
            }

            var msg = MonthlyFeesEndpoints.Msg("Draft saved — the preview shows it. Publish when it looks right.");
            return DomainJson.Data(new { draft.Version, draft.Status, draft.Layout, message = msg.message, template = msg.template, args = msg.args });
        });

        // Publishes whatever draft is already stored, without saving anything first; unlike the
        // save route, it returns no layout.
        designer.MapPost("settings/documents/{kind}/publish", async (string kind, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var version = await new DocumentDesigner(db).PublishAsync(kind);
            var msg = MonthlyFeesEndpoints.Msg("Published as version :v. Every new :document uses it; issued ones keep their layout.",
                ("v", version), ("document", DocumentDesigner.KindOf(kind).Name.ToLowerInvariant()));
            return DomainJson.Data(new { version, status = "published", message = msg.message, template = msg.template, args = msg.args });
        });

        designer.MapPost("settings/documents/{kind}/discard", async (string kind, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // The response echoes the kind from the route alongside the message.
            await new DocumentDesigner(db).DiscardAsync(kind);
            var msg = MonthlyFeesEndpoints.Msg("Draft discarded.");
            return DomainJson.Data(new { kind, message = msg.message, template = msg.template, args = msg.args });
        });

        designer.MapPost("settings/documents/{kind}/reset", async (string kind, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Returns the version, status and layout of the draft that ResetAsync produced.
            var reset = await new DocumentDesigner(db).ResetAsync(kind);
            var msg = MonthlyFeesEndpoints.Msg("The built-in layout is now the draft. Publish it to use it for new documents.");
            return DomainJson.Data(new { reset.Version, reset.Status, reset.Layout, message = msg.message, template = msg.template, args = msg.args });
        });

        // A preview of the document; 404 when there is nothing to preview yet.
        designer.MapGet("settings/documents/{kind}/preview", async (string kind, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var preview = await new DocumentDesigner(db).PreviewAsync(kind);
            // A null preview is turned into a 404 DomainError with code not_found by the throw
            // expression.
            return DomainJson.Data(preview ?? throw new DomainError("not_found", "Issue one first — the preview uses your latest real document.", 404));
        });
    }

    /// <summary>One copy's settings inside a draft. Every field is optional.</summary>
    public sealed record CopyRequest(bool? Enabled, string? Label, string? LabelUr);

    /// <summary>One draft. <c>Action</c> is "publish" to publish it at once.</summary>
    public sealed record DraftRequest(
        Dictionary<string, CopyRequest>? Copies,
        Dictionary<string, bool>? Show,
        string? Instructions,
        string? Style,
        string? Action,
        string? Paper = null,
        string? Orientation = null,
        int? PerSheet = null,
        string? Margins = null,
        string? FontSize = null,
        string? Header = null,
        string? FooterText = null,
        List<string>? Signatures = null,
        string? Checklist = null,
        string? Fields = null);

    /// <summary>The school's own name and the printed logo. The logo is base64 in the JSON envelope;
    /// <c>RemoveLogo</c> clears it.</summary>
    public sealed record BrandingRequest(
        string? SchoolName,
        string? SchoolNameUr,
        string? PrimaryColor,
        string? CampusAddress,
        string? CampusPhone,
        string? Logo,
        bool? RemoveLogo);
}
