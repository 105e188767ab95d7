namespace DraraRix.Core.Sync;

/// <summary>
/// The cloud could not be reached. The outbox stays where it is,
/// and a later round carries it on. Nothing is lost or reordered.
/// </summary>
public sealed class SyncUnavailable : Exception
{
    /// <summary>
    /// Thrown for transient failures, so the batch is kept and resent later.
    /// </summary>
    public SyncUnavailable(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// The cloud has a different campus under this host's identity: the building was
/// replaced without being handed over. Syncing stops.
/// </summary>
public sealed class SyncAuthorityConflict : Exception
{
    /// <summary>
    /// Not a retry case. The caller is expected to stop syncing.
    /// </summary>
    public SyncAuthorityConflict(string message) : base(message) { }
}
