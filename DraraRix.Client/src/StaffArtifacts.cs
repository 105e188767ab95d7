using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Text.Json;

namespace DraraRix.Client;

/// <summary>
/// A live merit list: the scoreboard for one exam, optionally narrowed to
/// one section. Stats and branding travel with the page.
/// </summary>
public sealed record GazettePage(
    Exam Exam,
    SectionLabel? Section,
    IReadOnlyList<SectionLabel> Sections,
    IReadOnlyList<GazetteRow> Rows,
    IReadOnlyList<GazetteSubject> Subjects,
    GazetteStats Stats,
    // Raw branding object, kept untyped.
    JsonElement Branding);

/// <summary>
/// A single-section result-cards print job.
/// </summary>
public sealed record ResultCardsBatch(
    string Title,
    SectionLabel Section,
    [property: JsonPropertyName("docs")] IReadOnlyList<FrozenDocument> Documents);

/// <summary>One seating block in a date sheet, for one subject.</summary>
public sealed record DateSheetSlot(
    string Id,
    string SitsOn,   // yyyy-MM-dd
    string StartsAt, // HH:mm
    string EndsAt,   // HH:mm
    string Room,
    string Note);

/// <summary>One row on the sheet: one class sitting one subject, with how many
/// sections that class has.</summary>
public sealed record DateSheetRow(
    string ClassId,
    string Class,
    string SubjectId,
    string Subject,
    int Sections,
    DateSheetSlot Slot);

/// <summary>
/// A class's rows on the date sheet.
/// </summary>
public sealed record DateSheetClass(
    string ClassId,
    string Class,
    IReadOnlyList<DateSheetRow> Rows);
