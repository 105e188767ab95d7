/*
 * Immutable leave-request row that joins the request and its optional decision to the student's
 * name, admission number and class.
 */
using System;

namespace DraraRix.Client;

public sealed record StudentLeaveRow(
    string Id,
    string StudentId,
    string FromDate,
    string ToDate,
    string Reason,
    string Status,
    string? DecidedBy,
    DateTimeOffset? DecidedAt,
    string? DecisionNote,
    DateTimeOffset? CreatedAt,
    string FullName,
    string? AdmissionNo,
    string Class,
    string? Requester,
    string? Decider);
