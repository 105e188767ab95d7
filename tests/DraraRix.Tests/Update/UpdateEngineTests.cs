/*
 * TickAgainstCloud serves a fake cloud over HttpListener on a free loopback port. It answers
 * /setup with the setup bytes and any other path with a check answer holding a release signed by
 * the host's seed. It then runs one engine tick and stops the listener. The two tests compare the
 * engine's state after an honest download and after a tampered one.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraraRix.Update;
using DraraRix.Update.Signing;
using Xunit;

namespace DraraRix.Tests.Update;

public class UpdateEngineTests
{
    /// <summary>
    /// A cloud on 127.0.0.1 offering 1.4.0, signed by the test's key, and serving its setup
    /// (tampered with when asked).
    /// </summary>
    private static async Task<UpdateEngine> TickAgainstCloud(FakeHost host, bool tamper)
    {
        // The statement is made from the file on disk before any tampering, so flipping a bit of
        // the served array leaves the signature valid while the downloaded bytes differ from it.
        byte[] setup = RandomNumberGenerator.GetBytes(4096);
        string file = Path.Combine(host.Dir, ReleaseStatement.SetupFileName("1.4.0"));
        File.WriteAllBytes(file, setup);
        SignedRelease signed = ReleaseSigner.SignStatement(ReleaseStatement.ForFile(file, "1.4.0"), host.Seed);
        if (tamper) setup[0] ^= 1;

        int port;
        // Binding port 0 gets a free port from the system; the probe is disposed before
        // HttpListener claims that port.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        string cloud = $"http://127.0.0.1:{port}";
        using var listener = new HttpListener();
        listener.Prefixes.Add(cloud + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                // GetContextAsync throws once the listener is stopped, which ends the loop.
                try { c = await listener.GetContextAsync(); } catch (Exception) { return; }
                // Every path except /setup gets the same JSON check answer, wrapped in a data
                // property.
                byte[] body = c.Request.Url!.AbsolutePath == "/setup" ? setup : Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                {
                    data = new CheckAnswer { Update = new ReleaseOffer { Signed = signed, ReleaseId = "r1", DownloadUrl = cloud + "/setup" } },
                }, UpdateJson.Options));
                await c.Response.OutputStream.WriteAsync(body);
                c.Response.Close();
            }
        });

        var engine = new UpdateEngine(host.Environment(cloud));
        await engine.TickAsync(CancellationToken.None);
        // The listener is stopped only after the tick has finished; the using statement then
        // disposes it.
        listener.Stop();
        return engine;
    }

    [Fact]
    public async Task A_signed_offer_is_downloaded_verified_and_installed()
    {
        using var host = new FakeHost();
        UpdateEngine engine = await TickAgainstCloud(host, tamper: false);

        // The setup ran exactly once, with the host-mode argument shown below.
        string run = Assert.Single(host.Ran);
        Assert.Contains(ReleaseStatement.SetupFileName("1.4.0"), run);
        Assert.Contains("/MODE=CampusHost", run);
        Assert.Equal("1.4.0", engine.State.LastInstall?.Version);
        Assert.True(engine.State.LastInstall?.ServerOk);
        Assert.Null(engine.State.Pending);
        // The host keeps the verified setup for its counters.
        Assert.True(File.Exists(host.Environment("").Paths.SharedSetup("1.4.0")));
        Assert.Equal(["downloaded", "installed"], engine.State.Reports.Select(r => r.Event));
    }

    [Fact]
    public async Task A_download_that_does_not_match_the_signed_hash_is_refused()
    {
        using var host = new FakeHost();
        UpdateEngine engine = await TickAgainstCloud(host, tamper: true);

        // The tampered download was never run, nothing was staged, one failure was counted for
        // 1.4.0, and the problem text names the hash.
        Assert.Empty(host.Ran);
        Assert.False(engine.State.Pending?.IsStaged);
        Assert.Equal(1, engine.State.FailuresOf("1.4.0"));
        Assert.Contains("SHA-256", engine.State.Problem);
    }
}
