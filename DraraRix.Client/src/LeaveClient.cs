using System.Net.Http.Json;
using System.Text.Json;
using DraraRix.Client.Http;
namespace DraraRix.Client;

/// <summary>
/// One row for the signed-in staff member's own leave (GET /v1/me/leave). Dates are
/// 'YYYY-MM-DD'. KindLabel is display-only; the raw code is <see cref="Kind"/>.
/// </summary>
public sealed partial record MyLeaveRow(
    string Id, string FromDate, string ToDate, string Kind, string KindLabel,
    int Days, string? Reason, string Status, string? RequestedBy, string? DecidedBy,
    DateTimeOffset? DecidedAt, string? DecisionNote, DateTimeOffset? CreatedAt, DateTimeOffset? UpdatedAt);

/// <summary>
/// A leave request as seen from /employees/{id}/leave. Unlike <see cref="MyLeaveRow"/> it
/// carries the requesting <see cref="StaffId"/> and the <see cref="CampusId"/>.
/// </summary>
public sealed record StaffLeaveRequest(
    string Id, string? CampusId, string StaffId, string FromDate, string ToDate,
    string Kind, int Days, string? Reason, string Status, string? RequestedBy, string? DecidedBy,
    DateTimeOffset? DecidedAt, string? DecisionNote, DateTimeOffset? CreatedAt, DateTimeOffset? UpdatedAt);

/// <summary>
/// What the signed-in staff panel's leave card renders: <see cref="Me"/> is the signed-in
/// member, <see cref="Balance"/> is the self-service counters, <see cref="Requests"/> is the
/// member's applications and <see cref="Kinds"/> is the leave-kind label lookup.
/// </summary>
public sealed record MyLeavePage(
    [property: System.Text.Json.Serialization.JsonPropertyName("staff")] StaffWho Me, LeaveBalance Balance,
    IReadOnlyList<MyLeaveRow> Requests, IReadOnlyDictionary<string, string> Kinds);

/// <summary>
/// The server's confirmation that a leave application was recorded: the stored
/// <see cref="Request"/>, the server's <see cref="Message"/>, and the notification
/// <see cref="Template"/> with its <see cref="Args"/>.
/// </summary>
public sealed record StaffLeaveApplied(
    StaffLeaveRequest Request, string Message, string Template, IReadOnlyDictionary<string, string> Args);

/// <summary>
/// The signed-in staff member's own leave + a thin admin/teacher view, plus the shared
/// leave-type / WhatsApp-template lookups both routes populate. Split out of the
/// <see cref="ApiClient"/> god-object next to TimetableClient / HomeworkClient /
/// AssessmentClient / FeeClient, per the client-API-splitting playbook.
///
/// There is NO approve/reject client method on purpose: approving a request is an
/// admin-only action (algorithms/platform/api_v1.py:3392-3397 plus
/// school_decide_staff_leave), so staff only ever <b>apply</b> here — there is nothing for a
/// self-service user to call to decide their own leave.
///
/// Error model is unchanged: a follower GET degrades to null/empty, a mutation throws the
/// typed <see cref="ApiException"/> / <see cref="ForbiddenException"/> (403 here means "not
/// your campus / not your teacher role for this staff member", since school_employees_for_payroll
/// reuses the same gate).
/// </summary>
public sealed class LeaveClient
{
    private readonly ApiClient _api;

    /// <summary>
    /// Wired by <see cref="ApiClient"/> right after construction, passing itself — exactly the
    /// AssessmentClient pattern. Optional so a test can leave it null for the endpoints
    /// that don't scope off the person record; the two self-service hooks are the only user.
    /// </summary>
    public TeacherScopingService? Scoping { get; internal set; }

    internal LeaveClient(ApiClient api) => _api = api;

    // The leave token for a staff-scoped request — the staff member's login username, resolved
    // from their person record exactly like ApplyLeave's /me/leave POST uses the authenticated
    // user: the server never sent a staffId on GET, and assuming id==username is wrong whenever
    // the owner renamed the staff login.
    private Task<ScopedStaffRequest?> ResolveScope(string staffId)
        => Scoping is null ? Task.FromResult<ScopedStaffRequest?>(null) : Scoping.ForStaffAsync(staffId);

    /// <summary>
    /// GET /v1/me/leave, bundled with the kind labels: <c>?person_id=&lt;your id&gt;&amp;limit=200</c>
    /// (the Values.WhoAmI id is exactly what the API ties to the leave record; the server caps
    /// at 400, so 200 covers a long year) plus <c>/leave/meta</c> for kinds. The server's own
    /// comment warns the id must not be client-invented (api_v1.py:3332-3335) — only ever
    /// WhoAmI's. The page id is only the loads-your-leave gate; an expired token 401s.
    /// </summary>
    public async Task<MyLeavePage?> LoadMyLeaveAsync(Func<Task<StaffWho?>> resolvePerson, CancellationToken cancellationToken = default)
    {
        var me = await resolvePerson();
        if (me is null) return null;
        // The page needs the list: a failed or empty-bodied list GET returns null for the whole
        // page, while a failed meta GET below only zeroes the balance and empties the kinds.
        var list = await _api.GetAsync<MyLeaveListResponse>(
            $"me/leave?person_id={Uri.EscapeDataString(me.PersonId)}&limit=200", null, null, cancellationToken);
        if (list is null) return null;
        var meta = await _api.GetAsync<LeaveMetaResponse>("leave/meta", null, null, cancellationToken);
        // Each balance counter falls back to 0 on its own, so a meta with an empty balance object
        // still yields a full LeaveBalance of zeros.
        var balance = new LeaveBalance(
            meta?.Balance?.PlannedUsedDays ?? 0, meta?.Balance?.PlannedAllowanceDays ?? 0,
            meta?.Balance?.OccasionalUsedDays ?? 0, meta?.Balance?.OccasionalAllowanceDays ?? 0);
        // Entries with a blank code are dropped and a blank label falls back to the code itself.
        // ToDictionary throws on two codes equal ignoring case, so meta must not repeat a code in
        // different casing.
        var kinds = meta?.LeaveKinds?
            .Where(k => !string.IsNullOrWhiteSpace(k.Code))
            .ToDictionary(k => k.Code!, k => string.IsNullOrWhiteSpace(k.Label) ? k.Code! : k.Label!, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Rows without an id or a from date are skipped rather than failing the page. A blank to
        // date becomes the from date, so a one-day leave reads from 2026-07-01 to 2026-07-01.
        var rows = (list.Items ?? [])
            .Where(r => !string.IsNullOrWhiteSpace(r.Id) && !string.IsNullOrWhiteSpace(r.FromDate))
            .Select(r => new MyLeaveRow(
                r.Id!, r.FromDate!,
                string.IsNullOrWhiteSpace(r.ToDate) ? r.FromDate! : r.ToDate!,
                r.Kind ?? string.Empty, kinds.TryGetValue(r.Kind ?? string.Empty, out var label) ? label : (r.Kind ?? string.Empty),
                r.Days, r.Reason, r.Status ?? "pending", r.RequestedBy, r.DecidedBy,
                r.DecidedAt, r.DecisionNote, r.CreatedAt, r.UpdatedAt))
            .ToArray();
        return new MyLeavePage(me, balance, rows, kinds);
    }

    /// <summary>
    /// POST /v1/me/leave — apply for your own leave. Never send a person_id (the authenticated
    /// user is the only trusted subject from this surface; see <see cref="LoadMyLeaveAsync"/>).
    /// The body is <c>{kind, from_date, to_date, reason?}</c> and kind is one of planned /
    /// occasional / adhoc / unpaid (school_constants.LEAVE_KINDS); the server defaults a blank
    /// kind to 'planned'. Returns the server's "recorded" message; the route 400s on an
    /// invalid date/kind as ForbiddenException (not an authz failure, just a structured
    /// rejection the action surfaces as a status message).
    /// </summary>
    public async Task<StaffLeaveApplied?> ApplyLeaveAsync(string kind, string fromDate, string? toDate, string? reason, string? staffId = null, CancellationToken cancellationToken = default)
    {
        // Blank kind or from date returns null before any request is sent; whitespace counts as
        // blank.
        if (string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(fromDate)) return null;
        var dto = new MyLeaveApplyRequest(kind.Trim(), fromDate.Trim(), toDate?.Trim(), reason?.Trim());
        // An admin/teacher applying FOR a named staff member scopes to that user's username
        // (school_apply_staff_leave's _leave_person_id resolves user.username.lower() ==
        // person.person_id.lower() — the staff login, not the person record's code/display);
        // omitted/blank is the self-service /me/leave path the staff panel uses.
        string path = "me/leave";
        // With no staffId, path stays me/leave and how stays null, so the post goes to the
        // self-service route; a named staff member that scoping cannot resolve returns null.
        string? how = null;
        if (!string.IsNullOrWhiteSpace(staffId))
        {
            var scoped = await ResolveScope(staffId.Trim());
            // Apply may rewrite both the path and the tag by ref; a null scope sends nothing.
            if (scoped is null) return null;
            scoped.Apply(ref path, ref how);
        }
        var enveloped = await _api.PostAsJsonWithResponseAsync<MyLeaveApplyRequest, MyLeaveApplyEnvelope>(
            path, dto, how, null, cancellationToken);
        if (enveloped is null) return null;
        var r = enveloped.Request;
        // A response without a request, or whose request lacks an id or from date, is treated like
        // no response and returns null.
        if (r is null || string.IsNullOrWhiteSpace(r.Id) || string.IsNullOrWhiteSpace(r.FromDate)) return null;
        var request = new StaffLeaveRequest(
            r.Id!, r.CampusId, r.StaffId ?? string.Empty, r.FromDate!,
            string.IsNullOrWhiteSpace(r.ToDate) ? r.FromDate! : r.ToDate!,
            r.Kind ?? kind.Trim(), r.Days, r.Reason, r.Status ?? "pending",
            r.RequestedBy, r.DecidedBy, r.DecidedAt, r.DecisionNote, r.CreatedAt, r.UpdatedAt);
        // Message falls back to a fixed line and Template to empty, so callers never get null for
        // either.
        return new StaffLeaveApplied(request, enveloped.Message ?? "Leave recorded.", enveloped.Template ?? string.Empty, ApiClient.FlattenArgs(enveloped.Args));
    }

    /// <summary>
    /// GET /v1/employees/{staffId}/leave — the staff member's own leave plus up to 200
    /// open applications (or the optional <c>kind='approved_record'</c> filter). Caller must be
    /// admin / finance / hr or the staff member's own <b>teacher</b> account (ReqAdminTeacher
    /// + school_employee_for_payroll in api_v1.py:3357-3364 — it reuses the payroll gate);
    /// any other caller is ForbiddenException, which <see cref="LoadMyLeaveAsync"/>'s staff panel never
    /// hits since it reads its own /me/leave instead. Rows mirror My Leave's shape but carry the
    /// requesting staffId.
    /// </summary>
    public async Task<IReadOnlyList<StaffLeaveRequest>?> LoadStaffLeaveAsync(
        string staffId, string? from = null, string? to = null, string? kind = null, string? status = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(staffId)) return null;
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(from)) query.Add($"from={Uri.EscapeDataString(from!.Trim())}");
        if (!string.IsNullOrWhiteSpace(to)) query.Add($"to={Uri.EscapeDataString(to!.Trim())}");
        if (!string.IsNullOrWhiteSpace(kind)) query.Add($"kind={Uri.EscapeDataString(kind!.Trim())}");
        if (!string.IsNullOrWhiteSpace(status)) query.Add($"status={Uri.EscapeDataString(status!.Trim())}");
        // Only the non-blank filters are added, in the fixed order from, to, kind, status; with
        // none the URL has no question mark at all.
        var queryString = query.Count == 0 ? string.Empty : $"?{string.Join("&", query)}";
        // Linked-login users GET /hr/staff (empty for the deployed school but still 200 — the one
        // case STAFF_LIST_FOLLOWER cannot catch), so only staff actually on the list is fetchable;
        // a non-staff id (e.g. an owner's login) short-circuits rather than collecting its 403.
        var me = await ResolveScope(staffId.Trim());
        // No resolved scope, including when Scoping is null, returns null without calling the
        // leave route.
        if (me is null) return null;
        var result = await _api.GetAsync<StaffLeaveListResponse>(
            $"employees/{Uri.EscapeDataString(me.StaffId)}/leave{queryString}", me.HowTag, null, cancellationToken);
        if (result is null) return null;
        var rows = (result.Leave ?? [])
            .Where(r => !string.IsNullOrWhiteSpace(r.Id) && !string.IsNullOrWhiteSpace(r.FromDate))
            .Select(r => new StaffLeaveRequest(
                r.Id!, r.CampusId, r.StaffId ?? me.StaffId, r.FromDate!,
                string.IsNullOrWhiteSpace(r.ToDate) ? r.FromDate! : r.ToDate!,
                r.Kind ?? string.Empty, r.Days, r.Reason, r.Status ?? "pending",
                r.RequestedBy, r.DecidedBy, r.DecidedAt, r.DecisionNote, r.CreatedAt, r.UpdatedAt))
            .ToArray();
        return rows;
    }
}
