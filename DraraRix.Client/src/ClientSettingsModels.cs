using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>
/// Room — mirrors <c>CreateRoomDto</c>. Kind is a free string on
/// purpose: Settings doesn't define an enum (Onboarding's
/// <c>RoomKind</c> stays a separate idiom). Common values:
/// <c>"Classroom"</c>, <c>"Lab"</c>, <c>"Hall"</c>, <c>"Library"</c>.
/// </summary>
public sealed record SettingsRoom(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("capacity")] int? Capacity);

/// <summary>
/// Combined read shape for the Subjects page — one network round-trip
/// renders both Subjects and Rooms tabs. Server returns ordered
/// lists from <c>GetSubjectsListAsync</c> + <c>GetRoomsListAsync</c>.
/// </summary>
public sealed record SubjectsPage(
    [property: JsonPropertyName("subjects")] IReadOnlyList<SettingsSubject> Subjects,
    [property: JsonPropertyName("rooms")] IReadOnlyList<SettingsRoom> Rooms);

/// <summary>
/// Fee head — mirrors <c>CreateFeeHeadDto</c>. Code is
/// unique per school; Kind is a free string ("Monthly" / "OneTime" /
/// "Annual" — free-form so a new kind doesn't require a migration).
/// </summary>
public sealed record SettingsFeeHead(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("name_ur")] string? NameUr,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("sort_order")] int SortOrder,
    [property: JsonPropertyName("is_active")] bool IsActive);

/// <summary>
/// Per-class per-head fee binding. EffectiveFrom/To are
/// <c>yyyy-MM-dd</c> strings (not <see cref="DateOnly"/>) — same
/// rationale as the onboarding forms: the JSON wire shape surfaces
/// them as strings, and <c>DateOnly.TryParseExact</c> at the
/// boundary handles validation cleanly.
/// </summary>
public sealed record SettingsFeePlan(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("class_id")] string ClassId,
    [property: JsonPropertyName("fee_head_id")] string FeeHeadId,
    [property: JsonPropertyName("amount")] decimal Amount,
    [property: JsonPropertyName("frequency")] string Frequency,
    [property: JsonPropertyName("due_day")] int DueDay,
    [property: JsonPropertyName("effective_from")] string EffectiveFrom,
    [property: JsonPropertyName("effective_to")] string? EffectiveTo);

/// <summary>
/// Bank account on file for the school. <see cref="Iban"/> optional
/// (many local banks don't assign IBANs). <see cref="IsDefault"/>
/// toggled per-row.
/// </summary>
public sealed record SettingsBankAccount(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("bank_name")] string BankName,
    [property: JsonPropertyName("branch_name")] string? BranchName,
    [property: JsonPropertyName("branch_code")] string? BranchCode,
    [property: JsonPropertyName("account_title")] string AccountTitle,
    [property: JsonPropertyName("account_no")] string AccountNo,
    [property: JsonPropertyName("iban")] string? Iban,
    [property: JsonPropertyName("is_default")] bool IsDefault);
