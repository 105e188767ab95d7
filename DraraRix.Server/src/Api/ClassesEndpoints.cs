/*
 * Exposes HTTP endpoints for reading and maintaining school classes and sections, all behind one
 * device-auth filter. Each handler opens the request's database, wraps it in a fresh SchoolSetup,
 * performs one load, save or delete, and returns the result through DomainJson.Data. Write
 * handlers answer with the affected id plus the message, template and args from
 * MonthlyFeesEndpoints.Msg.
 */
using DraraRix.Core;
using DraraRix.Core.Settings;

namespace DraraRix.Server.Api;

/// <summary>
/// Classes / sections maintenance (staff_device only).
/// </summary>
public static class ClassesEndpoints
{
    public sealed record ClassRequest(Guid? Id, string Name, string? NameUr, int? LevelOrder);
    public sealed record SectionRequest(
        Guid? Id,
        Guid? ClassId,
        string Name,
        string? Medium,
        string? Shift,
        int? Capacity,
        Guid? ClassTeacherId);

    public static void Map(RouteGroupBuilder api)
    {
        // The empty-prefix subgroup applies the filter to every route below it without changing
        // their paths.
        var admin = api
            .MapGroup("")
            .AddEndpointFilter(new DeviceAuth("staff_device"));

        // Returns classes, the current session and teachers in one payload, read one after another
        // from the same SchoolSetup.
        admin.MapGet("settings/classes", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var setup = new SchoolSetup(db);
            var classes = await setup.ClassesAsync();
            var session = await setup.CurrentSessionAsync();
            var teachers = await setup.TeachersAsync();
            return DomainJson.Data(new { classes, session, teachers });
        });

        admin.MapPost("settings/classes", async (ClassRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A missing LevelOrder is saved as 1.
            var id = await new SchoolSetup(db).SaveClassAsync(
                req.Id, req.Name, req.NameUr, req.LevelOrder ?? 1);
            var msg = MonthlyFeesEndpoints.Msg("Class saved.");
            return DomainJson.Data(new { id, msg.message, msg.template, msg.args });
        });

        admin.MapPost("settings/sections", async (SectionRequest req, RequestContext rc) =>
        {
            // A null ClassId is rejected with a 404 before the database is opened.
            if (req.ClassId is null)
                throw new DomainError("not_found", "Class not found.", 404);
            var db = await rc.DbAsync();
            var id = await new SchoolSetup(db).SaveSectionAsync(
                req.Id, req.ClassId.Value, req.Name, req.Medium, req.Shift,
                req.Capacity, req.ClassTeacherId);
            var msg = MonthlyFeesEndpoints.Msg("Section saved.");
            return DomainJson.Data(new { id, msg.message, msg.template, msg.args });
        });

        // The guid constraint stops non-GUID ids from matching this route, and the handler returns
        // the removed id.
        admin.MapPost("settings/sections/{id:guid}/delete", async (Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new SchoolSetup(db).DeleteSectionAsync(id);
            var msg = MonthlyFeesEndpoints.Msg("Section removed.");
            return DomainJson.Data(new { id, msg.message, msg.template, msg.args });
        });
    }
}
