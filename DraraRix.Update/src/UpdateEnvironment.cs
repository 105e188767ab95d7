namespace DraraRix.Update;

/// <summary>
/// The ports and identity the update flow runs against.
/// </summary>
public sealed record UpdateEnvironment
{
    /// <summary>Gets the clock.</summary>
    public required IUpdateClock Clock { get; init; }
    /// <summary>Gets where releases are fetched from.</summary>
    public required IReleaseChannel Channel { get; init; }
    /// <summary>Gets the host name source.</summary>
    public required IHostSource Host { get; init; }
    /// <summary>Gets the campus agent client.</summary>
    public required ICampusAgent Agent { get; init; }
    /// <summary>Gets the process runner.</summary>
    public required IProcessRunner Processes { get; init; }
    /// <summary>Gets service control.</summary>
    public required IServiceControl Service { get; init; }
    /// <summary>Gets the presence inspector.</summary>
    public required IAppPresence Presence { get; init; }
    /// <summary>Gets the installation layout.</summary>
    public required IInstallation Installation { get; init; }
    /// <summary>Gets the free-space check.</summary>
    public required IDiskSpace Disk { get; init; }
    /// <summary>Gets the update lock.</summary>
    public required IUpdateLock Lock { get; init; }
    /// <summary>Gets the rollback store for this install.</summary>
    public required IRollbackStore Rollback { get; init; }
    /// <summary>Gets the activity log.</summary>
    public required IUpdateLog Log { get; init; }
    /// <summary>Gets the trust keys.</summary>
    public required Signing.ReleaseKeys Keys { get; init; }
    /// <summary>Gets the installation directories.</summary>
    public required UpdatePaths Paths { get; init; }
    /// <summary>Gets the switches.</summary>
    public UpdateOptions Options { get; init; } = UpdateOptions.Default;
    /// <summary>Gets the version the service is running now.</summary>
    public required string ServiceVersion { get; init; }
}
