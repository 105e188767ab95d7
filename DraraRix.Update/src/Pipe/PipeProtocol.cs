namespace DraraRix.Update.Pipe;

/// <summary>Stan wydania dostępnego na urządzeniu.</summary>
public static class AvailableStates
{
    /// <summary>
    /// These values travel as lowercase text, so a renamed constant changes what the other side of
    /// the pipe reads.
    /// </summary>
    public const string Downloading = "downloading";
    public const string Ready = "ready";
    public const string Installing = "installing";
}

/// <summary>Klient potoku nazwanego do usługi aktualizacji.</summary>
public interface IUpdateServiceClient
{
    Task<PipeResponse?> SendAsync(PipeRequest request, CancellationToken ct = default);
}

/// <summary>Kiedy instalować pobrane wydanie.</summary>
public static class InstallWhen
{
    /// <summary>
    /// Wire strings for the install timing choice; the hyphenated spelling is part of the contract
    /// and must stay as written.
    /// </summary>
    public const string Soon = "soon";
    public const string ClosedOrTonight = "closed-or-tonight";
    public const string WhenIdle = "when-idle";
    public const string Requested = "requested";
}
