using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DraraRix.Core.Data;
using DraraRix.Core.Sync;

namespace DraraRix.Core.Updates;

/// <summary>
/// The desktop app's releases, as the cloud publishes them (app_releases): which build a device
/// on a given version, channel and system is offered. A release rolled out to part of the
/// devices is offered to a fixed share of rollout keys, so one device keeps its answer.
/// </summary>
public sealed partial class AppReleases(CampusSession db)
{
    [GeneratedRegex(@"^\d{1,5}\.\d{1,5}\.\d{1,5}$")]
    private static partial Regex Semver();

    /// <summary>Three dot-separated numbers, as 1.2.3.</summary>
    public static bool VersionValid(string? version) => version is not null && Semver().IsMatch(version);

    /// <summary>What the desktop is told: the build to install, or null for none.</summary>
    public sealed record Update(string Version, string Notes, string DownloadUrl, string Sha256, bool Required, string PublishedAt);

    private sealed class Row
    {
        public string version { get; set; } = "";
        public string notes { get; set; } = "";
        public string download_url { get; set; } = "";
        public string sha256 { get; set; } = "";
        public bool required { get; set; }
        public int rollout_percent { get; set; }
        public DateTime published_at { get; set; }
    }

    /// <summary>
    /// The newest published release above <paramref name="current"/> for this system whose
    /// rollout includes <paramref name="rolloutKey"/>. The beta channel is offered stable releases
    /// as well.
    /// </summary>
    public async Task<Update?> UpdateForAsync(string current, string rolloutKey, string channel, string os)
    {
        var from = Version.Parse(current);
        var rows = await db.QueryAsync<Row>(
            "SELECT version, notes, download_url, sha256, required, rollout_percent, published_at FROM app_releases\n"
            + "WHERE os = @os AND channel = ANY(@channels) AND published_at <= @now",
            new { os, channels = channel == "beta" ? new[] { "stable", "beta" } : new[] { "stable" }, now = Clock.UtcNow.UtcDateTime });
        var pick = rows.Where(r => VersionValid(r.version) && Version.Parse(r.version) > from
                && Bucket(rolloutKey, r.version) < r.rollout_percent)
            .MaxBy(r => Version.Parse(r.version));
        return pick is null ? null
            : new Update(pick.version, pick.notes, pick.download_url, pick.sha256, pick.required, PhpJson.Iso(pick.published_at));
    }

    /// <summary>0–99, fixed for a key and a version.</summary>
    private static int Bucket(string key, string version)
        => (int)(BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(key + "|" + version))) % 100);

    /// <summary>Keeps the releases the cloud sent with an exchange; entries without a UUID id, a
    /// valid version, a download address and a checksum are dropped.</summary>
    public async Task<int> TakeReleasesAsync(IEnumerable<JsonObject> releases)
    {
        var n = 0;
        foreach (var r in releases)
        {
            if (PhpJson.Uuid(r, "id") is not { } id || !VersionValid(PhpJson.Str(r, "version"))
                || string.IsNullOrWhiteSpace(PhpJson.Str(r, "download_url")) || string.IsNullOrWhiteSpace(PhpJson.Str(r, "sha256")))
                continue;
            n += await db.ExecuteAsync(
                """
                INSERT INTO app_releases (id, version, channel, os, notes, download_url, sha256, required, rollout_percent, published_at, updated_at)
                VALUES (@id, @v, @ch, @os, @notes, @url, @sha, @req, @pct, @at, @now)
                ON CONFLICT (id) DO UPDATE SET version = EXCLUDED.version, channel = EXCLUDED.channel, os = EXCLUDED.os, notes = EXCLUDED.notes,
                    download_url = EXCLUDED.download_url, sha256 = EXCLUDED.sha256, required = EXCLUDED.required,
                    rollout_percent = EXCLUDED.rollout_percent, published_at = EXCLUDED.published_at, updated_at = EXCLUDED.updated_at
                """,
                new
                {
                    id, v = PhpJson.Str(r, "version"), ch = PhpJson.Str(r, "channel") == "beta" ? "beta" : "stable",
                    os = PhpJson.Str(r, "os") ?? "windows", notes = PhpJson.Str(r, "notes") ?? "",
                    url = PhpJson.Str(r, "download_url"), sha = PhpJson.Str(r, "sha256"), req = PhpJson.Bool(r, "required"),
                    pct = int.TryParse(PhpJson.Text(r["rollout_percent"]), out var p) ? Math.Clamp(p, 0, 100) : 100,
                    at = (PhpJson.Time(PhpJson.Str(r, "published_at")) ?? Clock.UtcNow).UtcDateTime, now = Clock.UtcNow.UtcDateTime,
                });
        }
        return n;
    }
}
