using DraraRix.Core;
using DraraRix.Core.Academics;

namespace DraraRix.Server.Api;

/// <summary>
/// The day-to-day academics: the teacher diary (homework and notes) and the notices
/// published on the parent portal.
/// </summary>
public static class AcademicsEndpoints
{
    /// <summary>One row a teacher asks to write in the diary: the form's kind, what's due, when.</summary>
    public sealed record DiaryRequest(Guid? SectionId, Guid? SubjectId, string Kind,
        string Body, string ForDate, string DueOn);

    /// <summary>One notice a staff member asks to publish on the parent portal.</summary>
    public sealed record NoticeRequest(string Title, string Body, string Audience,
        List<Guid>? SectionIds, bool? NeedsAck, string PublishOn, string ExpiresOn);

    public static void Map(RouteGroupBuilder api)
    {
        // Every route in this group runs behind the staff_device check, so a new route added to a
        // here inherits it; one mapped on api directly would not.
        var a = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        // Reading the diary: the day's entries, the sections, the viewer's own section
        // and whether the viewer may see all of them.
        a.MapGet("diary", async (string? date, Guid? section, RequestContext rc) =>
        {
            // The connection is disposed when the handler returns, so every awaited query must
            // finish inside it.
            await using var db = await rc.DbAsync();
            var d = new Diary(db);
            // An unparseable or absent date falls back to today rather than failing the request.
            var when = SchoolDates.TryParse(date) ?? Clock.Today();
            var r = await d.DayAsync(when, section);
            return DomainJson.Data(new
            {
                r.date, r.entries, r.sections, r.without, r.mine, r.can_all,
                subjects = await d.SubjectsAsync(),
                kinds = Diary.Kinds
            });
        });

        // Write into the diary.
        a.MapPost("diary", async (DiaryRequest req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            var id = await new Diary(db).PostAsync(new Diary.Post(
                req.SectionId, req.SubjectId, req.Kind, req.Body, req.ForDate, req.DueOn));
            // The message wording comes from the fee endpoints' helper, so the response carries
            // the same message, template and args fields as other writes.
            var m = MonthlyFeesEndpoints.Msg("Written in the diary. Parents see it on the portal.");
            // 201 marks a newly created entry; the withdraw route below returns the default status
            // instead.
            return DomainJson.Data(new { id, m.message, m.template, m.args }, 201);
        });

        // Withdrawal is a POST to its own route rather than a DELETE, and the response echoes the
        // id back.
        a.MapPost("diary/{id:guid}/withdraw", async (Guid id, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            await new Diary(db).WithdrawAsync(id);
            var m = MonthlyFeesEndpoints.Msg("Diary entry withdrawn.");
            return DomainJson.Data(new { id, m.message, m.template, m.args });
        });

        // Reading notices: a searchable, paged list, with the sections to target.
        a.MapGet("notices", async (HttpContext http, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            var d = new Diary(db);
            return DomainJson.Data(new
            {
                notices = await d.NoticesPageAsync(ListQuery.Search(http.Request),
                    ListQuery.PageRequest(http.Request)),
                sections = await d.SectionsAsync()
            });
        });

        // Publish a notice on the parent portal.
        a.MapPost("notices", async (NoticeRequest req, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            var id = await new Diary(db).PublishNoticeAsync(new Diary.NoticeInput(req.Title,
                req.Body, req.Audience, req.SectionIds, req.NeedsAck == true,
                req.PublishOn, req.ExpiresOn));
            var m = MonthlyFeesEndpoints.Msg("Notice published on the parent portal.");
            return DomainJson.Data(new { id, m.message, m.template, m.args }, 201);
        });

        // A notice's acknowledgements: who has acknowledged it, and who has not.
        a.MapGet("notices/{id:guid}", async (Guid id, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            var view = await new Diary(db).AcknowledgementsAsync(id);
            return DomainJson.Data(view);
        });

        a.MapPost("notices/{id:guid}/withdraw", async (Guid id, RequestContext rc) =>
        {
            await using var db = await rc.DbAsync();
            await new Diary(db).WithdrawNoticeAsync(id);
            var m = MonthlyFeesEndpoints.Msg("Notice withdrawn; parents no longer see it.");
            return DomainJson.Data(new { id, m.message, m.template, m.args });
        });
    }
}
