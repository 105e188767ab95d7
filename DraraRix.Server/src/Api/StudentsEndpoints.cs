/*
 * Maps the staff app's HTTP routes for students and guardians onto one route group guarded by a
 * staff-device filter. Each handler gets a database from the request context and passes the query
 * or bound body to the core StudentDirectory, StudentProfile or StudentRecords classes, built
 * fresh per request. It returns the result wrapped as a data object. Responses go through shared
 * static serialiser options that write snake_case names and money as exact text; no other state is
 * kept between calls.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraraRix.Core;
using DraraRix.Core.Students;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace DraraRix.Server.Api;

/// <summary>Students and guardians — the Student Information System (staff app).</summary>
public static class StudentsEndpoints
{
    /// <summary>
    /// Used by Data for every response: web defaults plus snake_case property names, dictionary
    /// keys kept exactly as written because the key policy is null, and decimals handled by
    /// MoneyText.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        // The app reads snake_case (like everything else it posts); the core
        // serialises money as exact text.
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = null,
        Converters = { new MoneyText() },
    };

    /// <summary>Money as an exact two-decimal text, both ways.</summary>
    private sealed class MoneyText : JsonConverter<decimal>
    {
        /// <summary>
        /// Accepts both a JSON string, parsed by Money.Of, and a bare JSON number, so "12.50" and
        /// 12.5 both read as decimals.
        /// </summary>
        public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.TokenType == JsonTokenType.String ? Money.Of(reader.GetString()) : reader.GetDecimal();
        /// <summary>
        /// Every decimal is written as a string from Money.Text rather than as a JSON number.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options)
            => writer.WriteStringValue(Money.Text(value));
    }

    /// <summary>
    /// Wraps any payload under a single data property; status defaults to 200, and the
    /// guardian-link and family-login creation routes pass 201.
    /// </summary>
    private static IResult Data(object data, int status = 200) =>
        Results.Json(new { data }, Json, statusCode: status);

    public static void Map(RouteGroupBuilder api)
    {
        // The empty prefix keeps routes at the parent group's path while attaching DeviceAuth with
        // "staff_device" to every route mapped on g below.
        var g = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        g.MapGet("students", async (HttpContext http, RequestContext rc) =>
        {
            var q = http.Request.Query;
            // A missing or malformed section or class id makes Guid.TryParse fail, so that filter
            // becomes null and is dropped instead of causing an error; owes goes through Bool, so
            // an absent value means false.
            var filters = new StudentDirectory.Filters(
                Q: q["q"].ToString(),
                Section: Guid.TryParse(q["section"], out var sid) ? sid : null,
                Class: Guid.TryParse(q["class"], out var cid) ? cid : null,
                Status: q["status"].ToString(),
                Owes: Bool(q["owes"]),
                Sort: q["sort"].ToString());
            // Page size and position come from ListQuery.PageRequest reading the same request.
            var page = await new StudentDirectory(await rc.DbAsync()).ListAsync(filters, ListQuery.PageRequest(http.Request));
            return Data(page);
        });

        g.MapGet("students/sections", async (RequestContext rc) =>
            Data(await new StudentDirectory(await rc.DbAsync()).SectionsAsync()));

        // The guid route constraint means an id that is not a GUID does not match this route at
        // all.
        g.MapGet("students/{id:guid}", async (Guid id, RequestContext rc) =>
            Data(await new StudentProfile(await rc.DbAsync()).LoadAsync(id)));

        g.MapPost("students/{id:guid}/details", async (Guid id, DetailsRequest req, RequestContext rc) =>
        {
            await new StudentRecords(await rc.DbAsync()).UpdateDetailsAsync(id, new StudentRecords.Details(
                req.FullName, req.FullNameUr, req.FatherName, req.Gender, req.DateOfBirth, req.BFormNo, req.PreviousSchool));
            return Data(new { message = "Details saved." });
        });

        g.MapPost("students/{id:guid}/section", async (Guid id, SectionRequest req, RequestContext rc) =>
        {
            // A missing section id is passed on as Guid.Empty, and MoveSectionAsync decides what
            // happens with it.
            await new StudentRecords(await rc.DbAsync()).MoveSectionAsync(id, req.SectionId ?? Guid.Empty, req.RollNo, req.Reason);
            return Data(new { message = "Section changed. Registers and timetable follow the new section from today; past attendance stays where it was taken." });
        });

        g.MapPost("students/{id:guid}/leave", async (Guid id, LeaveRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var cancelled = await new StudentRecords(db).LeaveAsync(id, req.Status, req.On, req.Reason);
            // Worked example: with cancelled = 3 the message reads "Leaving recorded. 3 future
            // due(s) that were not paid or on a challan were cancelled. Anything owed up to the
            // leaving date is still owed."; with 0 the middle sentence is left out. The count is
            // formatted with invariant culture.
            var msg = "Leaving recorded." + (cancelled > 0
                ? " " + Text.Fill(":n future due(s) that were not paid or on a challan were cancelled.",
                    new Dictionary<string, string> { ["n"] = cancelled.ToString(CultureInfo.InvariantCulture) })
                : "") + " Anything owed up to the leaving date is still owed.";
            return Data(new { cancelled, message = msg });
        });

        // ---- guardians ----

        g.MapPost("students/{id:guid}/guardians", async (Guid id, GuardianRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // An omitted is_primary is sent as false, and the new link id is returned under link
            // with status 201.
            var linkId = await new StudentRecords(db).LinkGuardianAsync(id, new StudentRecords.GuardianLink(
                req.GuardianId, req.FullName, req.Phone, req.Cnic, req.Relation, req.IsPrimary ?? false, req.Rights));
            return Data(new { link = linkId, message = "Guardian linked with the rights you chose." }, 201);
        });

        g.MapPost("guardian-links/{link:guid}/rights", async (Guid link, RightsRequest req, RequestContext rc) =>
        {
            // Here too an omitted is_primary counts as false, so saving rights without it sends
            // false.
            await new StudentRecords(await rc.DbAsync()).SetRightsAsync(link, req.Rights, req.IsPrimary ?? false);
            return Data(new { message = "Guardian rights saved — the family app follows them at once." });
        });

        g.MapPost("guardian-links/{link:guid}/remove", async (Guid link, ReasonRequest req, RequestContext rc) =>
        {
            await new StudentRecords(await rc.DbAsync()).RevokeGuardianAsync(link, req.Reason);
            return Data(new { message = "Guardian removed from this child. They no longer see anything about them." });
        });

        // Family login
        g.MapPost("guardians/{guardian:guid}/login", async (Guid guardian, LoginRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var records = new StudentRecords(db);
            // Email and phone are both passed along, and the login echoed back is whatever
            // LoginOfAsync reports for the new user id.
            var user = await records.FamilyLoginAsync(
                guardian, req.Email, req.Phone, req.Password, req.Username);
            var login = await records.LoginOfAsync(user);
            // The same login value is returned twice, under login and under phone.
            return Data(new
            {
                user_id = user,
                login,
                phone   = login,
                message = "Family login created. Give the mobile number (or email) and the password to the guardian — they sign in at the school’s web address.",
            }, 201);
        });

        g.MapPost("guardians/{guardian:guid}/login/reset", async (Guid guardian, LoginRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Only the password from the body is used here; username, email and phone are ignored.
            var login = await new StudentRecords(db).ResetFamilyLoginAsync(guardian, req.Password);
            return Data(new
            {
                login,
                phone   = login,
                message = "New password set. Give it to the guardian; their other devices are signed out.",
            });
        });

        g.MapPost("guardians/{guardian:guid}/login/active", async (Guid guardian, ActiveRequest req, RequestContext rc) =>
        {
            // A missing or null active flag counts as false, which switches the family login off.
            var on = req.Active ?? false;
            var db = await rc.DbAsync();
            await new StudentRecords(db).SetFamilyLoginActiveAsync(guardian, on);
            return Data(new
            {
                active = on,
                message = on ? "Family login switched on again." : "Family login switched off; it is signed out everywhere and sees nothing.",
            });
        });
    }

    // ---- request bodies ----

    public sealed record DetailsRequest(string? FullName, string? FullNameUr, string? FatherName, string? Gender,
        string? DateOfBirth, string? BFormNo, string? PreviousSchool);
    public sealed record SectionRequest(Guid? SectionId, string? RollNo, string? Reason);
    public sealed record LeaveRequest(string? Status, string? On, string? Reason);
    public sealed record GuardianRequest(Guid? GuardianId, string? FullName, string? Phone, string? Cnic, string? Relation,
        bool? IsPrimary, string[]? Rights);
    public sealed record RightsRequest(string[]? Rights, bool? IsPrimary);
    public sealed record ReasonRequest(string? Reason);
    /// <summary>
    /// Email and Phone default to null, so a body that omits them still binds.
    /// </summary>
    public sealed record LoginRequest(string? Username, string? Password, string? Email = null, string? Phone = null);
    public sealed record ActiveRequest(bool? Active);

    /// <summary>
    /// Trims and lowercases the value; only "1", "true", "on" and "yes" count as true. For example,
    /// " Yes " becomes "yes" and gives true, while null, empty, "0" or "no" give false.
    /// </summary>
    private static bool Bool(string? v)
    {
        var s = v?.Trim().ToLowerInvariant();
        return s is "1" or "true" or "on" or "yes";
    }
}
