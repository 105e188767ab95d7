/*
 * Immutable records for a promotion plan: a page holds session data, per-section plans and totals,
 * and each section plan lists its students with counts.
 */
using System.Text.Json.Serialization;

namespace DraraRix.Client;

public sealed record PromotionStudent(
    string Id, string Name, string NameUr, string AdmissionNo, string RollNo,
    PromotionResult Result, double? Attendance, decimal? Payable, string Proposal,
    string Action, bool Saved, string Basis, IReadOnlyList<string> Flags);
public sealed record PromotionSectionPlan(
    PromotionSection Section, string Label, ClassRef NextClass,
    string Target, bool? TargetExists, IReadOnlyList<PromotionStudent> Students,
    IReadOnlyDictionary<string, int> Counts);
/// <summary>
/// CanPlan is bound to the JSON key can_manage_fees and ActiveSectionId to section_id; these two
/// and Actions fall back to false or null when not supplied.
/// </summary>
public sealed record PromotionPage(
    AcademicSession Current, NextSession Next,
    IReadOnlyList<PromotionSectionPlan> Sections, IReadOnlyList<PromotionSection> AllSections,
    int Saved, int Applied, bool CanFees,
    IReadOnlyDictionary<string, int> Totals,
    [property: JsonPropertyName("section_id")] string? ActiveSectionId = null,
    [property: JsonPropertyName("can_manage_fees")] bool CanPlan = false,
    IReadOnlyDictionary<string, string>? Actions = null);
