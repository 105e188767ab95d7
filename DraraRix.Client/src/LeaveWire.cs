using System.Text.Json;

namespace DraraRix.Client;

// The wire shapes LeaveClient reads and sends, and who it may act for.

/// <summary>One leave row as the leave routes send it; every field may be missing.</summary>
public sealed record LeaveWireRow(
    string? Id, string? CampusId, string? StaffId, string? FromDate, string? ToDate, string? Kind, int Days,
    string? Reason, string? Status, string? RequestedBy, string? DecidedBy, DateTimeOffset? DecidedAt,
    string? DecisionNote, DateTimeOffset? CreatedAt, DateTimeOffset? UpdatedAt);

/// <summary>GET me/leave: the caller's own applications.</summary>
public sealed record MyLeaveListResponse(IReadOnlyList<LeaveWireRow>? Items, int Count);

/// <summary>GET leave/meta: the leave kinds and the caller's counters.</summary>
public sealed record LeaveMetaResponse(IReadOnlyList<LeaveKindWire>? LeaveKinds, LeaveMetaBalance? Balance);

public sealed record LeaveKindWire(string? Code, string? Label);

public sealed record LeaveMetaBalance(int? PlannedUsedDays, int? PlannedAllowanceDays,
    int? OccasionalUsedDays, int? OccasionalAllowanceDays);

/// <summary>POST me/leave: what is asked for; never a person id.</summary>
public sealed record MyLeaveApplyRequest(string Kind, string FromDate, string? ToDate, string? Reason);

/// <summary>The answer to an application: the stored request, the message and its template and args.</summary>
public sealed record MyLeaveApplyEnvelope(LeaveWireRow? Request, string? Message, string? Template,
    IReadOnlyDictionary<string, JsonElement>? Args);

/// <summary>GET employees/{id}/leave: one staff member's applications.</summary>
public sealed record StaffLeaveListResponse(string? StaffId, IReadOnlyList<LeaveWireRow>? Leave);

/// <summary>A leave call made for a named staff member: their route, and the token it goes with (null: the session's).</summary>
public sealed record ScopedStaffRequest(string StaffId, string? HowTag = null)
{
    /// <summary>Turns the self-service route into the staff member's own.</summary>
    public void Apply(ref string path, ref string? how)
    {
        path = $"employees/{Uri.EscapeDataString(StaffId)}/leave";
        how = HowTag;
    }
}

/// <summary>
/// Who a signed-in user may act for in the leave calls. With a live session the staff id is used
/// as given and the server decides; with none there is no one to act as.
/// </summary>
public sealed class TeacherScopingService(Http.ApiClient api)
{
    public Task<ScopedStaffRequest?> ForStaffAsync(string staffId) =>
        Task.FromResult(string.IsNullOrEmpty(api.Token) || string.IsNullOrWhiteSpace(staffId)
            ? null
            : new ScopedStaffRequest(staffId));
}

/// <summary>The leave counters in the planned / occasional form (LeaveClient), beside the yearly one.</summary>
public sealed partial record LeaveBalance
{
    internal LeaveBalance(int plannedUsedDays, int plannedAllowanceDays, int occasionalUsedDays, int occasionalAllowanceDays)
        : this(0, plannedAllowanceDays + occasionalAllowanceDays, plannedUsedDays + occasionalUsedDays, 0,
            plannedAllowanceDays + occasionalAllowanceDays - plannedUsedDays - occasionalUsedDays)
    {
        PlannedUsedDays = plannedUsedDays;
        PlannedAllowanceDays = plannedAllowanceDays;
        OccasionalUsedDays = occasionalUsedDays;
        OccasionalAllowanceDays = occasionalAllowanceDays;
    }

    public int PlannedUsedDays { get; init; }
    public int PlannedAllowanceDays { get; init; }
    public int OccasionalUsedDays { get; init; }
    public int OccasionalAllowanceDays { get; init; }
}
