/*
 * Exposes admissions and bulk student import as HTTP endpoints, all under one route group whose
 * DeviceAuth("staff_device") filter runs before every handler below. Each handler opens the
 * request's database through RequestContext, builds a fresh AdmissionService or StudentImport over
 * it, and wraps the result in DomainJson.Data; creating endpoints answer 201. Imports go in steps:
 * upload a file, view its parsed rows, then commit it. The upload handler takes a file either as
 * multipart form data or as a JSON body, and reduces both to a filename plus raw bytes before
 * handing them to StudentImport.
 */
using DraraRix.Core;
using DraraRix.Core.Students;
using Microsoft.AspNetCore.Http;

namespace DraraRix.Server.Api;

/// <summary>Admission register and staff CSV import over
/// HTTP — they sit behind the device check like the rest of the staff portal.</summary>
public static class AdmissionsEndpoints
{
    /// <summary>
    /// Copied field by field into AdmissionService.NewGuardian when an admission also creates a
    /// guardian.
    /// </summary>
    public record GuardianInput(string FullName, string Relation, string Phone, string Cnic);

    /// <summary>
    /// A null Guardian means no new guardian is created; FamilyId, FamilyName and GuardianIds are
    /// passed through unchanged for the service to resolve.
    /// </summary>
    public record AdmitRequest(
        string FullName, string? FullNameUr, string? FatherName, string Gender,
        string? DateOfBirth, string? BFormNo, string? PreviousSchool,
        Guid? SectionId, string? RollNo, string? SubjectGroup, string? AdmittedOn,
        Guid? FamilyId, string? FamilyName, Guid[]? GuardianIds,
        GuardianInput? Guardian, string[]? Rights);

    /// <summary>A CSV file sent as multipart, or as JSON with the content
    /// base64-encoded (or as plain text) — whichever the desk client speaks.</summary>
    public record UploadRequest(string? Filename, string? ContentBase64, string? Csv);

    /// <param name="api">The /api/v1 route group.</param>
    public static void Map(RouteGroupBuilder api)
    {
        // The empty prefix keeps every route path as written while putting all of them behind the
        // device filter.
        var group = api.MapGroup("")
            .AddEndpointFilter(new DeviceAuth("staff_device"));

        // ----- Admissions --------------------------------------------------
        group.MapGet("admissions",
            async (HttpContext http, RequestContext rc) =>
            {
                // Search text and paging are both taken from the incoming request by ListQuery,
                // the same way the imports list does it.
                var data = await new AdmissionService(await rc.DbAsync())
                    .RegisterAsync(ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request));
                return DomainJson.Data(data);
            });

        // The admit form's guardian & reference options
        group.MapGet("admissions/form", async (string? family, RequestContext rc) =>
        {
            var data = await new AdmissionService(await rc.DbAsync()).FormAsync(family);
            return DomainJson.Data(data);
        });

        group.MapPost("admissions", async (AdmitRequest req, RequestContext rc) =>
        {
            // DeskAdmission is built positionally and its order differs from AdmitRequest, since
            // SectionId comes second. Any change to either record must keep these arguments lined
            // up with DeskAdmission's parameters.
            var admitted = await new AdmissionService(await rc.DbAsync()).AdmitFromDeskAsync(
                new AdmissionService.DeskAdmission(
                    req.FullName, req.SectionId, req.FullNameUr, req.FatherName,
                    req.Gender, req.DateOfBirth, req.BFormNo, req.PreviousSchool,
                    req.RollNo, req.SubjectGroup, req.AdmittedOn, req.FamilyId,
                    req.FamilyName, req.GuardianIds,
                    req.Guardian is null ? null
                        : new AdmissionService.NewGuardian(
                            req.Guardian.FullName, req.Guardian.Relation, req.Guardian.Phone, req.Guardian.Cnic),
                    req.Rights));
            // The response holds only the new student's id, admission number and family id, plus a
            // fixed message.
            return DomainJson.Data(new
            {
                id = admitted.Id,
                admission_no = admitted.AdmissionNo,
                family_id = admitted.FamilyId,
                message = "Admission complete",
            }, StatusCodes.Status201Created);
        });

        // The student's admitted-state page: who admitted
        // them and with which rights, plus their current fee challan
        group.MapGet("admissions/{id:guid}",
            async (Guid id, RequestContext rc) =>
            {
                var data = await new AdmissionService(await rc.DbAsync()).AdmittedAsync(id);
                return DomainJson.Data(data);
            });

        // The first challan: a challan built from the admission slip's fee
        // snapshot
        group.MapPost("admissions/{id:guid}/challan", async (Guid id, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // The challan's fields are copied one by one, so a new field on the challan does not
            // reach the response unless it is added here.
            var challan = await new AdmissionService(db).FirstChallanAsync(id);
            return DomainJson.Data(new
            {
                id = challan.id,
                challan_no = challan.challan_no,
                amount_due = challan.amount_due,
                status = challan.status,
                snapshot_id = challan.snapshot_id,
                family_id = challan.family_id,
            }, StatusCodes.Status201Created);
        });

        // ----- Bulk student import ----------------------------------------
        // The CSV template a roll is filled from
        group.MapGet("imports/template", () =>
            Results.File(new System.Text.UTF8Encoding(false).GetBytes(StudentImport.Template()),
                "text/csv; charset=UTF-8",
                "drararix-student-import-template.csv"));

        // Pages through past imports using the same search and paging helpers as the admissions
        // register.
        group.MapGet("imports", async (HttpContext http, RequestContext rc) =>
        {
            var data = await new StudentImport(await rc.DbAsync()).RecentPageAsync(
                ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request));
            return DomainJson.Data(data);
        });

        group.MapPost("imports", async (HttpContext http, RequestContext rc) =>
        {
            string? name;
            byte[]? content;
            if (http.Request.HasFormContentType)
            {
                var form = await http.Request.ReadFormAsync();
                var file = form.Files.GetFile("file");
                name = file?.FileName;
                // StudentImport::importRules — max:5120 means kilobytes
                if (file is not null && file.Length > 5 * 1024 * 1024)
                {
                    throw new DomainError("validation_failed",
                        "The file field must not be greater than 5120 kilobytes.", 422);
                }
                // A form without a "file" part leaves content null, and UploadAsync decides how to
                // report that.
                if (file is not null)
                {
                    // The whole upload is buffered in memory, which the size check above caps at 5
                    // MB for multipart.
                    await using var ms = new MemoryStream();
                    await file.CopyToAsync(ms);
                    content = ms.ToArray();
                }
                else
                {
                    content = null;
                }
            }
            else
            {
                // An empty JSON body becomes an all-null request, so it ends up with null name and
                // content rather than failing here.
                var req = await http.Request.ReadFromJsonAsync<UploadRequest>(DomainJson.Options)
                          ?? new UploadRequest(null, null, null);
                name = req.Filename;
                try
                {
                    // When both fields are present, ContentBase64 wins and Csv is ignored.
                    if (!string.IsNullOrEmpty(req.ContentBase64))
                    {
                        content = Convert.FromBase64String(req.ContentBase64);
                    }
                    else if (!string.IsNullOrEmpty(req.Csv))
                    {
                        // Plain CSV text is turned into UTF-8 bytes, so both JSON forms reach
                        // UploadAsync as bytes.
                        content = System.Text.Encoding.UTF8.GetBytes(req.Csv);
                    }
                    else
                    {
                        content = null;
                    }
                }
                catch (FormatException)
                {
                    // Malformed base64 gives the same 422 validation error as an unsupported file,
                    // so the client sees one message for both.
                    throw new DomainError("validation_failed",
                        "Upload a CSV or Excel (.xlsx) file.", 422);
                }
            }

            var result = await new StudentImport(await rc.DbAsync()).UploadAsync(name, content);
            return DomainJson.Data(result, StatusCodes.Status201Created);
        });

        group.MapGet("imports/{id:guid}",
            async (Guid id, string? only, RequestContext rc) =>
            {
                // The filter is on only when the query value is exactly "errors"; it is off when
                // the value is missing or anything else.
                var data = await new StudentImport(await rc.DbAsync()).ShowAsync(id, only == "errors");
                return DomainJson.Data(data);
            });

        group.MapPost("imports/{id:guid}/commit", async (Guid id, RequestContext rc) =>
        {
            var result = await new StudentImport(await rc.DbAsync()).CommitAsync(id);
            // The counts are formatted with the invariant culture so the digits do not change with
            // the server's locale.
            var values = new Dictionary<string, string>
            {
                ["imported"] = result.Imported.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["skipped"] = result.Skipped.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["failed"] = result.Failed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
            // The failed clause appears only when Failed > 0. For example, 10 imported, 2 skipped
            // and 0 failed picks the shorter template, which reads "10 students imported, 2
            // skipped."
            var tmpl = result.Failed > 0
                ? ":imported students imported, :skipped skipped, :failed failed."
                : ":imported students imported, :skipped skipped.";
            // The response carries the raw template and its values next to the filled message.
            return DomainJson.Data(new
            {
                imported = result.Imported,
                skipped = result.Skipped,
                failed = result.Failed,
                message = Text.Fill(tmpl, values),
                message_key = tmpl,
                message_values = values,
            });
        });
    }
}
