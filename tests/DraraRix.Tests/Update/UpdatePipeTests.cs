/*
 * An UpdatePipeServer runs on a pipe name unique to this run. Its caller-path callback reads the
 * local variable client, so reassigning client partway through changes which program the server
 * believes is calling. The engine's cloud URL is loopback port 9.
 */
using DraraRix.Update;
using DraraRix.Update.Agent;
using DraraRix.Update.Pipe;
using Xunit;

namespace DraraRix.Tests.Update;

public class UpdatePipeTests
{
    [Fact]
    public async Task The_desktop_gets_answers_through_the_pipe_and_others_only_read()
    {
        using var host = new FakeHost();
        var engine = new UpdateEngine(host.Environment("http://127.0.0.1:9"));
        // A random suffix keeps the pipe name from clashing with another run.
        string name = "DraraRix.Update.Test." + Guid.NewGuid().ToString("N")[..8];
        string desktop = Path.Combine(host.InstallDirectory, "desktop", "DraraRix.exe");
        string? client = desktop;
        using var stop = new CancellationTokenSource();
        Task serving = new UpdatePipeServer(engine, host.InstallDirectory, Path.Combine(host.Dir, "splash.exe"), _ => client, name).RunAsync(stop.Token);
        var pipe = new UpdatePipeClient(name, 5000);

        var hello = await pipe.HelloAsync(new AppHello { AppVersion = "1.3.0", Server = "http://campus:8100", DeviceFingerprint = new string('B', 64) });
        Assert.True(hello?.Ok);
        Assert.Equal("host", hello!.Status?.Role);
        // The fingerprint was sent in upper case and is stored in lower case.
        Assert.Equal(new string('b', 64), engine.State.Fingerprint);
        Assert.True((await pipe.StatusAsync())?.Ok);
        Assert.True((await pipe.CheckNowAsync())?.Accepted);

        // A program that is not DraraRix may read the status and nothing else.
        client = "/usr/bin/other";
        // With a caller that is not the desktop, status still answers but check-now is refused.
        Assert.True((await pipe.StatusAsync())?.Ok);
        Assert.False((await pipe.CheckNowAsync())?.Ok);

        // Cancelling and awaiting the server task lets it finish before the host folder is
        // deleted.
        stop.Cancel();
        await serving;
    }
}
