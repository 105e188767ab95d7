using DraraRix.Tests.Server;

namespace DraraRix.Client.Tests;

/// <summary>Client calls the campus server once did not map, through the real client and handlers.</summary>
[Collection(ServerCollection.Name)]
public class RoutesTests(ServerFixture server)
{
    [Fact]
    public async Task Leave_applied_for_a_named_staff_member_reaches_the_staff_leave_rules()
    {
        await server.SchoolAsync();
        var api = new DraraRixApi(new ApiClient(new HttpClient(server, false)) { BaseAddress = new Uri("http://127.0.0.1:8100/") });
        api.Http.Token = (await api.SignInAsync(ServerFixture.OwnerEmail, ServerFixture.OwnerPassword, "Front desk")).Token;

        var refused = await Assert.ThrowsAsync<ForbiddenException>(() =>
            api.Http.Leave.ApplyLeaveAsync("leave", "2026-12-14", "2026-12-15", "Family wedding", Guid.NewGuid().ToString()));
        Assert.Equal(("not_found", "That person is not on staff on this campus."), (refused.Code, refused.Message));
    }
}
