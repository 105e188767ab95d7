/*
 * Immutable, value-compared records for results data: per-paper entry counts with maximum marks,
 * per-section done counts, weighted exam parts and publication entries.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

// ---------------------------------------------------------------------------
//  Records (types)
// ---------------------------------------------------------------------------

public sealed record PaperProgress(
    string Id, string Section, string Subject, string Component, string Teacher,
    string Status, int Roster, int Entered, int Absent, int Exempt, int Withheld, int Missing, decimal MaxMarks);

/// <summary>
/// Done is a separate count from Students, so progress for a section is Done out of Students.
/// </summary>
public sealed record RemarkSection(
    string Id, string Label, int Students, int Done);

/// <summary>
/// StartsOn is a plain string, not a parsed date.
/// </summary>
public sealed record ExamPart(
    string Id, string Name, int Weight, string StartsOn, int PublishedVersion);

/// <summary>
/// CreatedAt keeps its UTC offset.
/// </summary>
public sealed record ResultPublication(
    string Id, int Version, string PublishedBy, string PublishedByName,
    string Reason, int Students, DateTimeOffset CreatedAt);
