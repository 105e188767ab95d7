using DraraRix.Core.Data;

namespace DraraRix.Core.Licensing;

/// <summary>The write guard. Called by <see cref="LicenceMiddleware"/> and by
/// background workers before a Final runs, so the decision and the message cannot
/// drift apart. A clock that has moved backwards is audited, because
/// "why were my users locked out this morning" is unanswerable without it.</summary>
public static class LicenceGuard
{
    /// <summary>Throws <see cref="LicenceRefusal"/> when a write is not permitted —
    /// either statically (no licence, revoked, tampered) or because the clock has run
    /// past the token's allowance.
    /// <paramref name="action"/> is named in the clock-behind audit row.</summary>
    public static async Task RequireWritableAsync(CampusSession db, string action)
    {
        // The runtime is chosen per session, so a request and a background worker judge the same
        // licence through the same path.
        var state = await LicenceRuntime.For(db).EvaluateAsync(db);
        // The refusal is built from the state, keeping the message in step with the decision.
        if (!state.CanWrite) throw state.Refusal();
        // The refusal check comes first, so a clock-behind audit row is only written for a write
        // that is going ahead; sessions without a tenant skip the audit.
        if (state.Clock is { Behind: true } clock && db.TenantId is { })
            await new Audit(db).RecordAsync("licence.clock_behind", "licence", null, null,
                new
                {
                    action,
                    now = clock.Now.ToUnixTimeSeconds(),
                    max_seen = clock.MaxSeen.ToUnixTimeSeconds(),
                });
    }
}
