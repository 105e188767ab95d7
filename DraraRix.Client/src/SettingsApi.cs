using System.Text.Json.Serialization;
using System.Net.Http.Json;

namespace DraraRix.Client;

/// <summary>The Users screen: paged staff with their role grants.</summary>
public sealed record UsersPage([property: JsonPropertyName("page")] PagedList<SettingsUser> List, IReadOnlyList<SettingsRoleChoice> Roles, IReadOnlyList<Choice> Campuses, [property: JsonPropertyName("user_id")] string? Me)
{
    /// <summary>
    /// Computed on each read rather than stored, so it always returns whatever List.Items holds and
    /// never goes stale against List. Being a body-only property, it is not a positional member.
    /// Record equality, deconstruction and with-expressions work through List, so swap List to
    /// change the users shown.
    /// </summary>
    public IReadOnlyList<SettingsUser> Users => List.Items;
}

/// <summary>One direct grant in an invite/replace: a role (+ optional campus).</summary>
public sealed record RoleGrant(string RoleId, string? CampusId = null);

/* ---- Roles & Permissions admin ---- */

/// <summary>A role as the admin grid sees it: the stable catalogue, how many
/// people hold it, and its full READ grant set (the matrix's checkbox state).</summary>
public sealed record RoleDetail(string Id, string Key, string Name, bool IsSystem, IReadOnlyList<string> Permissions, int People);

/// <summary>One permission column, with its plain-language explanation.</summary>
public sealed record PermissionOption(string Key, string Label);

/// <summary>A group of the matrix ("Campus & access", …).</summary>
public sealed record PermissionGroup(string Name, IReadOnlyList<PermissionOption> Permissions);

/// <summary>The admin screen's whole model: the roles (rows) and the
/// grantable permission groups (columns, with their ⓘ descriptions).</summary>
public sealed record RolesPage(IReadOnlyList<RoleDetail> Roles, [property: JsonPropertyName("permissions")] IReadOnlyList<PermissionGroup> Groups);

/// <summary>A subject with its code and names.</summary>
public sealed record SettingsSubject(string Id, string Code, string Name, string NameUr);
