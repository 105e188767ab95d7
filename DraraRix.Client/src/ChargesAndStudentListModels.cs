/*
 * Immutable records that System.Text.Json reads and writes for the admin charges, counter and
 * student list screens. Several properties are tied to snake_case JSON names through attributes on
 * their properties, so the C# name and the name on the wire can differ. The student filter record
 * gives every parameter a default, so a caller sets only the criteria it wants to change.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

// ==========================================================
// ADMIN → CHARGES
// ==========================================================
public sealed record ChargesPage(IReadOnlyList<ChargeBatch> Batches, IReadOnlyList<Choice> Heads, IReadOnlyList<Choice> Classes, IReadOnlyList<Choice> Sections, [property: JsonPropertyName("may_add")] bool CanAdd, [property: JsonPropertyName("may_delete")] bool CanWaive, [property: JsonPropertyName("may_late_rule")] bool CanRule);

// ==========================================================
// ADMIN → COUNTER
// ==========================================================
public sealed record DrawerClosing([property: JsonPropertyName("drawer")] Drawer Last, [property: JsonPropertyName("users")] IReadOnlyList<Choice> Handover);

// ==========================================================
// ADMIN → STUDENTS
// ==========================================================
public sealed record StudentFilters(string? Q = null, string? SectionId = null, string? ClassId = null,
    string Status = "active", bool Owes = false, string Sort = "class", int Page = 1, int PerPage = 20);

/// <summary>
/// One row of the student list, with the two money fields held as decimal amounts, attendance as a
/// nullable double, and several text fields allowed to be null.
/// </summary>
public sealed record StudentListRow(string Id, string AdmissionNo, string FullName, string? FullNameUr,
    string FatherName, string Gender, string Status, string? PhotoPath, string AdmittedOn, string? RollNo,
    string FamilyCode, string Class, decimal Outstanding, decimal Overdue, double? Attendance, string Guardian, string? Phone);
