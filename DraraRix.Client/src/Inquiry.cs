namespace DraraRix.Client;

/// <summary>One pipeline entry.</summary>
public sealed record Inquiry(
    string Id, string Number, string ChildName, string Gender, string DateOfBirth,
    string ClassId, string ParentName, string Phone, string AltPhone, string Area,
    string PreviousSchool, string Source, string ReferredBy, string Status,
    string FollowUpOn, DateTimeOffset? VisitAt, DateTimeOffset? TestAt, decimal? TestScore,
    string LostReason, string AssignedTo, string StudentId, string Notes,
    DateTimeOffset? CreatedAt, DateTimeOffset? UpdatedAt);

/// <summary>One entry in an inquiry's history.</summary>
public sealed record InquiryEvent(string Id, string Kind, string Body, DateTimeOffset At, string ByName);

/// <summary>A child enrolled from an inquiry.</summary>
public sealed record InquiryStudent(string Id, string AdmissionNo, string FullName);
