using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace DraraRix.Client;

// ========== Inquiry detail ==========

/// Inquiry + its class name + student + events + lookup maps. Source/status
/// IDs don't carry their masters' names in the inquiry payload; the maps let
/// the caller resolve them.
public sealed record InquiryPage(
    Inquiry Inquiry,
    string Class,
    InquiryStudent? Student,
    IReadOnlyList<InquiryEvent> Events,
    IReadOnlyDictionary<string, string> Sources,
    IReadOnlyDictionary<string, string> Statuses,
    bool CanAdmit);

/// A successful action: the confirm copy (Message + Template tag and its Args)
/// plus the refreshed detail to re-render with.
public sealed record InquiryUpdated(
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args,
    [property: JsonPropertyName("inquiry")] InquiryPage Page);

/// The Admit submission for an inquiry.
public sealed record InquiryAdmission(
    string InquiryId,
    string FullName,
    string Gender,
    string DateOfBirth,
    string PreviousSchool,
    string SectionId,
    string FamilyName,
    string GuardianName,
    string GuardianPhone,
    string GuardianRelation,
    string FatherName);

/// A section an inquiry can be seated at.
public sealed record BoardSection(string Id, string Label);
