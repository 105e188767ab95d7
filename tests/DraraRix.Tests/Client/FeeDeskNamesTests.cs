/*
 * Signs the owner in through the real client, turns on the accounts module, and checks that the
 * accounts and defaulters pages read the server's fields.
 */
using DraraRix.Tests.Server;

namespace DraraRix.Client.Tests;

/// <summary>The money screens read the names the server writes, through the real client and handlers.</summary>
[Collection(ServerCollection.Name)]
public class FeeDeskNamesTests(ServerFixture server)
{
    [Fact]
    public async Task The_accounts_and_defaulters_pages_read_what_the_server_writes()
    {
        await server.SchoolAsync();
        var api = server.Api();
        api.Http.Token = (await api.SignInAsync(ServerFixture.OwnerEmail, ServerFixture.OwnerPassword, "Fee office")).Token;
        await api.SetModuleAsync("accounts", true);

        var accounts = await api.AccountsAsync();
        Assert.Equal((true, true), (accounts.CanRecord, accounts.CanVoid));
        Assert.Matches(@"^\d{4}-\d{2}-\d{2}$", accounts.End);
        var defaulters = await api.DefaultersAsync();
        // The defaulters come back on page 1 with as many rows as the total, so the whole list
        // fits on the first page here.
        Assert.Equal((1, defaulters.List.Total), (defaulters.List.Page, defaulters.Rows.Count));
    }
}
