/*
 * Checks that the campuses and users settings pages and hello read the server's lists, including
 * the owner's own row and the Me id that marks it.
 */
using DraraRix.Tests.Server;

namespace DraraRix.Client.Tests;

/// <summary>The settings pages read the lists and names the campus server writes.</summary>
[Collection(ServerCollection.Name)]
public class SettingsNamesTests(ServerFixture server)
{
    [Fact]
    public async Task The_campuses_and_users_pages_read_the_server_lists()
    {
        var api = await server.OwnerApiAsync();

        Assert.Contains((await api.SettingsCampusesAsync()).Campuses, c => c.Name == "Main Campus");
        var users = await api.SettingsUsersAsync();
        // The row with the owner's email must be the same user the server names as Me.
        Assert.Contains(users.Users, u => u.Email == ServerFixture.OwnerEmail && u.Id == users.Me);
        Assert.Equal("Main Campus", (await api.HelloAsync()).Campus);
    }
}
