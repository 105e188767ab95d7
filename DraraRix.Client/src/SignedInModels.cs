/*
 * Immutable records that give the signed-in user, school, campus, student search hits and the
 * account view a typed shape, with JsonPropertyName mapping some properties to JSON keys that
 * differ from their C# names.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>Signed-in user.</summary>
public sealed record MeUser(string Id, string Name, string Username,
    string? Locale = null, string? Email = null, string? Phone = null, [property: JsonPropertyName("identifier")] string? Login = null);

public sealed record School(string Id, string Name);
public sealed record Campus(string Id, string Code, string Name, string Timezone);

/// <summary>A hit from the student search.</summary>
public sealed record StudentHit(string Id, string AdmissionNo, string Name, string? NameUr,
    string? FatherName, string Class, string? RollNo, string FamilyCode, string FamilyId,
    string Status, decimal Outstanding, decimal Payable, string? Match);

/// <summary>
/// Summary is bound to the JSON key balance and Dues to due; removing either attribute would make
/// the default naming look for summary and dues instead.
/// </summary>
public sealed record Account(AccountStudent Student, [property: JsonPropertyName("balance")] Summary Summary,
    [property: JsonPropertyName("due")] IReadOnlyList<Due> Dues, IReadOnlyList<Sibling> Siblings, decimal FamilyPayable);
