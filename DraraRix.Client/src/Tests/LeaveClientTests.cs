/*
 * Tests for LeaveClient, driven through a real ApiClient whose HttpClient sends every request to a
 * CapturingHandler. Each test builds a fresh client and handler with Build or PostBuild, queues
 * canned JSON or status responses, calls one LeaveClient method, then checks both the requests the
 * handler recorded and the records the method mapped. Queued responses are matched to requests in
 * the order they are sent, so the order in which responses are enqueued must follow the order of
 * calls inside the method under test. Build saves a session and PostBuild does not, which decides
 * whether staff-scoped calls can resolve anyone.
 */
using System.Net;
using System.Text.Json;
using DraraRix.Client;

namespace DraraRix.Client.Tests;

/// <summary>
/// Tests share no fields; each test gets its own client, session store and handler, so queued
/// responses never leak between tests.
/// </summary>
public class LeaveClientTests
{
    // ----- GET /v1/me/leave -------------------------------------------------

    [Fact]
    public async Task LoadMyLeaveAsync_uses_the_authenticated_user_and_maps_rows_and_balance()
    {
        // LoadMyLeaveAsync sends the me/leave GET first and the leave/meta GET second, so the list
        // body is enqueued before the meta body.
        var (api, handler) = Build();
        handler.EnqueueJson("""{"items":[{"id":"lv_1","person_id":"4157","campus_id":"camp_1","from_date":"2026-07-01","to_date":"2026-07-05","kind":"planned","days":5,"reason":"trip","status":"pending","requested_by":"4157","decided_by":null,"decided_at":null,"decision_note":null,"created_at":"2026-06-01T08:00:00Z","updated_at":"2026-06-01T08:00:00Z"}],"count":1,"campus_id":null}""");
        handler.EnqueueJson("""{"leave_kinds":[{"code":"planned","label":"Planned","quota_type":"planned","requires_reason":false},{"code":"occasional","label":"Occasional","quota_type":"occasional","requires_reason":false}],"balance":{"planned_used_days":2,"planned_allowance_days":12,"occasional_used_days":1,"occasional_allowance_days":6}}""");

        var page = await api.Leave.LoadMyLeaveAsync(
            () => Task.FromResult<StaffWho?>(new StaffWho("4157", "stf_1", "Nora Field", "emp-101", "Lead", TeacherSelf: true)));

        Assert.NotNull(page);
        Assert.Equal("stf_1", page!.Me.StaffId);                   // loads-your-leave gate
        // Zip stops at the shorter sequence, so with one mapped row it pairs that row with the
        // first recorded request, the list GET; Single also fails if no row was mapped.
        var (row, req) = Assert.Single(page.Requests.Zip(handler.Requests)); // one leave GET
        Assert.Equal("GET", req.Method);
        // The resolved PersonId "4157" survives EscapeDataString unchanged, and limit=200 is fixed
        // in the client.
        Assert.StartsWith("/api/v1/me/leave?person_id=4157&limit=200", req.Path);
        Assert.Equal("lv_1", row.Id);
        Assert.Equal("2026-07-01", row.FromDate);
        Assert.Equal("2026-07-05", row.ToDate);
        // The label is looked up in the kinds dictionary built from leave/meta, so row kind
        // "planned" becomes "Planned"; an unknown kind would fall back to its raw code.
        Assert.Equal("Planned", row.KindLabel);                    // kind label from the leave/meta bundle
        Assert.Equal(5, row.Days);
        Assert.Equal("pending", row.Status);
        // Balance comes only from the meta body: planned used 2 of 12, occasional used 1 of 6.
        Assert.Equal(2, page.Balance.PlannedUsedDays);
        Assert.Equal(6, page.Balance.OccasionalAllowanceDays);
        // The kinds dictionary uses OrdinalIgnoreCase, so "PLANNED" finds the entry stored under
        // "planned".
        Assert.Equal("Planned", page.Kinds["PLANNED"]);            // case-insensitive kind lookup
    }

    [Fact]
    public async Task LoadMyLeaveAsync_tolerates_an_empty_list_and_meta()
    {
        var (api, handler) = Build();
        // Empty items map to no rows; an empty balance object leaves every counter null, which the
        // client turns into 0.
        handler.EnqueueJson("""{"items":[],"count":0}""");
        // An empty leave_kinds array produces an empty kinds dictionary rather than null.
        handler.EnqueueJson("""{"leave_kinds":[],"balance":{}}""");

        var page = await api.Leave.LoadMyLeaveAsync(
            () => Task.FromResult<StaffWho?>(new StaffWho("4157", "stf_1", "Nora Field")));

        Assert.NotNull(page);
        Assert.Empty(page!.Requests);
        Assert.Empty(page.Kinds);
        Assert.Equal(0, page.Balance.PlannedUsedDays);
    }

    [Fact]
    public async Task LoadMyLeaveAsync_returns_null_when_the_caller_has_no_person()
    {
        var (api, handler) = Build();
        // A null person makes the method return before any HTTP call, which is why the handler
        // recorded nothing.
        var page = await api.Leave.LoadMyLeaveAsync(() => Task.FromResult<StaffWho?>(null));
        Assert.Null(page);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task LoadMyLeaveAsync_returns_null_when_the_list_follower_fails()
    {
        var (api, handler) = Build();
        // The test expects the 500 to come back as a null list, so the method returns null without
        // asking for leave/meta.
        handler.EnqueueStatus(HttpStatusCode.InternalServerError);
        var page = await api.Leave.LoadMyLeaveAsync(
            () => Task.FromResult<StaffWho?>(new StaffWho("4157", "stf_1", "Nora Field")));
        Assert.Null(page);
    }

    // ----- POST /v1/me/leave (apply) ----------------------------------------

    [Fact]
    public async Task ApplyLeaveAsync_posts_the_body_and_returns_the_server_message()
    {
        var (api, handler) = PostBuild();
        handler.EnqueueJson("""{"ok":true,"request":{"id":"lv_9","person_id":"4157","campus_id":"camp_1","from_date":"2026-07-01","to_date":"2026-07-05","kind":"planned","days":5,"reason":"trip","status":"pending","requested_by":"4157","created_at":"2026-06-01T08:00:00Z"},"message":"Your leave request was recorded.","template":"leave_applied","args":{"staff_name":"Nora","from_date":"2026-07-01","to_date":"2026-07-05","kind":"Planned","days":"5"}}""");

        // With no staffId the path stays me/leave and no scoping lookup runs, so the POST is the
        // only request.
        var applied = await api.Leave.ApplyLeaveAsync("planned", "2026-07-01", "2026-07-05", "trip");

        Assert.NotNull(applied);
        var req = Assert.Single(handler.Requests);
        Assert.Equal("POST", req.Method);
        Assert.EndsWith("/api/v1/me/leave", req.Path!);
        // No person_id is ever sent — the server uses the authenticated user, so the page
        // cannot decide leave for someone else by client-inventing an id.
        Assert.DoesNotContain("person_id", req.Body!);
        // The body carries the trimmed kind, and here a non-null reason, "trip".
        Assert.Contains("planned", req.Body!);
        Assert.Contains("reason", req.Body!);
        Assert.Equal("lv_9", applied!.Request.Id);
        Assert.Equal("pending", applied.Request.Status);
        Assert.Equal(5, applied.Request.Days);
        Assert.Equal("Your leave request was recorded.", applied.Message);
        // Args pass through ApiClient.FlattenArgs into a string dictionary, keeping the server's
        // key names.
        Assert.Equal("Nora", applied.Args["staff_name"]);
    }

    [Fact]
    public async Task ApplyLeaveAsync_keeps_the_service_balance_refusal_line_verbatim()
    {
        // The server's wording is shown verbatim, so the client must carry it through
        // Message untouched.
        var (api, handler) = PostBuild();
        // The refusal contains a newline, so it is embedded with JsonSerializer.Serialize to get
        // correct JSON escaping.
        var refusal = "You're on leave today and tomorrow but there's no coverage marked for then.\n"
                    + "You'll be on planned leave 1 day(s) over on the 2026-06-30 calendar month. "
                    + "Talk to your principal if you need more planned leave.";
        // A triple-dollar raw string keeps the JSON braces literal while triple braces interpolate
        // the serialized message.
        handler.EnqueueJson($$$"""{"ok":true,"request":{"id":"lv_9","from_date":"2026-06-30","to_date":"2026-07-01","kind":"planned","days":2,"status":"pending"},"message":{{{JsonSerializer.Serialize(refusal)}}},"template":"leave_applied","args":{}}""");

        var applied = await api.Leave.ApplyLeaveAsync("planned", "2026-06-30", "2026-07-01", null);

        Assert.NotNull(applied);
        // The client only substitutes "Leave recorded." when message is null, so a non-null
        // message is kept as sent, newline included.
        Assert.Equal(refusal, applied!.Message);
    }

    [Fact]
    public async Task ApplyLeaveAsync_with_an_invalid_date_surfaces_the_refusal_as_a_forbidden_exception()
    {
        // 400 bad_leave ("Bad leave: from_date must be yyyy-mm-dd") is not an authz failure;
        // the 4xx branch surfaces it as ForbiddenException so the action shows the message.
        var (api, handler) = PostBuild();
        // The detail text is what the test expects the exception message to contain.
        var body = JsonSerializer.Serialize(new { detail = "bad_leave: from_date must be yyyy-mm-dd" });
        // The test expects a 400 to throw ForbiddenException rather than return null.
        handler.EnqueueJson(body, System.Net.HttpStatusCode.BadRequest);
        var out_ = await Assert.ThrowsAsync<ForbiddenException>(() => api.Leave.ApplyLeaveAsync("planned", "not-a-date", null, null));
        Assert.Contains("yyyy-mm-dd", out_.Message);
    }

    [Fact]
    public async Task ApplyLeaveAsync_with_a_missing_kind_or_from_date_returns_null_without_a_round_trip()
    {
        var (api, handler) = PostBuild();
        // The guard uses IsNullOrWhiteSpace, so an empty kind, an empty from date and a blank "
        // " kind all stop before any request.
        Assert.Null(await api.Leave.ApplyLeaveAsync("", "2026-07-01", null, null));
        Assert.Null(await api.Leave.ApplyLeaveAsync("planned", "", null, null));
        Assert.Null(await api.Leave.ApplyLeaveAsync("   ", "2026-07-01", null, null));
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task ApplyLeaveAsync_for_a_named_staff_member_that_scoping_cannot_resolve_sends_nothing()
    {
        // PostBuild pins no session token, so scoping resolves nobody for stf_1.
        var (api, handler) = PostBuild();
        // A non-blank staffId goes through ResolveScope; a null scope returns null before the POST
        // is built.
        Assert.Null(await api.Leave.ApplyLeaveAsync("planned", "2026-07-01", null, null, staffId: "stf_1"));
        Assert.Empty(handler.Requests);
    }

    // ----- GET /v1/employees/{staffId}/leave --------------------------------

    [Fact]
    public async Task LoadStaffLeaveAsync_queries_the_staff_route_and_shapes_rows_with_the_requesting_staff_id()
    {
        var (api, handler) = Build();
        // Only the leave body is enqueued; Build also sets a 200 response with body "{}" on the
        // handler.
        handler.EnqueueJson("""{"ok":true,"staff_id":"stf_1","leave":[{"id":"lv_2","staff_id":"stf_1","campus_id":"camp_1","from_date":"2026-09-10","to_date":"2026-09-12","kind":"occasional","days":3,"reason":"family","status":"approved","requested_by":"4157","decided_by":"admin1","decided_at":"2026-09-01T09:00:00Z","decision_note":"ok","created_at":"2026-09-01T08:00:00Z","updated_at":"2026-09-01T08:00:00Z"}]}""");

        // Filters are trimmed, escaped and appended in the fixed order from, to, kind, status,
        // then joined with "&" behind one "?".
        var rows = await api.Leave.LoadStaffLeaveAsync("stf_1", from: "2026-09-01", to: "2026-09-30", kind: "occasional", status: "approved");

        // The staff roster precheck and the leave GET ride the same handler queue; pin both.
        var list = Assert.Single(handler.Requests.Where(r => r.Path!.EndsWith("/leave")));
        Assert.Equal("GET", list.Method);
        Assert.EndsWith("/api/v1/employees/stf_1/leave?from=2026-09-01&to=2026-09-30&kind=occasional&status=approved", list.Path!);
        Assert.NotNull(rows);
        var row = Assert.Single(rows!);
        Assert.Equal("lv_2", row.Id);
        Assert.Equal("stf_1", row.StaffId);
        Assert.Equal("approved", row.Status);
        Assert.Equal(3, row.Days);
        // DecidedAt is parsed into a DateTimeOffset; formatting it back checks that the
        // timestamp's value was kept.
        Assert.Equal("2026-09-01T09:00:00Z", row.DecidedAt!.Value.ToString("yyyy-MM-ddTHH:mm:ssZ"));
    }

    [Fact]
    public async Task LoadStaffLeaveAsync_omits_the_query_when_no_filters_are_given()
    {
        var (api, handler) = Build();
        // No filters means the query list stays empty, so no "?" is added and the path ends at
        // /leave.
        handler.EnqueueJson("""{"leave":[]}""");
        var rows = await api.Leave.LoadStaffLeaveAsync("stf_1");
        var list = Assert.Single(handler.Requests.Where(r => r.Path!.EndsWith("/leave")));
        Assert.EndsWith("/api/v1/employees/stf_1/leave", list.Path!);
        Assert.NotNull(rows);
        Assert.Empty(rows!);
    }

    [Fact]
    public async Task LoadStaffLeaveAsync_returns_null_on_a_blank_staff_id()
    {
        var (api, handler) = Build();
        // A blank staffId returns null before ResolveScope, so no roster or leave request is sent.
        var rows = await api.Leave.LoadStaffLeaveAsync("");
        Assert.Null(rows);
        Assert.Empty(handler.Requests);
    }

    // ----- harness -----------------------------------------------------------

    private static (ApiClient api, CapturingHandler handler) Build()
    {
        // Build's handler is set up to answer 200 with an empty JSON object.
        var handler = new CapturingHandler
        {
            StatusCode = HttpStatusCode.OK,
            ResponseBody = "{}",
            ContentType = "application/json",
        };
        // The base address is forced to end in exactly one slash so relative paths such as
        // "me/leave" are appended to it instead of replacing its last segment.
        var http = new HttpClient(handler) { BaseAddress = new Uri(TestHarness.DefaultBackendUri.TrimEnd('/') + "/") };
        var session = new InMemorySessionStore();
        session.SaveSchool(new SchoolTenantId("demo-school"));
        // Pin a live token so ResolveScope can resolve staff→login locally and no test ever
        // runs the GET /me/person collect that would steal a queued response (the same
        // seam every leave method uses).
        session.SaveSession(new SessionState("tok-staff", new UserId("a1"), "admin"));
        return (new ApiClient(http, session), handler);
    }

    private static (ApiClient api, CapturingHandler handler) PostBuild()
    {
        // Unlike Build, the handler gets no default status or body and the session store gets no
        // SessionState, only the school.
        var handler = new CapturingHandler();
        var http = new HttpClient(handler) { BaseAddress = new Uri(TestHarness.DefaultBackendUri.TrimEnd('/') + "/") };
        var session = new InMemorySessionStore();
        session.SaveSchool(new SchoolTenantId("demo-school"));
        return (new ApiClient(http, session), handler);
    }
}
