namespace DraraRix.Update;

/// <summary>
/// What DraraRix has written about itself: when it was last heard from, the last user activity
/// it saw, whether work is on screen, and its version. The activity field is null when nothing has
/// been reported. Immutable.
/// </summary>
public sealed record AppActivity(DateTimeOffset HeardAt, DateTimeOffset? LastActivityUtc, bool Busy, string AppVersion);
