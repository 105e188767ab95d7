/*
 * Serves a two-step student promotion over three routes that only staff devices can reach. The GET
 * route returns the Promotions preview, picks one section to focus on and adds whether the caller
 * holds settings.manage. The first POST saves a decision per student and reports how many fall
 * into each outcome. The second POST calls StartSessionAsync only after the caller types the exact
 * confirmation word, then reports the counts and the carried fee plans.
 */
namespace DraraRix.Server.Api;

using DraraRix.Core;
using DraraRix.Core.Data;
using Promotions = DraraRix.Core.Academics.Promotions;
using Auth = DraraRix.Core.Access.Authorizer;

using MF = MonthlyFeesEndpoints;

/// <summary>Promoting students in two passes: <c>plan</c> every class
/// first, <c>start</c> the session once.</summary>
public static class PromotionEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        // All three routes are mapped on this group, so each request passes through the same
        // DeviceAuth filter before its handler runs.
        RouteGroupBuilder g = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));
        g.MapGet("promotion", async (Guid? section, RequestContext rc) =>
        {
            CampusSession db = await rc.DbAsync();
            Promotions.Preview p = await new Promotions(db).PreviewAsync();
            // Prefer the requested section; otherwise whatever is first.
            Promotions.SectionPlan? focus = p.sections.FirstOrDefault(s => s.section.id == section)
                ?? p.sections.FirstOrDefault();
            Promotions.Session current = p.current;
            Promotions.NextSession next = p.next;
            IReadOnlyList<Promotions.SectionPlan> sections = p.sections;
            IReadOnlyList<Promotions.SectionRef> all_sections = p.all_sections;
            int saved = p.saved;
            int applied = p.applied;
            bool can_fees = p.can_fees;
            IReadOnlyDictionary<string, int> totals = p.totals;
            // This can differ from the requested id. An unknown or missing id falls back to the
            // first section, and it is null when the preview has no sections.
            Guid? section_id = focus?.section.id;
            bool can_manage_fees = await new Auth(db).CanAsync("settings.manage");
            return DomainJson.Data(new
            {
                current,
                next,
                sections,
                all_sections,
                saved,
                applied,
                can_fees,
                totals,
                section_id,
                can_manage_fees,
                actions = Promotions.Actions
            });
        });
        g.MapPost("promotion", async (PlanRequest req, RequestContext rc) =>
        {
            Dictionary<Guid, string> raw = req.Decisions ?? [];
            // A null Decisions becomes an empty map, so it is rejected along with an empty one.
            // For example, 1 or 2000 entries pass, while 0 or 2001 get a 422 before any database
            // work.
            if (raw.Count is > 2000 or 0)
            {
                throw new DomainError("validation_failed",
                    "Choose a decision for at least one student.", 422);
            }
            CampusSession db = await rc.DbAsync();
            IReadOnlyDictionary<string, int> totals =
                await new Promotions(db).PlanAsync(raw);
            // The indexers require PlanAsync to return all four keys. A missing key throws
            // KeyNotFoundException instead of producing a message.
            MF.Message msg = MF.Msg(
                "Saved: :promote promote, :repeat repeat, :graduate graduate, :leave leaving. " +
                "Nothing changes for today until you start the new session.",
                ("promote", totals["promote"]), ("repeat", totals["repeat"]),
                ("graduate", totals["graduate"]), ("leave", totals["leave"]));
            return DomainJson.Data(new
            {
                totals,
                message = msg.message,
                template = msg.template,
                args = msg.args,
            });
        });
        g.MapPost("promotion/start", async (StartRequest req, RequestContext rc) =>
        {
            // The comparison is exact and case-sensitive, so "start", " START" or a null Confirm
            // are all refused.
            if (req.Confirm != "START")
            {
                throw new DomainError("validation_failed", "Type START to confirm.", 422);
            }
            CampusSession db = await rc.DbAsync();
            // If CarryFees is omitted, it defaults to true, so fee plans are carried over unless
            // the client sends false.
            Promotions.Started res = await new Promotions(db).StartSessionAsync(req.CarryFees ?? true);
            MF.Message msg = MF.Msg(
                "Session :session has started: :promote promoted, :repeat repeating, " +
                ":graduate graduated, :leave left. :plans fee plan(s) carried over.",
                ("session", res.session), ("promote", res.promote),
                ("repeat", res.repeat), ("graduate", res.graduate),
                ("leave", res.leave), ("plans", res.fee_plans));
            return DomainJson.Data(new
            {
                promote = res.promote,
                repeat = res.repeat,
                graduate = res.graduate,
                leave = res.leave,
                fee_plans = res.fee_plans,
                session = res.session,
                message = msg.message,
                template = msg.template,
                args = msg.args,
            });
        });
    }

    /// <summary>
    /// Each key is a student id and each value is a decision string that PlanAsync interprets.
    /// </summary>
    public sealed record PlanRequest(Dictionary<Guid, string>? Decisions);
    public sealed record StartRequest(string? Confirm, bool? CarryFees);
}
