/*
 * Immutable records for inquiry data: one flat row per inquiry for lists, and a summary that nests
 * one InquirySourceLine per source in BySource.
 */
using System;
using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>
/// Only the members marked with ? are declared nullable; Phone and PhoneDisplay are carried as two
/// separate values.
/// </summary>
public sealed record InquiryListRow(
    string Id,
    string Number,
    string ChildName,
    string Gender,
    string? ClassId,
    string ClassName,
    string? ParentName,
    string? Phone,
    string? PhoneDisplay,
    string Area,
    string? Source,
    string Status,
    string FollowUpOn,
    DateTimeOffset? VisitAt,
    DateTimeOffset? TestAt,
    decimal? TestScore,
    string? LostReason,
    string? StudentId,
    string? OwnerName,
    DateTimeOffset? CreatedAt,
    bool Overdue,
    bool DueToday);

public sealed record InquirySummary(
    IReadOnlyDictionary<string, int> Stages,
    IReadOnlyList<InquirySourceLine> BySource,
    IReadOnlyDictionary<string, int> LostReasons,
    int Due,
    int Overdue,
    int Total,
    int Admitted,
    double Rate,
    string Since);

/// <summary>
/// Each line holds per-source counts and its own Rate, separate from the summary-wide totals.
/// </summary>
public sealed record InquirySourceLine(string Source, int Total, int Admitted, int Lost, double Rate);
