using System.Text.Json.Serialization;
using System;
using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>One seat on the register — name, father, class-roll,
/// subject choice — and whether the candidate has a photo.</summary>
public sealed record ExamCandidate(string Id, string ExamId, string StudentId, string SectionId, int RollNo,
    string Status, string WithheldReason,
    string FullName, string FullNameUr, string FatherName, string AdmissionNo,
    bool HasPhoto, string ClassId, string Class, string Section, string ClassRoll, string SubjectGroups);

/// <summary>A section as the hall picker offers it: desk sheets print
/// per section, not per class, so the choice shows both.</summary>
public sealed record ExamSectionChoice(string Id, string Class, string Name);

/// <summary>The date-sheet matrix: every class × every exam subject,
/// with the date written against each cell (null = blank, the
/// coordinator is still filling it in).</summary>
public sealed record DateSheetPage(Exam Exam, IReadOnlyList<DateSheetClass> Classes, bool Complete, int Missing,
    IReadOnlyList<ExamCandidate> Candidates, [property: JsonPropertyName("can_approve")] bool CanEdit, IReadOnlyList<ExamSectionChoice> Sections);
/// <summary>
/// Input for scheduling one class's paper in one subject; ClassId and SubjectId pick the cell of
/// the date-sheet matrix. A null SitsOn leaves the date blank. StartsAt, EndsAt, Room and Note
/// default to null, so a caller that sets only the date omits them.
/// </summary>
public sealed record DateSheetSlotInput(string ClassId, string SubjectId, DateOnly? SitsOn,
    string? StartsAt = null, string? EndsAt = null, string? Room = null, string? Note = null);
