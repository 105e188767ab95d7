/*
 * Immutable records for data exchanged as JSON, where JsonPropertyName attributes bind short wire
 * keys such as "cancelled", "link" and "phone" to more descriptive property names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

public sealed record RecordSaved(string Message, bool? Active = null);
/// <summary>
/// The "cancelled" key is read into DuesCancelled as a count, not a flag.
/// </summary>
public sealed record LeaveRecorded([property: JsonPropertyName("cancelled")] int DuesCancelled, string Message);
public sealed record GuardianLinked([property: JsonPropertyName("link")] string LinkId, string Message);
/// <summary>
/// Username is filled from the "phone" key; UserId and Login default to null when absent.
/// </summary>
public sealed record FamilyLoginSet([property: JsonPropertyName("phone")] string Username, string Message,
    string? UserId = null, string? Login = null)
{
    // The credential the guardian signs in with — Login when it is set,
    // otherwise the Username.
    public string SignInWith => Login ?? Username;
}

public sealed record AdmissionRow(string? Id, string? AdmissionNo,
    string? FullName, string? FullNameUr, string? FatherName, string? AdmittedOn,
    string? Status, string? RollNo, string? FamilyCode, string? Section);
public sealed record AdmissionRegister(PagedList<AdmissionRow> List, bool CanAdmit)
{
    /// <summary>
    /// Exposes List.Items directly, so callers read rows without going through the PagedList
    /// wrapper.
    /// </summary>
    public IReadOnlyList<AdmissionRow> Rows => List.Items;
}
public sealed record AdmissionSection(string Id, string Label, string? Medium,
    string? Shift, IReadOnlyList<string> Groups);
