/*
 * Three immutable records hold admission data as positional strings, with System.Text.Json
 * attributes imported for key mapping.
 */
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>
/// Only FullName and SectionId are required; every other parameter defaults to null when omitted.
/// </summary>
public sealed record NewAdmission(
    string FullName, string SectionId,
    string? FullNameUr = null, string? FatherName = null, string? Gender = null, string? DateOfBirth = null,
    string? BFormNo = null, string? PreviousSchool = null, string? RollNo = null, string? SubjectGroup = null,
    string? AdmittedOn = null,
    string? FamilyId = null, string? FamilyName = null, IReadOnlyList<string>? GuardianIds = null,
    AdmissionGuardian? Guardian = null, IReadOnlyList<string>? Rights = null);

/// <summary>
/// The attribute binds the JSON key "id" to StudentId when this record is serialized or
/// deserialized.
/// </summary>
public sealed record StudentAdmitted([property: JsonPropertyName("id")] string StudentId, string AdmissionNo, string FamilyId, string Message);

/// <summary>
/// Every field here is a non-nullable string, unlike NewAdmission's optional ones.
/// </summary>
public sealed record AdmittedStudent(
    string Id, string AdmissionNo, string FullName, string FullNameUr, string FatherName,
    string Gender, string AdmittedOn, string Status,
    string FamilyId, string FamilyCode, string RollNo, string Section);
