using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>The fee-structure settings screen: the session, the fee heads, classes and plans,
/// plus the school's bank accounts.</summary>
public sealed record FeeSettingsPage(
    SessionInfo Session,
    IReadOnlyList<SettingsFeeHead> Heads,
    IReadOnlyList<Choice> Classes,
    IReadOnlyList<SettingsFeePlan> Plans,
    IReadOnlyList<SettingsBankAccount> Banks);

/// <summary>A bank account to add under a school. Only <see cref="BankName"/>,
/// <see cref="AccountTitle"/> and <see cref="AccountNo"/> must be given.</summary>
public sealed record BankAccountInput(
    string BankName, string AccountTitle, string AccountNo,
    string? BranchName = null, string? BranchCode = null, string? Iban = null,
    bool IsDefault = false);

/// <summary>The outcome of saving a fee structure.</summary>
public sealed record FeeStructureSaved(
    [property: JsonPropertyName("n")] int Changed,
    string? Message,
    string? Template,
    IReadOnlyDictionary<string, string>? Args);

/// <summary>An academic session, as the settings screens list it.</summary>
public sealed record SettingsSession(
    string Id, string Name, string StartsOn, string EndsOn, bool IsCurrent);

/// <summary>A holiday in the school's calendar.</summary>
public sealed record SettingsHoliday(string Id, string Date, string Label);

/// <summary>The academic calendar screen: the school's sessions and its holidays.</summary>
public sealed record CalendarPage(
    IReadOnlyList<SettingsSession> Sessions,
    IReadOnlyList<SettingsHoliday> Holidays);
