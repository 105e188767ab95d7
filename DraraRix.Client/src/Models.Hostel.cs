using System.Text.Json.Serialization;
namespace DraraRix.Client;

/// <summary>An out-pass — a boarder taken off-campus.</summary>
public sealed record HostelOutpass(string Id, string StudentId, string GuardianId, string? TakenBy, string? TakenByCnic, string? Reason, DateTimeOffset OutAt, DateTimeOffset DueBackAt, DateTimeOffset? BackAt, string? FullName, string? AdmissionNo, bool Overdue);

/// <summary>A row in the "sign out" student search.</summary>
public sealed record HostelCandidate(string Id, string FullName, string AdmissionNo, string? Gender);

/// <summary>A guardian in the sign-out picker.</summary>
public sealed record HostelGuardian(string Id, string FullName, string? Relation);

/// <summary>One page of the hostel screen — rooms, the paged room list, out-passes, the sign-out search and the guardian list.</summary>
public sealed record HostelPage(
    IReadOnlyList<HostelRoom> Rooms,
    [property: JsonPropertyName("room_page")] PagedList<HostelRoom> List,
    IReadOnlyList<HostelOutpass> Outpasses,
    [property: JsonPropertyName("find")] string? Q,
    IReadOnlyList<HostelCandidate> Candidates,
    [property: JsonPropertyName("out")] string? OutFor,
    IReadOnlyList<HostelGuardian> Guardians);

/// <summary>The editable fields of a hostel room.</summary>
public sealed record HostelRoomInput(string Name, string Gender, int Beds, string MonthlyFee, string? Block = null, bool IsActive = true);
