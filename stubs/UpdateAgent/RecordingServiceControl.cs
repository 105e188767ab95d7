namespace DraraRix.Update.Stubs;

/// <summary>
/// Stand-in for the Windows service manager (freeing the service's own files for setup, putting
/// them back, restarting the service), which these machines lack: it records what it was asked to
/// do, in <see cref="Asked"/> and the update log, and frees nothing.
/// </summary>
public sealed class RecordingServiceControl(IUpdateLog log) : IServiceControl
{
    public List<string> Asked { get; } = [];

    public bool PrepareSelfReplace() { Record("prepare-self-replace"); return true; }

    public void UndoSelfReplace() => Record("undo-self-replace");

    public void RestartService() => Record("restart-service");

    private void Record(string what)
    {
        lock (Asked) Asked.Add(what);
        log.Info("Service control (stand-in) asked to " + what + ".");
    }
}
