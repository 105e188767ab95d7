using System.Text.Json.Serialization;
using System.Net.Http.Json;
using System.Text.Json;

namespace DraraRix.Client;

/// <summary>
/// Everything issued by admin — bonafide, leaving (TC), character, school bag.
/// Distinguished by <see cref="NewCertificate.Kind"/>; the data is
/// otherwise identical (a student plus free remarks), so one mechanism
/// covers them all rather than four near-copies.
/// </summary>
public sealed record NewCertificate(
    string  Kind,
    string? Conduct    = null,
    string? Remarks    = null,

    // Snapshot of the academic record, captured at issue time so the
    // certificate doesn't drift when the roster changes later.
    string? FatherName    = null,
    string? ClassAdmitted = null,   // school-record class (start of enrolment)
    string? ClassLeft     = null,   // confirmed class now (the TC class)
    string? Session       = null,   // e.g. "2025-26"

    // Leaving-certificate only: the cause pre-fills the student's exit as
    // its reason code; LeftOn pre-fills the date (else the server uses now).
    string? LeftOn    = null,
    string? Reason    = null,   // a SchoolReasons code
    string? DuesWaiver = null,  // "" none, "fine", "waived" — TC only

    // TC only: make the issued leaving official — mark the student Left
    // and link the certificate as their official leaving cert.
    bool MarkLeft = false,
    string? LeftAs = null,   // an ExitReasons code (defaults server-side)

    string? Purpose = null);

/// <summary>
/// Reply to an issue request. Message is a rendered text, while Template plus Args let the client
/// produce its own wording; SnapshotId names the record snapshot captured for this certificate.
/// </summary>
public sealed record CertificateIssued(string Id, string SerialNo, string SnapshotId,
    string Message, [property: JsonPropertyName("flash")] string Template,
    [property: JsonPropertyName("flash_params")] IReadOnlyDictionary<string, string> Args);

/// <summary>
/// Result of looking up a certificate by serial. Data and Branding stay raw JSON, so their shape
/// can differ by Kind without a separate type per certificate; a Cancelled status comes with
/// CancelReason, which is null otherwise.
/// </summary>
public sealed record CertificateCheck(
    string      Kind,
    string      SerialNo,
    string      IssuedOn,
    string      Status,        // "Issued" | "Cancelled"
    string?     CancelReason,
    JsonElement Data,
    JsonElement Branding);

/// <summary>A message whose text lives in the client, keyed by id + args.</summary>
public sealed record ServerMessage(string Message, string Template,
    IReadOnlyDictionary<string, string> Args);
