/*
 * Two immutable positional records hold voucher data. They are compared by value and share every
 * field except the attachment.
 */
using System.Net.Http.Json;

namespace DraraRix.Client;

/// <summary>
/// The row shape records only whether an attachment exists, as a flag.
/// </summary>
public sealed record VoucherRow(
    string Id, string HeadId, string? PayrollRunId, string VoucherNo, string Kind, string Method,
    string EntryDate, decimal Amount, string Party, string? Reference, string? Note,
    bool HasAttachment, string? Status, DateTimeOffset CreatedAt, DateTimeOffset? VoidedAt, string? VoidReason,
    string Head, string ByName, string? VoidedByName);

/// <summary>
/// The detail shape holds the attachment itself as a nullable string, in the same position.
/// </summary>
public sealed record VoucherDetail(
    string Id, string HeadId, string? PayrollRunId, string VoucherNo, string Kind, string Method,
    string EntryDate, decimal Amount, string Party, string? Reference, string? Note,
    string? Attachment, string? Status, DateTimeOffset CreatedAt, DateTimeOffset? VoidedAt, string? VoidReason,
    string Head, string ByName, string? VoidedByName);
