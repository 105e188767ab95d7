using System.IO.Pipes;
using System.Text.Json;

namespace DraraRix.Update.Pipe;

/// <summary>
/// What the Electron main process uses to talk to an already running
/// DraraRix.Update.
///
/// One request per connection. Null when nobody is listening or no reply
/// came in time; that is not an error of its own.
/// </summary>
public sealed class UpdatePipeClient : IUpdateServiceClient
{
    private readonly string _pipeName;
    private readonly int _connectTimeoutMs;

    public UpdatePipeClient(string pipeName = UpdatePipeProtocol.PipeName, int connectTimeoutMs = 1500)
    {
        _pipeName = pipeName;
        _connectTimeoutMs = connectTimeoutMs;
    }

    public async Task<PipeResponse?> SendAsync(PipeRequest request, CancellationToken ct = default)
    {
        try
        {
            // A fresh connection per request; the pipe is disposed once the reply is read or the
            // call fails.
            await using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // ConnectAsync throws TimeoutException after 1500 ms by default when no server
            // listens, which becomes a null result.
            await pipe.ConnectAsync(_connectTimeoutMs, ct).ConfigureAwait(false);

            // A request that gets no reply within thirty seconds counts as
            // nobody listening, unless the caller itself cancelled.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Covers both the write and the read; the connect timeout above is separate.
            deadline.CancelAfter(TimeSpan.FromSeconds(30));

            await PipeFraming.WriteAsync(pipe, request, deadline.Token).ConfigureAwait(false);
            return await PipeFraming.ReadAsync<PipeResponse>(pipe, deadline.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException
            or InvalidDataException or JsonException or OperationCanceledException
            && !ct.IsCancellationRequested)
        {
            // A cancellation by the caller's own token is not caught and reaches the caller; one
            // from the thirty second deadline returns null.
            return null;
        }
    }

    public Task<PipeResponse?> HelloAsync(AppHello hello, CancellationToken ct = default)
        => SendAsync(new PipeRequest { Op = UpdatePipeProtocol.Hello, Hello = hello }, ct);

    public Task<PipeResponse?> StatusAsync(CancellationToken ct = default)
        => SendAsync(new PipeRequest { Op = UpdatePipeProtocol.Status }, ct);

    public Task<PipeResponse?> CheckNowAsync(CancellationToken ct = default)
        => SendAsync(new PipeRequest { Op = UpdatePipeProtocol.CheckNow }, ct);

    public Task<PipeResponse?> InstallNowAsync(string by, CancellationToken ct = default)
        => SendAsync(new PipeRequest { Op = UpdatePipeProtocol.InstallNow, By = by }, ct);

    public Task<PipeResponse?> AppFailedAsync(string version, string message, CancellationToken ct = default)
        => SendAsync(new PipeRequest { Op = UpdatePipeProtocol.AppFailed, Version = version, Message = message }, ct);

    public Task<PipeResponse?> SeenUpdateAsync(CancellationToken ct = default)
        => SendAsync(new PipeRequest { Op = UpdatePipeProtocol.SeenUpdate }, ct);
}
