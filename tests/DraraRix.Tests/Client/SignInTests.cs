/*
 * Checks the desktop's first steps against the real server: hello, sign-in, reading "me", and a
 * refused admission. It also checks LAN discovery: a bare TCP listener on loopback answers one
 * HTTP request with a canned hello, the probe reads it, and discovery accepts the result.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DraraRix.Client.Discovery;
using DraraRix.Tests.Server;

namespace DraraRix.Client.Tests;

/// <summary>The desktop's first steps, through the real client, the real server's handlers and its database.</summary>
[Collection(ServerCollection.Name)]
public class SignInTests(ServerFixture server)
{
    /// <summary>
    /// The canned hello the stub listener returns, which differs from the fixture's school. Only
    /// discovery's acceptance of it is checked.
    /// </summary>
    private const string Hello = """
        {"app":"DraraRix","kind":"campus_host","api_version":"1","min_client":"1.0.0","host":"CAMPUS-PC",
         "database":"ok","time":"2026-12-13T10:00:00+05:00","server_kind":"dotnet","server_version":"1.4.0",
         "needs_setup":false,"school_name":"Sunrise School","school_logo_url":null,"cloud_mirror":false}
        """;

    [Fact]
    public async Task The_desktop_reads_hello_signs_in_reads_me_and_meets_a_refusal()
    {
        await server.SchoolAsync();
        var api = server.Api();

        var hello = await api.HelloAsync();
        Assert.Equal(("DraraRix", "Green Valley School"), (hello.Product, hello.School));
        api.Http.Token = (await api.SignInAsync(ServerFixture.OwnerEmail, ServerFixture.OwnerPassword, "Front desk")).Token;
        var me = await api.MeAsync();
        Assert.Equal(("Green Valley School", "Main Campus", "campus"), (me.School.Name, me.Campus.Name, me.Edition));

        // ThrowsAnyAsync also accepts subclasses of ApiException, such as the 403 subtype the
        // client throws for this refusal.
        var refused = await Assert.ThrowsAnyAsync<ApiException>(() => api.AdmitAsync(new NewAdmission("Ali Raza", Guid.NewGuid().ToString(), Gender: "M", Guardian: new AdmissionGuardian("Raza Khan"))));
        Assert.Equal(("licence.restricted", 403), (refused.Code, refused.Status));
    }

    [Fact]
    public async Task The_probe_finds_a_campus_host_answering_on_this_machine()
    {
        // Port 0 lets the operating system choose a free port, which is read back on the next
        // lines.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The stub accepts a single connection and reads one buffer. The hello route gets the
        // canned body in the data envelope, and any other request gets an empty object.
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
        // Awaiting the stub afterwards surfaces any exception it threw instead of losing it.
        await serve;

        var found = LanDiscovery.From("127.0.0.1", port, hello, "THIS-PC");
        Assert.NotNull(found);
    }
}
