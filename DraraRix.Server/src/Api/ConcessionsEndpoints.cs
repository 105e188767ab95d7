using System.Globalization;
using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Fees;

namespace DraraRix.Server.Api;

/// <summary>Concessions and discounts: a student's reduction on a fee head. Staff on a registered device
/// read the list, grant a concession or end one. Ending keeps the concession with its end date.</summary>
public static class ConcessionsEndpoints
{
    /// <summary>A request to grant a concession. ApplyToRaised answers whether the reduction also applies to
    /// unpaid dues already raised from the start date.</summary>
    public sealed record GrantRequest(
        Guid? StudentId, Guid? FeeHeadId, string? Kind, string? Percent, string? Amount, string? Reason,
        string? EffectiveFrom, bool? ApplyToRaised);

    /// <summary>A request to end a concession; a blank <c>On</c> ends it today.</summary>
    public sealed record EndRequest(string? On);
    // Amount → text; null stays null.
    private static string? M(decimal? v) => v is { } x ? Money.Text(x) : null;
    private static string? D(DateOnly? d) => d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static void Map(RouteGroupBuilder api)
    {
        var g = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        // The list of concessions, optionally only those that have ended (ended=true), plus the fee heads
        // they can be tied to, sibling candidates, and the kind labels.
        g.MapGet("fees/concessions", async (HttpContext http, bool? ended, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var cons = new Concessions(db);
            var page = await cons.ListAsync(ended ?? false, ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request));
            var rows = page.Map(r => (object)new
            {
                id = r.id, student_id = r.student_id, full_name = r.full_name, admission_no = r.admission_no,
                @class = r.@class, fee_head_id = r.fee_head_id, head = r.head,
                kind = r.kind, kind_label = Concessions.Kinds.GetValueOrDefault(r.kind, r.kind),
                percent = M(r.percent), amount = M(r.amount), reason = r.reason,
                effective_from = D(r.effective_from), effective_to = D(r.effective_to),
                approved_by = r.approved_by, approved_by_name = r.approved_by_name
            });
            var heads = (await cons.HeadsAsync()).Select(h => new { id = h.id, name = h.name });
            var authz = new Authorizer(db);
            var canApprove = await authz.CanAsync("fees.approve");
            var canRecall = ended ?? false;
            var siblings = (await cons.SiblingCandidatesAsync())
                .Select(r => new { id = r.id, full_name = r.full_name, family_id = r.family_id,
                                   family = r.family, @class = r.@class });
            return DomainJson.Data(new { rows = rows, items = rows.Items, heads = heads, kinds = Concessions.Kinds,
                can_approve = canApprove, can_recall = canRecall, siblings = siblings }, 200);
        });

        // Grant a concession. applied_now is the number of dues already raised that the discount adjusted.
        // Wording travels as a template + named args.
        g.MapPost("fees/concessions", async (GrantRequest req, RequestContext rc) =>
        {
            if (req.StudentId is null || req.FeeHeadId is null) throw new DomainError("invalid", "Choose the kind of concession and give either a percentage or a fixed amount.", 422);
            var effFrom = string.IsNullOrWhiteSpace(req.EffectiveFrom)
                ? Clock.Today()
                : DateOnly.TryParse(req.EffectiveFrom, CultureInfo.InvariantCulture, out var ef) ? ef : throw new DomainError("validation_failed", "Enter the date the concession starts.", 422);
            var cons = new Concessions(await rc.DbAsync());
            var r = await cons.GrantAsync(req.StudentId.Value, req.FeeHeadId.Value, req.Kind ?? "",
                req.Percent, req.Amount, req.Reason, effFrom, req.ApplyToRaised ?? false);
            var msg = r.Applied > 0 ? MonthlyFeesEndpoints.Msg("Concession saved and applied to :n unpaid due(s) already raised.", ("n", r.Applied))
                                    : MonthlyFeesEndpoints.Msg("Concession saved — it applies to dues raised from its start date.");
            return DomainJson.Data(new { id = r.Id, applied_now = r.Applied, message = msg.message, template = msg.template, args = msg.args }, 201);
        });

        // End a concession (blank → today). The concession and its end date are kept.
        g.MapPost("fees/concessions/{id:guid}/end", async (Guid id, EndRequest req, RequestContext rc) =>
        {
            var on = string.IsNullOrWhiteSpace(req.On)
                ? Clock.Today()
                : DateOnly.TryParse(req.On, CultureInfo.InvariantCulture, out var e) ? e : throw new DomainError("validation_failed", "Enter the last day of the concession.", 422);
            var db = await rc.DbAsync();
            await new Concessions(db).EndAsync(id, on);
            var msg = MonthlyFeesEndpoints.Msg("Concession ended. Dues raised after that date are charged in full.");
            return DomainJson.Data(new { id, on = D(on), message = msg.message, template = msg.template, args = msg.args }, 200);
        });
    }
}
