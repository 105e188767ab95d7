/*
 * These tests share one ServerFixture through the server collection, so they run one at a time on
 * one database. SchoolAsync caches its task: whichever test awaits it first creates the school,
 * and every later test reuses that result and the owner's token, so no test depends on the order
 * the tests run in. Most requests go through the fixture's direct path to the matched handler. The
 * last test builds a separate app on a TestServer so that the full middleware pipeline runs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DraraRix.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace DraraRix.Tests.Server;

[Collection(ServerCollection.Name)]
public class ServerTests(ServerFixture server)
{
    private static async Task<JsonElement> JsonAsync(HttpResponseMessage r) =>
        await r.Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public async Task An_empty_database_needs_setup_and_setup_creates_the_school_with_a_token()
    {
        // hello was read before setup ran and is kept in the cached tuple, so needs_setup is still
        // true here even if another test created the school first.
        var (hello, setup, token) = await server.SchoolAsync();

        Assert.True(hello.GetProperty("data").GetProperty("needs_setup").GetBoolean());
        Assert.Equal(HttpStatusCode.Created, setup.StatusCode);
        // Only the token's prefix is checked, not its length or content.
        Assert.StartsWith("eb_", token);
        // A fresh hello, read after setup, must now report that no setup is needed.
        var after = await server.Client.GetFromJsonAsync<JsonElement>("campus/hello");
        Assert.False(after.GetProperty("data").GetProperty("needs_setup").GetBoolean());
    }

    [Fact]
    public async Task The_owner_signs_in_and_a_wrong_password_is_refused()
    {
        // This makes sure the owner exists before signing in; the returned tuple is not needed.
        await server.SchoolAsync();

        var ok = await server.Client.PostAsJsonAsync("auth/token",
            new { login = ServerFixture.OwnerEmail, password = ServerFixture.OwnerPassword, device_name = "Counter 1" });
        var wrong = await server.Client.PostAsJsonAsync("auth/token",
            new { login = ServerFixture.OwnerEmail, password = "not-the-password", device_name = "Counter 1" });

        Assert.Equal(HttpStatusCode.Created, ok.StatusCode);
        Assert.Equal("staff_device", (await JsonAsync(ok)).GetProperty("data").GetProperty("kind").GetString());
        // A wrong password comes back as 422 with an error code in error.code, not as 401.
        Assert.Equal(422, (int)wrong.StatusCode);
        Assert.Equal("invalid_credentials", (await JsonAsync(wrong)).GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task Me_answers_with_the_school()
    {
        // AsOwnerAsync awaits SchoolAsync itself, so this works even when it is the first test to
        // run.
        var me = await server.AsOwnerAsync(HttpMethod.Get, "me");

        Assert.Equal(HttpStatusCode.OK, me.StatusCode);
        var data = (await JsonAsync(me)).GetProperty("data");
        Assert.Equal("Green Valley School", data.GetProperty("tenant").GetProperty("name").GetString());
        Assert.Equal("Main Campus", data.GetProperty("campus").GetProperty("name").GetString());
    }

    [Fact]
    public async Task An_admission_is_refused_without_a_licence()
    {
        // The section id is a new Guid that matches no section, yet the expected answer is the
        // licence refusal, not a lookup error.
        var admit = await server.AsOwnerAsync(HttpMethod.Post, "admissions", new
        {
            full_name = "Ali Raza", gender = "M", section_id = Guid.NewGuid(), guardian = new { full_name = "Raza Khan" },
        });

        Assert.Equal(403, (int)admit.StatusCode);
        Assert.Equal("licence.restricted", (await JsonAsync(admit)).GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task The_session_period_runs_from_the_school_years_first_of_April()
    {
        // The period preset is passed as a query string, which the fixture copies onto the
        // request.
        var period = await server.AsOwnerAsync(HttpMethod.Get, "reports/period?preset=session");

        Assert.Equal(HttpStatusCode.OK, period.StatusCode);
        // Only the month and day of current.from are checked, so the test holds in any school
        // year.
        Assert.EndsWith("-04-01", (await JsonAsync(period)).GetProperty("data").GetProperty("current").GetProperty("from").GetString());
    }

    [Fact]
    public async Task The_real_pipeline_is_locked_by_the_integrity_check_but_up()
    {
        var dir = Directory.CreateTempSubdirectory("drararix-pipeline-").FullName;
        // Settings(dir) without a database name points at the same _server database as the
        // fixture, but this app is a separate instance with its own temporary folder.
        await using var app = ServerApp.Build([], b =>
        {
            b.Configuration.AddInMemoryCollection(ServerFixture.Settings(dir));
            b.WebHost.UseTestServer();
        });
        // The TestServer has to be started before GetTestClient can send anything; await using
        // disposes the app afterwards.
        await app.StartAsync();
        var client = app.GetTestClient();

        var hello = await client.GetAsync("/api/v1/campus/hello");
        // Through the real pipeline the API answers 423, while /up still answers "ok", which shows
        // the server is running.
        Assert.Equal(423, (int)hello.StatusCode);
        Assert.Equal("ok", await client.GetStringAsync("/up"));
    }
}
