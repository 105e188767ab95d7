/*
 * Immutable records for correction requests: a row joins a request and its optional decision to
 * its register entry, and a page splits rows into pending and decided.
 */
using System;
using System.Collections.Generic;

namespace DraraRix.Client;

public sealed record CorrectionRow(
    string Id, string RegisterId, string RequestedBy, string Reason, string Status,
    string? DecidedBy, DateTimeOffset? DecidedAt, string? DecisionNote, DateTimeOffset? CreatedAt,
    string Date, string EntryId, int? PeriodNo, string Subject, string Section,
    string Requester, string? Decider,
    IReadOnlyList<CorrectionItem> Items);

/// <summary>
/// Decided is paged but Pending is not, so Rows holds every pending row but only Decided.Items.
/// </summary>
public sealed record CorrectionsPage(
    IReadOnlyList<CorrectionRow> Pending,
    PagedList<CorrectionRow> Decided,
    bool CanDecide)
{
    /// <summary>Pending first then decided, as one flat list.</summary>
    public IReadOnlyList<CorrectionRow> Rows => [.. Pending, .. Decided.Items];
}
