using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;

namespace DraraRix.Client;

/// <summary>
/// The admin setup page's row counters, plus the current session label.
/// </summary>
public sealed record SettingsCounts(
    int Users, int Roles, int Classes, int Sections, int Subjects,
    int Heads, int Banks, int Holidays, int Campuses, string? Session);

/// <summary>
/// Role + scope assignment row — the API serializes IDs as strings (nullable when the scope is
/// tenant-wide).
/// </summary>
public sealed record SettingsUserRole(
    string UserId, string RoleId, string? CampusId, string? Role, string? Key, string? Campus);

/// <summary>A user row on the Users page. The id is a string. <c>LoginEmail</c> /
/// <c>LoginMobile</c> are the stored logins; when they're absent the login is derived from
/// Phone/Email. <c>LegacyUsername</c> is a raw login that is not an email or mobile.</summary>
public sealed record SettingsUser(
    string Id, string Name, string Username, string? Phone, string? Email, bool IsActive,
    DateTimeOffset? CreatedAt, DateTimeOffset? LastDevice, IReadOnlyList<SettingsUserRole> Roles,
    string? LoginEmail = null, string? LoginMobile = null, string? LegacyUsername = null,
    bool SharedContact = false);

/// <summary>
/// One role row on the Roles page. <c>Id</c> is carried as a string.
/// <c>Key</c> is the stable canonical key (e.g. <c>teacher</c>).
/// </summary>
public sealed record SettingsRoleChoice(string Id, string Name, string? Key);
