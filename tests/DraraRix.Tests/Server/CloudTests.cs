using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using DraraRix.Client;
using DraraRix.Cloud;
using DraraRix.Core.Sync;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Xunit;

namespace DraraRix.Tests.Server;

/// <summary>The Sync page's connect and sync now, and the first-run screen's online account, sign-up
/// and joins of empty installations, over HTTP to the cloud's stand-in (stubs/Cloud) started on a
/// free port.</summary>
[Collection(ServerCollection.Name)]
public class CloudTests(ServerFixture server)
{
    private const string Key = "eb_green_valley_main_0001", OtherKey = "eb_green_valley_city_0002";
    private static Task<(string Url, string Dir, JsonElement[] Answers)>? _connected;

    private static async Task<JsonElement> JsonAsync(HttpResponseMessage r) =>
        await r.Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>The stand-in knowing this campus's key and another campus's; the answers of connect
    /// with an unknown key, the other campus's key and this campus's key, of sync now (seeding), of a
    /// section added then, and of sync now again (pushing it).</summary>
    private Task<(string Url, string Dir, JsonElement[] Answers)> ConnectedAsync() => _connected ??= ConnectAsync();

    private async Task<(string, string, JsonElement[])> ConnectAsync()
    {
        // A crypt key is set only if none is set yet, so one already set in this process stays.
        LaravelCrypt.Current ??= new LaravelCrypt(LaravelCrypt.NewKey());
        var page = await JsonAsync(await server.AsOwnerAsync(HttpMethod.Get, "sync"));
        var code = page.GetProperty("data").GetProperty("supervisor_code").GetString()!;
        // This builds a code for another campus of the same tenant. The tenant id comes from this
        // server's code and the campus id is new. It is JSON after "EBR-", in base64url with the
        // '=' padding removed.
        var other = "EBR-" + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            t = HostJoin.Decode(code).TenantId, c = Guid.NewGuid(), s = "Green Valley School", n = "City Campus",
        }))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var dir = Directory.CreateTempSubdirectory("drararix-cloud-").FullName;
        var cloud = CloudApp.Build([], b =>
        {
            // Port 0 lets the OS choose a free port; cloud.Urls gives the bound address after
            // StartAsync.
            b.WebHost.UseUrls("http://127.0.0.1:0");
            b.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["DataDir"] = dir, ["Campuses:0:key"] = Key, ["Campuses:0:code"] = code,
                ["Campuses:1:key"] = OtherKey, ["Campuses:1:code"] = other,
            });
        });
        await cloud.StartAsync();
        var url = cloud.Urls.First();

        var answers = new List<JsonElement>();
        // The keys are tried in this order, so answers[0] is bad_key, answers[1] is wrong_campus
        // and answers[2] is the connection made with Key.
        foreach (var key in new[] { "eb_nobody_knows_this_key", OtherKey, Key })
            answers.Add(await JsonAsync(await server.AsOwnerAsync(HttpMethod.Post, "sync/connect", new { cloud_url = url, key })));
        // answers[3] is the first sync, which seeds. answers[4] is a section added after it, and
        // answers[5] is the second sync, which has to push that section.
        answers.Add(await JsonAsync(await server.AsOwnerAsync(HttpMethod.Post, "sync/now")));
        await using (var c = new NpgsqlConnection(ServerFixture.Connection("eb_owner", ServerFixture.Database)))
            answers.Add(await JsonAsync(await server.AsOwnerAsync(HttpMethod.Post, "setup/section", new
            {
                class_id = await c.QuerySingleAsync<Guid>("SELECT id FROM school_classes LIMIT 1"), name = "Rose", medium = "english", shift = "morning",
            })));
        answers.Add(await JsonAsync(await server.AsOwnerAsync(HttpMethod.Post, "sync/now")));
        return (url, dir, answers.ToArray());
    }

    [Fact]
    public async Task Connect_knows_the_campus_by_its_key_and_sync_now_seeds_and_pushes_to_the_cloud()
    {
        var (_, dir, answers) = await ConnectedAsync();

        Assert.Equal("bad_key", answers[0].GetProperty("error").GetProperty("code").GetString());
        Assert.Equal("wrong_campus", answers[1].GetProperty("error").GetProperty("code").GetString());
        var connected = answers[2].GetProperty("data");
        Assert.Equal("Green Valley School", connected.GetProperty("school").GetString());
        Assert.Equal("Main Campus", connected.GetProperty("campus").GetString());

        var seeded = answers[3].GetProperty("data").GetProperty("campus");
        var classes = seeded.GetProperty("seeded").GetProperty("school_classes").GetProperty("added").GetInt32();
        var pushed = answers[5].GetProperty("data").GetProperty("campus").GetProperty("sync");
        // A null error with sent > 0 means the second sync pushed rows.
        Assert.Equal(JsonValueKind.Null, pushed.GetProperty("error").ValueKind);
        Assert.True(pushed.GetProperty("sent").GetInt32() > 0);
        Assert.True(answers[5].GetProperty("data").GetProperty("result").GetProperty("link").GetProperty("last_check_ok").GetBoolean());
        var held = Assert.Single(Directory.GetDirectories(dir));
        Assert.True(classes > 0);
        Assert.Equal(classes, JsonNode.Parse(File.ReadAllText(Path.Combine(held, "school_classes.json")))!.AsObject().Count);
        Assert.Contains(answers[4].GetProperty("data").GetProperty("id").GetString()!, File.ReadAllText(Path.Combine(held, "sections.json")));
    }

    [Fact]
    public async Task The_owner_signs_in_online_and_empty_installations_join_with_the_branch_key_and_in_owner_mode_with_the_owner_key()
    {
        var (url, _, _) = await ConnectedAsync();
        var cloud = new CloudSetup(new Uri(url));
        Assert.Equal("invalid_credentials", (await Assert.ThrowsAsync<ApiException>(() =>
            cloud.SignInAsync(ServerFixture.OwnerEmail, "not-the-password"))).Code);
        var signedIn = await cloud.SignInAsync(ServerFixture.OwnerEmail, ServerFixture.OwnerPassword);
        var school = Assert.Single(signedIn.Schools);
        Assert.True(school.IsReady && school.MayOwn);
        Assert.Equal("Green Valley School", school.Name);
        var branch = school.Branches.Single(b => b.Name == "Main Campus");
        // The fixture's server pushed, so it holds the branch until the key is handed over.
        Assert.NotNull(branch.MainComputer);
        // While the branch has a main computer, asking without the hand-over flag is refused as
        // host_exists; passing true takes the key anyway.
        Assert.Equal("host_exists", (await Assert.ThrowsAsync<ApiException>(() =>
            cloud.BranchKeyAsync(signedIn.Ticket, school.Id, branch.Id, "New PC", false))).Code);
        var key = await cloud.BranchKeyAsync(signedIn.Ticket, school.Id, branch.Id, "New PC", true);

        var database = ServerFixture.Named("_join");
        // The second installation starts on its own fresh database. The fixture is disposed before
        // that database is compared and dropped.
        using (var second = new ServerFixture(database))
            Assert.Equal("Main Campus", (await second.Api().JoinFromCloudAsync(url, key.Key)).Campus);

        static async Task<string[]> RowsAsync(string db)
        {
            await using var c = new NpgsqlConnection(ServerFixture.Connection("eb_owner", db));
            // ORDER BY 1 makes both lists comparable regardless of row order.
            return (await c.QueryAsync<string>("""
                SELECT 'campus ' || name FROM campuses UNION ALL SELECT 'class ' || name FROM school_classes
                UNION ALL SELECT 'section ' || id FROM sections ORDER BY 1
                """)).ToArray();
        }
        var first = await RowsAsync(ServerFixture.Database);
        Assert.Contains(first, r => r.StartsWith("section "));
        Assert.Equal(first, await RowsAsync(database));

        var ownerDatabase = ServerFixture.Named("_owner");
        using (var third = new ServerFixture(ownerDatabase))
            await third.Api().JoinAsOwnerComputerAsync(url, (await cloud.OwnerKeyAsync(signedIn.Ticket, school.Id, "Owner PC")).Key);
        await using (var c = new NpgsqlConnection(ServerFixture.Connection("eb_owner", ownerDatabase)))
            Assert.Equal("replica", await c.QuerySingleAsync<string>("SELECT mode FROM host_links"));
        await using var admin = new NpgsqlConnection(ServerFixture.Connection("eb_owner", "postgres"));
        // WITH (FORCE) drops the databases even if connections to them are still open.
        await admin.ExecuteAsync($"DROP DATABASE \"{database}\" WITH (FORCE)");
        await admin.ExecuteAsync($"DROP DATABASE \"{ownerDatabase}\" WITH (FORCE)");
    }

    [Fact]
    public async Task A_sign_up_is_checked_verified_with_the_code_written_for_it_and_its_school_waits()
    {
        var (url, dir, _) = await ConnectedAsync();
        var cloud = new CloudSetup(new Uri(url));
        var edition = (await cloud.ChoicesAsync()).Editions.Single(e => e.Edition == "cloud");
        var school = new NewCloudSchool("Crescent Academy", "Main Campus", "Lahore", "primary", "2500", "Omar Farooq",
            "omar@crescent.test", "", "secret-pass-2", edition.Edition, edition.DefaultPlan, edition.DefaultPeriod);

        Assert.Equal("validation_failed", (await Assert.ThrowsAsync<ApiException>(() =>
            cloud.SignUpAsync(school with { OwnerName = " " }))).Code);
        var pending = await cloud.SignUpAsync(school);
        Assert.Equal("bad_code", (await Assert.ThrowsAsync<ApiException>(() => cloud.VerifyAsync(pending.Id, "000000x"))).Code);
        var signedIn = await cloud.VerifyAsync(pending.Id, File.ReadAllText(Path.Combine(dir, $"sign-up-{pending.Id}.code")));

        Assert.Equal("Omar Farooq", signedIn.Person.Name);
        var waiting = Assert.Single(await cloud.SchoolsAsync(signedIn.Ticket));
        Assert.Equal(("Crescent Academy", "waiting"), (waiting.Name, waiting.Status));
    }
}
