using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>What one linked child lets this family do.</summary>
public sealed record FamilyChildRights(
    bool CanViewAttendance,
    bool CanViewFees,
    bool CanViewResults,
    bool CanPay,
    bool CanApplyLeave);

/// <summary>When this page was derived, and whether it is current rather
/// than last known.</summary>
public sealed record Freshness([property: JsonPropertyName("campus")] string Source,
    [property: JsonPropertyName("as_of")] string DataCurrentAsOf, [property: JsonPropertyName("local")] bool Live);

/// <summary>One child as this portal presents them -- with the rights the
/// programme has granted for that specific child.</summary>
public sealed record FamilyChild(
    string Id,
    [property: JsonPropertyName("full_name")] string Name,
    [property: JsonPropertyName("full_name_ur")] string NameUr,
    string AdmissionNo,
    string Campus,
    [property: JsonPropertyName("class_section")] string Class,
    string RollNo,
    [property: JsonPropertyName("permissions")] FamilyChildRights Rights,
    Freshness Freshness);

/// <summary>One homework or diary entry for a child.</summary>
public sealed record FamilyDiaryEntry(
    string Id,
    string ForDate,
    string Kind,
    string Body,
    string DueOn,
    string Subject);
