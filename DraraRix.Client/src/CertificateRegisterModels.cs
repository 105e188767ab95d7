using System;
using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>
/// One certificate as the register lists it: the certificate's own fields plus the student's
/// identity and the issuer, so each row renders without a follow-up lookup.
/// </summary>
public sealed record CertificateRow(
    string Id,
    string StudentId,
    string Kind,
    string SerialNo,
    string IssuedOn,
    string SnapshotId,
    string Status,
    string DuesWaiver,
    string CancelReason,
    DateTimeOffset? CancelledAt,
    DateTimeOffset CreatedAt,
    string FullName,
    string? AdmissionNo,
    string? FatherName,
    string Issuer
);

/// <summary>
/// A page of <see cref="CertificateRow"/>s, the kind the register was filtered to, the kind-code → name map,
/// and whether the calling user may issue certificates.
/// </summary>
public sealed record CertificateRegister(
    PagedList<CertificateRow> List,
    string Kind,
    IReadOnlyDictionary<string, string> Kinds,
    bool CanIssue
)
{
    /// <summary>The page of certificate rows, forwarded from <see cref="List"/>.</summary>
    public IReadOnlyList<CertificateRow> Rows => List.Items;
}

/// <summary>The student record a certificate dialog shows.</summary>
public sealed record CertificateStudent(
    string Id,
    string? AdmissionNo,
    string FullName,
    string? FullNameUr,
    string? FatherName,
    string Gender,
    string? DateOfBirth,
    string? BFormNo,
    string AdmittedOn,
    string Status
);
