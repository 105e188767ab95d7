using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>The inquiries register. </summary>
public sealed record InquiriesPage(
    [property: JsonPropertyName("page")] PagedList<InquiryListRow> List,
    InquirySummary Summary,
    string View, string Status, string Source, string Q,
    IReadOnlyList<ClassOption> Classes,
    IReadOnlyDictionary<string, string> Sources, IReadOnlyDictionary<string, string> Statuses)
{
    /// <summary>
    /// Same list as List.Items on the paged result, so the register's rows and its paging always
    /// come from one PagedList and cannot drift apart. Any filtering or reordering done here would
    /// make the rows disagree with the page counts.
    /// </summary>
    public IReadOnlyList<InquiryListRow> Rows => List.Items;
}

/// <summary>New inquiry. </summary>
public sealed record NewInquiry(
    string ChildName, string ParentName, string Phone,
    string Source = "walk_in",
    string? ClassId = null, string? Gender = null, string? DateOfBirth = null,
    string? AltPhone = null, string? Area = null, string? PreviousSchool = null,
    string? ReferredBy = null, string? Notes = null, string? FollowUpOn = null);

/// <summary>Plan a follow-up / record the outcome. </summary>
public sealed record InquiryFollowUp(
    string? Kind = null, string? Body = null, string? Status = null,
    string? FollowUpOn = null, string? VisitAt = null, string? TestAt = null,
    string? TestScore = null, string? LostReason = null);

/// <summary>Result of creating an inquiry — the saved id and an optional message. </summary>
public sealed record InquirySaved(
    string Id, string? Message, string? Template, IReadOnlyDictionary<string, string> Args);
