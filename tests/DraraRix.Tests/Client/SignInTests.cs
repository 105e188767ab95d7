using System.Net;
using System.Net.Sockets;
using System.Text;
using DraraRix.Client.Discovery;

namespace DraraRix.Client.Tests;

/// <summary>The desktop's first steps, against bodies spelled as the campus server writes them.</summary>
public class SignInTests
{
    private const string Hello = """
        {"app":"DraraRix","kind":"campus_host","api_version":"1","min_client":"1.0.0","host":"CAMPUS-PC",
         "database":"ok","time":"2026-12-13T10:00:00+05:00","server_kind":"dotnet","server_version":"1.4.0",
         "needs_setup":false,"school_name":"Sunrise School","school_logo_url":null,"cloud_mirror":false}
        """;

    [Fact]
    public async Task The_desktop_reads_hello_signs_in_and_reads_me()
    {
        var handler = new CapturingHandler();
        var api = new DraraRixApi(new ApiClient(new HttpClient(handler)) { BaseAddress = new Uri(TestHarness.DefaultBackendUri) });
        handler.EnqueueJson(Hello);
        handler.EnqueueJson("""{"token":"tok-9","token_id":"t1","expires_at":"2027-01-12T10:00:00+05:00","kind":"staff_device","memberships":[]}""", HttpStatusCode.Created);
        handler.EnqueueJson("""
            {"user":{"id":"u1","name":"Asma","email":"a@x.pk","phone":null,"identifier":"a@x.pk","username":"asma","locale":"en"},
             "tenant":{"id":"s1","name":"Sunrise School"},"campus":{"id":"c1","code":"MAIN","name":"Main","timezone":"Asia/Karachi"},
             "permissions":["fees.view"],"hidden_screens":[],"edition_mode":"campus","server_time":"2026-12-13T10:00:00+05:00"}
            """);

        var hello = await api.HelloAsync();
        Assert.Equal(("DraraRix", "campus_host", "CAMPUS-PC", "Sunrise School"), (hello.Product, hello.Role, hello.HostName, hello.School));
        api.Http.Token = (await api.SignInAsync("a@x.pk", "secret", "Front desk")).Token;
        var me = await api.MeAsync();

        Assert.Equal(("Sunrise School", "Main", "campus", "a@x.pk"), (me.School.Name, me.Campus.Name, me.Edition, me.User.Login));
        Assert.Equal("Bearer tok-9", handler.Requests[2].Headers["Authorization"]);
    }

    [Fact]
    public async Task The_probe_finds_a_campus_host_answering_on_this_machine()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var serve = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[4096];
            var request = Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer));
            var body = Encoding.UTF8.GetBytes(request.StartsWith("GET /api/v1/campus/hello ") ? "{\"data\":" + Hello + "}" : "{}");
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(body);
        });

        using var probe = new HttpHelloProbe();
        var hello = await probe.HelloAsync("127.0.0.1", port, CancellationToken.None);
        await serve;

        var found = LanDiscovery.From("127.0.0.1", port, hello, "THIS-PC");
        Assert.NotNull(found);
    }
}
