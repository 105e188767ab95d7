/*
 * Maps the settings routes for staff devices. Read routes return counts, subjects, fees, the
 * calendar, campuses and online gateway status. Save routes hand request records to SchoolSetup
 * and reply with the saved id or a count plus a message. Every route sits in one group behind
 * DeviceAuth for "staff_device", and each handler awaits rc.DbAsync() before building its service.
 * Replies go through DomainJson.Data with status 200 and carry the message, template and args from
 * MonthlyFeesEndpoints.Msg. The fee-structure route turns JSON objects keyed by guid strings into
 * guid dictionaries, and a bad key or amount becomes a 422 DomainError.
 */
using System.Globalization;
using DraraRix.Core;
using DraraRix.Core.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace DraraRix.Server.Api;

/// <summary>Settings hub CRUD endpoints.</summary>
public static class SettingsEndpoints
{
    public sealed record SubjectRequest(Guid? Id, string Code, string Name, string NameUr);
    public sealed record RoomRequest(Guid? Id, string Name, string? Kind, int? Capacity);
    /// <summary>
    /// SortOrder and IsActive may be left out; the fee-heads route fills them with 100 and true.
    /// </summary>
    public sealed record FeeHeadRequest(Guid? Id, string Code, string Name, string NameUr, string Kind, int? SortOrder, bool? IsActive);
    /// <summary>
    /// Grid maps class id strings to fee head id strings to amounts. Frequency may be one string
    /// for every class or an object of class id to frequency.
    /// </summary>
    public sealed record FeeStructureRequest(
        Dictionary<string, Dictionary<string, System.Text.Json.JsonElement>> Grid,
        System.Text.Json.JsonElement? Frequency, Dictionary<string, string>? Frequencies,
        int? DueDay, string? EffectiveFrom);
    public sealed record BankRequest(Guid? Id, string BankName, string? BranchName, string? BranchCode, string AccountTitle, string AccountNo, string Iban, bool? IsDefault);
    public sealed record HolidayRequest(string From, string To, string? Label);
    // One or many ids — a run of consecutive days comes off in one go
    public sealed record HolidayRemoveRequest(IReadOnlyList<Guid> Ids);
    public sealed record SessionRequest(Guid? Id, string Name, string StartsOn, string EndsOn);
    public sealed record CampusRequest(Guid? Id, string Name, string? Code, string? SeriesPrefix, string? City, string? Address, string? Phone, string? Ntn);

    // {data:{id,message}} — the id of the saved row and a message for the user
    static IResult Saved(Guid id, string template, params (string K, object V)[] args)
    {
        // The template and its args go out next to the finished message, so the reply keeps all
        // three.
        var m = MonthlyFeesEndpoints.Msg(template, args);
        return DomainJson.Data(new { id, message = m.message, template = m.template, args = m.args }, 200);
    }

    // Fee grids are JSON objects keyed by guid strings — a guid that isn't one is a 422, not a 500
    static Guid Id(string s) =>
        Guid.TryParse(s, out var id) ? id : throw new DomainError("invalid", "Choose classes of this campus and fee heads of this school.", 422);

    // Fee amounts arrive as numbers or quoted strings — keep them as text
    static string? Amount(System.Text.Json.JsonElement v) => v.ValueKind switch
    {
        System.Text.Json.JsonValueKind.String => v.GetString(),
        System.Text.Json.JsonValueKind.Number => v.GetRawText(),
        System.Text.Json.JsonValueKind.Null or System.Text.Json.JsonValueKind.Undefined => null,
        _ => throw new DomainError("invalid", "Fee amounts must be numbers of zero or more.", 422),
    };

    /// <summary>Maps the tenant settings routes.</summary>
    public static void Map(RouteGroupBuilder api)
    {
        // The empty prefix keeps each path as written under api. The filter covers every route
        // mapped on g below.
        var g = api.MapGroup("").AddEndpointFilter(new DeviceAuth(["staff_device"]));

        g.MapGet("settings", async (RequestContext rc) =>
            DomainJson.Data(await new SettingsHub(await rc.DbAsync()).CountsAsync(), 200));

        g.MapGet("settings/subjects", async (RequestContext rc) =>
            DomainJson.Data(await new SchoolSetup(await rc.DbAsync()).SubjectsAsync(), 200));
        g.MapPost("settings/subjects", async (SubjectRequest req, RequestContext rc) =>
            Saved(await new SchoolSetup(await rc.DbAsync()).SaveSubjectAsync(req.Id, req.Code, req.Name, req.NameUr), "Subject saved."));

        g.MapPost("settings/rooms", async (RoomRequest req, RequestContext rc) =>
            Saved(await new SchoolSetup(await rc.DbAsync()).SaveRoomAsync(req.Id, req.Name, req.Kind, req.Capacity), "Room saved."));

        g.MapGet("settings/fees", async (RequestContext rc) =>
            DomainJson.Data(await new SchoolSetup(await rc.DbAsync()).FeesAsync(), 200));
        g.MapPost("settings/fee-heads", async (FeeHeadRequest req, RequestContext rc) =>
            Saved(await new SchoolSetup(await rc.DbAsync()).SaveFeeHeadAsync(req.Id, req.Code, req.Name, req.NameUr, req.Kind, req.SortOrder ?? 100, req.IsActive ?? true), "Fee head saved."));
        g.MapPost("settings/fee-structure", async (FeeStructureRequest req, RequestContext rc) =>
        {
            var s = new SchoolSetup(await rc.DbAsync());
            // Both key levels go through Id and each amount goes through Amount. For example
            // {"<class>": {"<head>": 500, "<head2>": "250"}} gives amounts "500" and "250". A JSON
            // null amount reaches the dictionary as null.
            var grid = (req.Grid ?? []).ToDictionary(c => Id(c.Key),
                c => (IReadOnlyDictionary<Guid, string>)c.Value.ToDictionary(h => Id(h.Key), h => Amount(h.Value)!));
            // One frequency for the school, or one per class
            var everywhere = "monthly";
            // Per-class frequencies start from Frequencies. Entries in an object-valued Frequency
            // then overwrite them for the same class: Frequencies {"<c>":"monthly"} with Frequency
            // {"<c>":"termly"} leaves "termly".
            var per = (req.Frequencies ?? []).ToDictionary(f => Id(f.Key), f => f.Value);
            // A string Frequency only replaces the school-wide default; a JSON null string keeps
            // "monthly". A non-string value inside the object is stored as its raw JSON, so 3
            // becomes "3".
            if (req.Frequency is { ValueKind: System.Text.Json.JsonValueKind.String } sv) everywhere = sv.GetString() ?? "monthly";
            else if (req.Frequency is { ValueKind: System.Text.Json.JsonValueKind.Object } o)
                foreach (var f in o.EnumerateObject())
                    per[Id(f.Name)] = f.Value.ValueKind == System.Text.Json.JsonValueKind.String ? f.Value.GetString() ?? "" : f.Value.GetRawText();
            // DueDay falls back to 10 when omitted. EffectiveFrom is passed on as the raw string
            // and may be null.
            var n = await s.SaveFeeStructureAsync(grid, everywhere, per, req.DueDay ?? 10, req.EffectiveFrom);
            // A zero count gets its own message. Otherwise n is formatted with the invariant
            // culture for the :n placeholder, so 4 gives "4 fee(s) updated…".
            var m = n == 0 ? MonthlyFeesEndpoints.Msg("Nothing changed.")
                : MonthlyFeesEndpoints.Msg(":n fee(s) updated. Dues already created keep their amounts; new dues use these from the date you chose.", ("n", n.ToString(CultureInfo.InvariantCulture)));
            return DomainJson.Data(new { n, message = m.message, template = m.template, args = m.args }, 200);
        });
        // IsDefault is false when omitted. BankInput takes its fields in a different order from
        // the request, with AccountTitle and AccountNo before the branch fields.
        g.MapPost("settings/banks", async (BankRequest req, RequestContext rc) =>
            Saved(await new SchoolSetup(await rc.DbAsync()).SaveBankAsync(req.Id, new SchoolSetup.BankInput(
                req.BankName, req.AccountTitle, req.AccountNo, req.BranchName, req.BranchCode, req.Iban, req.IsDefault ?? false)),
                "Bank account saved — it prints on new challans."));

        g.MapGet("settings/calendar", async (RequestContext rc) =>
            DomainJson.Data(await new SchoolSetup(await rc.DbAsync()).CalendarAsync(), 200));
        g.MapPost("settings/holidays", async (HolidayRequest req, RequestContext rc) =>
        {
            // AddHolidayAsync returns the number of school days it marked, and that number fills
            // :n in the reply.
            var n = await new SchoolSetup(await rc.DbAsync()).AddHolidayAsync(req.From, req.To, req.Label);
            var m = MonthlyFeesEndpoints.Msg(":n school day(s) marked as holiday — no registers are due on them.", ("n", n.ToString(CultureInfo.InvariantCulture)));
            return DomainJson.Data(new { n, message = m.message, template = m.template, args = m.args }, 200);
        });
        // The body is optional, so a bare POST removes just the route id. The route id always
        // comes first in the list, followed by any body ids; n is whatever count
        // RemoveHolidaysAsync returns.
        g.MapPost("settings/holidays/{id:guid}/delete", async (Guid id, HolidayRemoveRequest? req, RequestContext rc) =>
        {
            // Several ids = one consecutive run removed in one go, like it was added
            var n = await new SchoolSetup(await rc.DbAsync()).RemoveHolidaysAsync([id, .. req?.Ids ?? []]);
            var m = MonthlyFeesEndpoints.Msg("Holiday removed.");
            return DomainJson.Data(new { id, n, message = m.message, template = m.template, args = m.args }, 200);
        });
        g.MapPost("settings/sessions", async (SessionRequest req, RequestContext rc) =>
            Saved(await new SchoolSetup(await rc.DbAsync()).SaveSessionAsync(req.Id, req.Name, req.StartsOn, req.EndsOn), "Session saved."));

        // This route wraps the campus list in its own data property, unlike the other read routes,
        // which pass their result straight to DomainJson.Data.
        g.MapGet("settings/campuses", async (RequestContext rc) =>
            DomainJson.Data(new { data = await new SchoolSetup(await rc.DbAsync()).CampusesAsync() }, 200));
        g.MapPost("settings/campuses", async (CampusRequest req, RequestContext rc) =>
            Saved(await new SchoolSetup(await rc.DbAsync()).SaveCampusAsync(req.Id, new SchoolSetup.CampusInput(
                req.Name, req.Code, req.SeriesPrefix, req.City, req.Address, req.Phone, req.Ntn)), "Campus saved."));

        // Only gateway status is read here; read_only and the note tell the client that nothing on
        // this route can be changed from the campus side.
        g.MapGet("settings/online-payments", async (RequestContext rc) =>
        {
            var gws = await new OnlineGatewayStatus(await rc.DbAsync()).GatewaysAsync();
            return DomainJson.Data(new
            {
                data = gws,
                read_only = true,
                note = "Online payment gateways and their keys are set up in DraraRix online (Settings → Online fee payment); the keys never come to the campus computer. Paid online fees arrive here as receipts.",
            }, 200);
        });
    }
}
