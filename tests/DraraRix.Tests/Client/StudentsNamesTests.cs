using DraraRix.Tests.Server;

namespace DraraRix.Client.Tests;

/// <summary>The desktop's academic screens read the server's own names, through the real client and the server fixture.</summary>
[Collection(ServerCollection.Name)]
public class StudentsNamesTests(ServerFixture server)
{
    [Fact]
    public async Task The_notices_and_promotion_pages_read_what_the_server_writes()
    {
        await server.SchoolAsync();
        var api = server.Api();
        api.Http.Token = (await api.SignInAsync(ServerFixture.OwnerEmail, ServerFixture.OwnerPassword, "Front desk")).Token;

        await api.SetModuleAsync("portal", true);
        await api.PublishNoticeAsync(new NewNotice("Sports day", "Friday on the ground"));
        Assert.Contains((await api.NoticesAsync()).Notices, n => n.Notice.Title == "Sports day");
        Assert.True((await api.PromotionAsync()).CanPlan);
    }
}
