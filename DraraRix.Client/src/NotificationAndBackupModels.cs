/*
 * Immutable records for notification rules, the settings that group them with account, rates and
 * signature, the result of saving those settings, and backup file details; NotificationSaved nests
 * a whole NotificationSettings, so a save result carries the settings with its message.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

public sealed record CreditOrdered(string Id, string Message, string Template, IReadOnlyDictionary<string, string> Args);

public sealed record NotificationRule(string Event, string Label, string Description, string Audience,
    IReadOnlyList<string> Placeholders, bool Enabled, string Channel, string Language, string Template, IReadOnlyDictionary<string, string> Defaults, bool Manual);

/// <summary>
/// The attributes bind Rates to the JSON key "cost" and SchoolName to "school"; other properties
/// keep their own names.
/// </summary>
public sealed record NotificationSettings(MessagingAccount Account, IReadOnlyList<NotificationRule> Rules,
    [property: JsonPropertyName("cost")] MessageRates Rates, string Signature, [property: JsonPropertyName("school")] string SchoolName);

/// <summary>
/// Page maps to the JSON key "settings".
/// </summary>
public sealed record NotificationSaved(string Message, string Template, IReadOnlyDictionary<string, string> Args,
    [property: JsonPropertyName("settings")] NotificationSettings Page);

/// <summary>
/// SizeBytes is a long so sizes beyond int range fit, while Created stays an unparsed string.
/// </summary>
public sealed record BackupFile(string File, string Name, string Sha256, string Reason, string Created,
    string Database, long SizeBytes, bool Encrypted);
