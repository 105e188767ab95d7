using DraraRix.Core;
using DraraRix.Core.Data;
using DraraRix.Core.Licensing;
using Microsoft.AspNetCore.Routing;
using Npgsql;

namespace DraraRix.Server.Api;

/// <summary>
/// The counters measured against the licence: which computer asked, and whether it may.
/// </summary>
/// <remarks>Every request can carry the computer's fingerprint, hardware, name and app version in headers; a request from the
/// host itself always passes, any other needs a counter the licence allows.</remarks>
public static class Counters
{
    public const string DeviceHeader = "X-DraraRix-Device";
    public const string HardwareHeader = "X-DraraRix-Hardware";
    /// <summary>The machine's name, percent-encoded — so a non-ASCII name travels as UTF-8 rather than a question mark.</summary>
    public const string NameHeader = "X-DraraRix-Device-Name";
    public const string VersionHeader = "X-DraraRix-App-Version";

    /// <summary>The caller's device fingerprint, or <c>null</c> when the header isn't one.</summary>
    public static string? Fingerprint(HttpContext http)
    {
        // Only the first header value is read; it is lowercased before checking, so upper- and
        // lower-case hex give the same fingerprint.
        var raw = http.Request.Headers[DeviceHeader].FirstOrDefault()?.Trim().ToLowerInvariant();
        // A 64-character hex string fits a 256-bit hash; any other length or character yields
        // null, not an error.
        return raw is { Length: 64 } && raw.All(Uri.IsHexDigit) ? raw : null;
    }

    /// <summary>The caller's hardware component, or <c>null</c> when the header isn't one.</summary>
    public static string? Hardware(HttpContext http)
    {
        var raw = http.Request.Headers[HardwareHeader].FirstOrDefault()?.Trim().ToLowerInvariant();
        return raw is { Length: 64 } && raw.All(Uri.IsHexDigit)
            ? raw
            : null;
    }

    /// <summary>The caller's machine name, unescaped and cut to 80 characters; <c>"Counter"</c> when none was sent.</summary>
    public static string Name(HttpContext http)
    {
        var raw = http.Request.Headers[NameHeader].FirstOrDefault()?.Trim();
        if (raw is not { Length: > 0 })
            return "Counter";
        // A malformed percent sequence is left as typed rather than throwing.
        var name = Uri.UnescapeDataString(raw);
        // The cut is in UTF-16 units, so it can split a surrogate pair at position 80.
        return name.Length <= 80 ? name : name[..80];
    }

    /// <summary>
    /// The gate every device-bearing endpoint passes. A request from this host passes; any other needs a counter the licence
    /// allows, and an allowed one is remembered as seen just now.
    /// </summary>
    public static async Task RequireAsync(HttpContext http, CampusSession db)
    {
        // The host's own requests skip the licence read entirely, so they never fail on licence
        // state.
        if (SetupEndpoints.FromThisComputer(http.Connection))
            return;

        var rt = http.RequestServices.GetRequiredService<LicenceRuntime>();
        var state = await rt.EvaluateAsync(db);
        var device = Fingerprint(http);
        // A null device still goes to CounterAllowed, which decides whether a request without a
        // fingerprint may pass.
        if (LicenceRuntime.CounterAllowed(state, device))
        {
            // The host just heard from a counter — remember it.
            if (device is not null)
                rt.CountersSeen[device] = new CounterSeen(device, Name(http), http.Request.Headers[VersionHeader].FirstOrDefault(), Clock.UtcNow);
            return;
        }

        throw NotAdded(state);
    }

    /// <summary>The refusal for a computer that is not an allowed counter — with <c>known</c> telling whether the host is activated.</summary>
    public static DomainError NotAdded(LicenceState state) => state.Licence is null
        ? new DomainError("device.not_added",
            "This computer is not one of the campus host’s counters, and the host is not activated yet. Activate the campus host first (Settings → Licence on the host).",
            403).WithDetails(new { known = false })
        : new DomainError("device.not_added",
            "This computer is not added to the school’s licence yet. On the campus host open Settings → Licence → Pair a counter, then enter the 6-digit code here.",
            403).WithDetails(new { known = true });
}
