/*
 * Immutable records describing an import: a preview pairs a summary with per-row statuses, errors
 * and field data, and a recent entry keeps the same header without rows.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DraraRix.Client;

/// <summary>
/// Result defaults to null, so a summary can be built from the counts and mapping alone.
/// </summary>
public sealed record ImportSummary(int New, int Existing, int Duplicate, int Error,
    decimal OpeningBalance, int Total, JsonElement Mapping, ImportResult? Result = null);
public sealed record ImportRow(int Row, string Status,
    IReadOnlyList<string> Errors, IReadOnlyDictionary<string, string> Data);
public sealed record ImportPreview(string Id, string? Filename, string Status,
    ImportSummary? Summary, IReadOnlyList<ImportRow> Rows, DateTimeOffset? CreatedAt);
public sealed record ImportRecent(string Id, string? Filename, string Status,
    ImportSummary? Summary, DateTimeOffset? CreatedAt);

public sealed record ImportRowResult(int RowNo, string Status, string? StudentId, string? Message);
