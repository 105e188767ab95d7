using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace DraraRix.Core.Licensing;

/// <summary>
/// Judges licence dates by the latest time this install has seen, never by a wall clock that may
/// have been set back. The watermark (<see cref="ClockRecord"/>) is kept with an HMAC whose key
/// lives in the data directory, so an edited record is ignored rather than believed; the newest
/// verified token's issue time also counts as seen.
/// </summary>
public sealed class ClockGuard(string dataDir)
{
    /// <summary>A wall clock further than this behind the watermark is reported as behind.</summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromHours(24);

    /// <summary>One reading. <c>Judged</c> is the time licence rules use: the later of the wall
    /// clock and everything seen before.</summary>
    public sealed record Reading(DateTimeOffset Judged, DateTimeOffset Now, DateTimeOffset MaxSeen, bool Behind, string Status)
    {
        /// <summary>The reading as the check-in reports it.</summary>
        public JsonObject Report() => new()
        {
            ["now"] = Now.ToUnixTimeSeconds(),
            ["max_seen"] = MaxSeen.ToUnixTimeSeconds(),
            ["behind"] = Behind,
            ["status"] = Status,
        };
    }

    /// <summary>Status: ok, behind (wall clock over 24 h behind what was seen), or unverified (the
    /// stored record's code does not match, so it was not counted).</summary>
    public Reading Read(DateTimeOffset wall, ClockRecord? record, DateTimeOffset? newestIat)
    {
        var valid = record is not null && Verifies(record);
        var max = wall;
        if (valid) max = Max(max, DateTimeOffset.FromUnixTimeSeconds(record!.MaxSeen));
        if (newestIat is { } iat) max = Max(max, iat);
        var behind = max - wall > Tolerance;
        var status = behind ? "behind" : record is not null && !valid ? "unverified" : "ok";
        return new Reading(max, wall, max, behind, status);
    }

    /// <summary>Reads, then moves the watermark up to what was seen; the caller stores the record.</summary>
    public (Reading, ClockRecord) Touch(DateTimeOffset wall, ClockRecord? record, DateTimeOffset? newestIat)
    {
        var reading = Read(wall, record, newestIat);
        return (reading, Sign(reading.MaxSeen.ToUnixTimeSeconds()));
    }

    /// <summary>After a check-in with a fresh token issued at <paramref name="iat"/> (the cloud's
    /// time): a watermark pushed ahead of both that time and now by a clock once set forward is
    /// pulled back. Null when the record needs no change.</summary>
    public ClockRecord? Correct(DateTimeOffset iat, DateTimeOffset now, ClockRecord? record)
    {
        var truth = Max(iat, now).ToUnixTimeSeconds();
        if (record is not null && Verifies(record) && record.MaxSeen <= truth + (long)Tolerance.TotalSeconds) return null;
        return Sign(truth);
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;

    private ClockRecord Sign(long maxSeen) => new(maxSeen, Mac(maxSeen));

    private bool Verifies(ClockRecord r) =>
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Mac(r.MaxSeen)), Encoding.ASCII.GetBytes(r.Mac ?? ""));

    private string Mac(long maxSeen) => Convert.ToHexStringLower(
        HMACSHA256.HashData(_key.Value, Encoding.ASCII.GetBytes("clock|" + maxSeen.ToString(CultureInfo.InvariantCulture))));

    // The key is made once per install; where the data directory can't be written it lives only
    // as long as the process, and records from before a restart then read as unverified.
    private readonly Lazy<byte[]> _key = new(() =>
    {
        var path = Path.Combine(dataDir, "clock.key");
        try
        {
            if (File.Exists(path) && File.ReadAllBytes(path) is { Length: 32 } k) return k;
            var key = RandomNumberGenerator.GetBytes(32);
            Directory.CreateDirectory(dataDir);
            File.WriteAllBytes(path, key);
            return key;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return RandomNumberGenerator.GetBytes(32);
        }
    });
}
