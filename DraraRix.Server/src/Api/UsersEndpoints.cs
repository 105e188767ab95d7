using DraraRix.Core.Access;
using DraraRix.Core.Settings;

namespace DraraRix.Server.Api;

/// <summary>
/// The user management endpoints for staff devices: the people list with paging and search, and
/// creating, changing, deactivating and password resets. Deactivating a person signs them out of
/// every device. Also the role library and saving a role's permission set.
/// </summary>
public static class UsersEndpoints
{
    /// <summary>One granted role: the role and the campus it applies to.</summary>
    public sealed record RoleGrantRequest(string RoleId, string CampusId);

    /// <summary>New sign-in: name, username, a first temporary password, mobile, their roles and an optional email.</summary>
    public sealed record NewUserRequest(
        string Name,
        string Username,
        string Password,
        string? Phone,
        IReadOnlyList<RoleGrantRequest> Roles,
        string? Email = null);

    /// <summary>Change a sign-in's name, mobile, roles and email.</summary>
    public sealed record UserRequest(string Name, string? Phone, IReadOnlyList<RoleGrantRequest> Roles, string? Email = null);

    /// <summary>Activate or deactivate one sign-in. False signs the person out of every device.</summary>
    public sealed record ActiveRequest(bool? Active);

    /// <summary>Replace one sign-in's password.</summary>
    public sealed record PasswordRequest(string Password);

    /// <summary>Create or change one role: its name and its whole permission set.</summary>
    public sealed record RoleRequest(Guid? RoleId, string Name, IReadOnlyList<string> Permissions);

    public static void Map(RouteGroupBuilder api)
    {
        // An empty prefix keeps the parent group's routes unchanged; the group exists only so that
        // every endpoint below requires the staff_device filter.
        var users = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        users.MapGet("settings/users", async (HttpContext http, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var manager = new UsersAndRoles(db);
            // Search text and paging both come from the query string, so this GET carries no body.
            var page = await manager.UsersPageAsync(ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request));
            // The current sign-in's id is returned with the page, alongside the role and campus
            // choices the edit form offers.
            return DomainJson.Data(new
            {
                page,
                roles = await manager.RoleChoicesAsync(),
                campuses = await manager.CampusChoicesAsync(),
                userId = db.UserId
            });
        });

        users.MapPost("settings/users", async (NewUserRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // The temporary password goes through as given; the reply text asks staff to pass it
            // to the person themselves.
            var id = await new UsersAndRoles(db).CreateAsync(req.Name, req.Email, req.Phone, req.Password, Grants(req.Roles), req.Username);
            // Only creation answers 201; every other save uses the default 200.
            return Saved(id, "Sign-in created. Share the email or mobile number and the password with the person.", StatusCodes.Status201Created);
        });

        users.MapPost("settings/users/{id:guid}", async (Guid id, UserRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new UsersAndRoles(db).UpdateAsync(id, req.Name, req.Email, req.Phone, Grants(req.Roles));
            return Saved(id, "Saved. The new roles apply from their next page.");
        });

        users.MapPost("settings/users/{id:guid}/active", async (Guid id, ActiveRequest req, RequestContext rc) =>
        {
            // A missing or null Active counts as false, so an empty body deactivates the sign-in
            // rather than leaving it as it was.
            var on = req.Active ?? false;
            var db = await rc.DbAsync();
            await new UsersAndRoles(db).SetActiveAsync(id, on);
            return Saved(id, on ? "Sign-in reactivated." : "Sign-in deactivated — signed out of every device.");
        });

        users.MapPost("settings/users/{id:guid}/password", async (Guid id, PasswordRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            await new UsersAndRoles(db).ResetPasswordAsync(id, req.Password);
            return Saved(id, "Password changed; devices that used the old one are signed out.");
        });

        // The role library plus every permission a role definition may carry.
        users.MapGet("settings/roles", async (RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            return DomainJson.Data(new
            {
                roles = await new UsersAndRoles(db).RolesAsync(),
                permissions = PermissionGroups.All
            });
        });

        // Create or edit one role with its whole permission set.
        users.MapPost("settings/roles", async (RoleRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A null RoleId is passed on as is, and the returned id is the one reported back.
            var id = await new UsersAndRoles(db).SaveRoleAsync(req.RoleId, req.Name, req.Permissions);
            return Saved(id, "Role saved — it applies to everyone who has it.");
        });
    }

    /// <summary>
    /// A null role list becomes an empty sequence, so a request without roles is passed on as no
    /// grants instead of failing here.
    /// </summary>
    private static IEnumerable<UsersAndRoles.RoleGrant> Grants(IReadOnlyList<RoleGrantRequest>? roles) =>
        (roles ?? Array.Empty<RoleGrantRequest>())
            .Select(r => new UsersAndRoles.RoleGrant(r.RoleId, r.CampusId));

    private static IResult Saved(Guid id, string template, int status = 200)
    {
        // The message is built by MonthlyFeesEndpoints.Msg, so every save reply carries the text,
        // its template and its arguments in the same shape.
        var m = MonthlyFeesEndpoints.Msg(template);
        return DomainJson.Data(new { id, message = m.message, template = m.template, messageArgs = m.args }, status);
    }
}
