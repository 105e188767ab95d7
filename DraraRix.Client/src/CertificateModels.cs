/*
 * Immutable records carrying a student's certificate form: first and last enrollment steps,
 * previously issued certificates, prefilled defaults and permission flags, shaped for
 * System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>
/// Dates and roll number stay as plain strings, and nothing here parses or validates them.
/// </summary>
public sealed record EnrollmentStep(
    string Class, 
    string Section, 
    string Status,
    string StartsOn, 
    string EndsOn, 
    string RollNo, 
    string Session);

/// <summary>
/// Only CreatedAt is a typed timestamp, while IssuedOn is kept as text.
/// </summary>
public sealed record IssuedCertificate(
    string Id,
    string Kind,
    string SerialNo,
    string IssuedOn,
    string SnapshotId,
    string Status,
    string DuesWaiver,
    string CancelReason,
    DateTimeOffset CreatedAt);

public sealed record CertificateDefaults(
    string ClassAdmitted,
    string ClassLeft,
    string LeftOn,
    string Session,
    string Conduct,
    string Reason);

/// <summary>
/// The property: target places each JsonPropertyName on the generated property rather than the
/// constructor parameter.
/// </summary>
public sealed record CertificateForm(
    CertificateStudent Student,
    EnrollmentStep First,
    EnrollmentStep Last,
    decimal Payable,
    IReadOnlyList<IssuedCertificate> Issued,
    CertificateDefaults Defaults,
    string Kind,
    IReadOnlyDictionary<string, string> Kinds,
    IReadOnlyList<string> Conduct,
    [property: JsonPropertyName("can_file_fine")] bool CanWaive,
    [property: JsonPropertyName("can_waive")] bool CanIssue);
