/*
 * Exposes the inquiry HTTP endpoints for listing, creating, viewing, following up, reading
 * admission input and admitting, and supplies middleware that refuses requests while the integrity
 * monitor reports a lock. Each endpoint gets the database from the request context and builds a
 * fresh Inquiries service over it. The detail and follow-up endpoints share one page builder. The
 * gate checks the monitor's current result on every request and either calls the next delegate or
 * throws a domain error with status 423.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Data;
using DraraRix.Core.Students;
using DraraRix.Core.Support;
using DraraRix.Update;
using DraraRix.Update.Integrity;

namespace DraraRix.Server.Api;

public static class InquiriesEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        // The empty prefix keeps the parent group's paths and only adds the device filter, built
        // with "staff_device", to every route below.
        var g = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        g.MapGet("inquiries", async (string? view, string? status, string? source, string? q, HttpContext http, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var svc = new Inquiries(db);
            var page = await svc.PageAsync(view, status, source, q, ListQuery.PageRequest(http.Request));
            // SummaryAsync receives none of the request's filters, unlike the page call above.
            var sum = await svc.SummaryAsync();
            return DomainJson.Data(new
            {
                page,
                summary = sum,
                view = view ?? "open",
                status,
                source,
                q,
                classes = (await svc.ClassesAsync()).Select(c => new { id = c.Item1, name = c.Item2 }),
                sources = Inquiries.Sources,
                statuses = Inquiries.Statuses,
            });
        });

        g.MapPost("inquiries", async (Inquiries.NewInquiry req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var id = await new Inquiries(db).CreateAsync(req);
            var m = MonthlyFeesEndpoints.Msg("Inquiry saved. Follow up on the date shown.");
            return DomainJson.Data(new { id, message = m.message, template = m.template, args = m.args }, 201);
        });

        g.MapGet("inquiries/{id:guid}", async (Guid id, RequestContext rc) => DomainJson.Data(await PageAsync(rc, id)));

        g.MapPost("inquiries/{id:guid}", async (Guid id, Inquiries.FollowUp req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new Inquiries(db).UpdateAsync(id, req);
            var m = MonthlyFeesEndpoints.Msg("Saved.");
            // The page is rebuilt only after UpdateAsync finishes, so the returned inquiry and
            // events include the follow-up just saved.
            return DomainJson.Data(new { message = m.message, template = m.template, args = m.args, inquiry = await PageAsync(rc, id) });
        });

        g.MapGet("inquiries/{id:guid}/admission", async (Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            return DomainJson.Data(await new Inquiries(db).AdmissionInputAsync(id));
        });

        g.MapPost("inquiries/{id:guid}/admit", async (Guid id, AdmissionsEndpoints.AdmitRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var guardian = req.Guardian;
            // Admitting the student and marking the inquiry as admitted both run inside one
            // InTransactionAsync call, and the new student's Id links the inquiry to the
            // admission.
            var ad = await db.InTransactionAsync(async () =>
            {
                var admitted = await new AdmissionService(db).AdmitFromDeskAsync(new AdmissionService.DeskAdmission(
                    req.FullName, req.SectionId, req.FullNameUr, req.FatherName, req.Gender, req.DateOfBirth,
                    req.BFormNo, req.PreviousSchool, req.RollNo, req.SubjectGroup, req.AdmittedOn,
                    req.FamilyId, req.FamilyName, req.GuardianIds,
                    guardian == null ? null : new AdmissionService.NewGuardian(guardian.FullName, guardian.Relation, guardian.Phone, guardian.Cnic),
                    req.Rights));
                await new Inquiries(db).AdmittedAsync(id, admitted.Id);
                return admitted;
            });
            return DomainJson.Data(new { ad.Id, ad.AdmissionNo, ad.FamilyId, message = "Admission complete" }, 201);
        });
    }

    /// <summary>
    /// Merges the fields of the ShowAsync result with the source and status option lists and a
    /// canAdmit flag taken from the "students.admit" permission check.
    /// </summary>
    private static async Task<object> PageAsync(RequestContext rc, Guid id)
    {
        var db = await rc.DbAsync();
        var sh = await new Inquiries(db).ShowAsync(id);
        return new
        {
            inquiry = sh.inquiry, @class = sh.@class, student = sh.student, events = sh.events,
            sources = Inquiries.Sources, statuses = Inquiries.Statuses,
            canAdmit = await new Authorizer(db).CanAsync("students.admit"),
        };
    }
}

/// <summary>Integrity enforcement: while the shipped code does not match the baseline, every
/// request is refused with one message. Only /up and the updates API stay open.</summary>
public sealed class IntegrityGate
{
    private readonly Microsoft.AspNetCore.Http.RequestDelegate next;
    private readonly Workers.IntegrityMonitor monitor;

    /// <summary>
    /// The ":reason" placeholder is filled from the result's Reason when Refusal builds the error.
    /// </summary>
    public const string Template = "DraraRix is locked on this computer because its program files were changed. :reason " +
                                   "Reinstall DraraRix with the setup from drararix.example, or let a signed update install. " +
                                   "The school’s data is safe and the nightly backup still runs.";

    public IntegrityGate(Microsoft.AspNetCore.Http.RequestDelegate next, Workers.IntegrityMonitor monitor)
    { this.next = next; this.monitor = monitor; }

    /// <summary>
    /// "/up" must match exactly, ignoring case. The updates prefix matches by whole segments, so
    /// "/api/v1/updates/check" is open but "/api/v1/updatesx" is not.
    /// </summary>
    public static bool Open(Microsoft.AspNetCore.Http.PathString path) =>
        path.Equals("/up", StringComparison.OrdinalIgnoreCase) ||
        path.StartsWithSegments("/api/v1/updates", StringComparison.OrdinalIgnoreCase);

    public Task InvokeAsync(Microsoft.AspNetCore.Http.HttpContext http)
    {
        // The monitor's result is read once, so the lock check and the refusal details come from
        // the same snapshot.
        var r = monitor.Current;
        if (!r.Locked || Open(http.Request.Path)) return next(http);
        throw Refusal(r);
    }

    /// <summary>
    /// A null Reason becomes an empty string for the placeholder. The details carry the reason
    /// code, version, files and changed information alongside status 423.
    /// </summary>
    public static DomainError Refusal(IntegrityResult r) =>
        DomainError.Of("integrity.locked", Template, 423, ("reason", r.Reason ?? "")).WithDetails(new
        {
            code = r.ReasonCode, version = r.Version, files = r.Files, changed = r.Changed, changedCount = r.ChangedCount,
        });
}
