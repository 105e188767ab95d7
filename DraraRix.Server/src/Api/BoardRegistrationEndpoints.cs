using DraraRix.Core;
using DraraRix.Core.Data;
using DraraRix.Core.Students;
using Microsoft.AspNetCore.Http.HttpResults;

namespace DraraRix.Server.Api;

// The end-of-year Board Exam Registration sheet (রেজিস্ট্রেশন শীট) for the chosen exam sections.
// Every endpoint here needs the `staff_device` claim.
public static class BoardRegistrationEndpoints
{
    public sealed record DetailsRequest(string? Religion, string? Nationality, string? Address);

    public static void Map(RouteGroupBuilder api)
    {
        // The empty-prefix group exists only so the staff_device filter covers every route mapped
        // below, without changing their paths.
        var g = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        // Everything one render needs: the exam-grade sections (the first ticked by default), the
        // candidates for the chosen sections, and the religion list.
        g.MapGet("board-registration",
            async (Guid[]? sections, RequestContext rc) =>
            {
                var campus = await rc.DbAsync();
                var board = new BoardRegistration(campus);
                var options = await board.SectionsAsync();
                // With no sections in the query, the first offered section is used; with no
                // sections offered at all, chosen is empty and the candidate list comes back for
                // nothing.
                var chosen = sections is { Length: > 0 } ? sections : options.Take(1).Select(s => s.id).ToArray();
                var candidates = await board.CandidatesAsync(chosen);
                return DomainJson.Data(new
                {
                    sections = options, chosen, candidates, religions = BoardRegistration.Religions,
                    readyCount = candidates.Count(r => r.ready),
                });
            });

        // Nationality / address / religion the school fills in.
        g.MapPost("board-registration/students/{id:guid}",
            async (Guid id, DetailsRequest req, RequestContext rc) =>
            {
                var campus = await rc.DbAsync();
                await new BoardRegistration(campus).SaveDetailsAsync(id,
                    new BoardRegistration.Details(req.Religion, req.Nationality, req.Address));
                // The reply reuses the monthly-fees message shape, so clients read message,
                // template and args the same way here.
                var m = MonthlyFeesEndpoints.Msg("Saved.");
                return DomainJson.Data(new { id, message = m.message, template = m.template, args = m.args });
            });

        // The sheet filled and downloaded as one UTF-8 CSV.
        g.MapGet("board-registration/csv",
            async (Guid[]? sections, RequestContext rc) =>
            {
                var campus = await rc.DbAsync();
                // A missing sections query becomes an empty array here rather than defaulting to
                // the first section as the render does.
                var csv = await new BoardRegistration(campus).CsvAsync(sections ?? []);
                // Encoding is built without a byte order mark, so the first bytes of the file are
                // the first header cell.
                return Results.File(new System.Text.UTF8Encoding(false).GetBytes(csv),
                    "text/csv; charset=UTF-8",
                    "board-registration-" + Clock.Today().ToString("yyyy-MM-dd") + ".csv");
            });

        // The candidates' photos downloaded as one ZIP.
        g.MapGet("board-registration/photos",
            async (Guid[]? sections, RequestContext rc) =>
            {
                var campus = await rc.DbAsync();
                var zip = await new BoardRegistration(campus).PhotosZipAsync(sections ?? []);
                return Results.File(zip, "application/zip",
                    "board-photos-" + Clock.Today().ToString("yyyy-MM-dd") + ".zip");
            });
    }
}
