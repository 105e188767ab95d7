using System.Buffers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

using DraraRix.Update.Signing;

namespace DraraRix.Update;

/// <summary>
/// Downloads a release from the campus server into the staged folder and makes sure it is the file the
/// announcement promised. Nothing reaches a campus computer until it passes SHA-256.
/// </summary>
public sealed class ReleaseDownloader
{
    private IDiskSpace disk;

    private IUpdateClock clock;

    private UpdatePaths paths;

    private UpdateOptions options;

    private IUpdateLog log;

    public ReleaseDownloader(IDiskSpace disk, IUpdateClock clock, UpdatePaths paths, UpdateOptions options,
        IUpdateLog log)
    {
        this.disk = disk;
        this.clock = clock;
        this.paths = paths;
        this.options = options;
        this.log = log;
    }

    /// <summary>
    /// 64 KiB per read; also the slice length of the rented buffer, which may be larger.
    /// </summary>
    const int BufferSize = 65536;

    /// <summary>The part file a version's download is kept in.</summary>
    public string PartPath(string version)
    {
        return Path.Combine(paths.Downloads, version + ".part");
    }

    /// <summary>The staged installer a signed release is kept under.</summary>
    public string StagedPath(SignedRelease release)
    {
        return Path.Combine(paths.Staged, release.Version, release.FileName);
    }

    /// <summary>
    /// Download what a signed announcement names, resume what is already there, and only then hand the
    /// installer over. <paramref name="open"/> is given the bytes already held and asks for the rest —
    /// production asks with a Range header, and restarts when the server refuses to give a range.
    /// </summary>
    public async Task<DownloadResult> DownloadAsync(SignedRelease release,
        Func<long, CancellationToken, Task<DownloadResponse>> open,
        Func<bool> busy, Action<long> progress, CancellationToken ct)
    {
        string name = release.FileName;
        // The name comes from a signed message, so it could be `../../Startup/x.exe` if the server was
        // hostile or buggy. Downloads and then installs whatever it names, so a name that could leave
        // the staged folder is refused — a plain leaf, nothing more.
        if (name != Path.GetFileName(name) || !Regex.IsMatch(name, "^[-A-Za-z0-9_.]+$"))
        {
            return new DownloadResult(DownloadOutcome.Interrupted, 0, Detail: "refused an installer name that could escape its folder: " + name);
        }

        string version = release.Version;
        // The version names the part file and the staged folder, so it must be a plain leaf as well.
        if (version != Path.GetFileName(version) || version == "." || version == "..")
        {
            return new DownloadResult(DownloadOutcome.Interrupted, 0, Detail: "refused a version that could escape its folder: " + version);
        }

        string part = PartPath(release.Version);
        // Read before the free-space check, so a part that was deleted as unusable counts as zero
        // held bytes.
        long held = PartLength(part, release.Size);

        // The check asks for the whole size plus the margin even when part is held, e.g. a 300 MB
        // release needs 300 MB plus FreeSpaceMargin.
        Directory.CreateDirectory(paths.Downloads);
        long free = disk.FreeBytes(part);
        if (release.Size + options.FreeSpaceMargin > free)
        {
            return new DownloadResult(DownloadOutcome.DiskFull, held,
                Detail: $"{Mb(free)} MB free, {Mb(release.Size + options.FreeSpaceMargin)} MB needed");
        }

        DownloadResponse response;
        // A refusal or a dropped connection keeps what is held for the next try; a refused
        // computer is told apart, because a new check may get it accepted.
        try { response = await open(held, ct).ConfigureAwait(false); }
        catch (ReleaseChannelException e)
        {
            return new DownloadResult(e.Status is 401 or 403 ? DownloadOutcome.AddressRefused : DownloadOutcome.Interrupted, held, Detail: e.Message);
        }
        try
        {
            // By contract `held < size`, so a refused range means the staged part is stale — a server
            // restarted mid-download, or a proxy that ignored the Range request — and the fix is to
            // start over from byte zero, once.
            if (response.RangeNotSatisfiable)
            {
                // Reset before reopening, so a failure after this point reports nothing held.
                held = 0;
                response.Dispose();
                DeleteQuietly(part);
                // Only one retry from byte zero; a second refusal ends the download as Interrupted.
                response = await open(0, ct).ConfigureAwait(false);
                if (response.RangeNotSatisfiable)
                {
                    return new DownloadResult(DownloadOutcome.Interrupted, 0, Detail: "the campus server refused the file's byte range");
                }
            }

            await using Stream body = response.Body;
            // Append only when the server confirmed the resume; otherwise the content is the whole
            // file and the part is overwritten from byte zero.
            using (FileStream file = new FileStream(part, response.Resumed ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None))
            {
                byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
                try
                {
                    while (true)
                    {
                        int read = await body.ReadAsync(buffer.AsMemory(0, BufferSize), ct).ConfigureAwait(false);
                        if (read == 0)
                        {
                            break;
                        }

                        file.Write(buffer, 0, read);
                        // Progress reports the file's total length, held bytes included, not just
                        // this response's bytes.
                        progress(file.Position);

                        // Pausing leaves the part on disk for the next call to resume; a part that
                        // already reached the full size is verified instead of paused.
                        if (busy() && file.Position < release.Size)
                        {
                            return new DownloadResult(DownloadOutcome.Interrupted, file.Position);
                        }
                    }
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }
                // Flushed inside the using block so Verify reads every byte written.
                file.Flush();
            }
        }
        catch (Exception e) when (e is ReleaseChannelException or IOException or HttpRequestException)
        {
            // The part stays; the next try resumes from what reached the disk.
            return new DownloadResult(DownloadOutcome.Interrupted, PartLength(part, release.Size), Detail: e.Message);
        }
        finally
        {
            response.Dispose();
        }

        // Verify runs after the stream and file are closed, so hashing and the move see a
        // complete, unlocked file.
        return Verify(release, part);
    }

    /// <summary>
    /// The file must be the promised length and hash, or it is thrown away and the download starts over
    /// next time. On a pass it is moved to its staged path, so the installer it hands over is the one
    /// that was checked.
    /// </summary>
    DownloadResult Verify(SignedRelease release, string part)
    {
        // Length and hash come from the file on disk, not from the byte count received, so resumed
        // and restarted downloads are checked the same way.
        long size = new FileInfo(part).Length;
        string hash = Sha256Of(part);

        // Ordinal comparison: the signed hash must be lowercase hex, matching Sha256Of.
        if (size != release.Size || !string.Equals(hash, release.Sha256, StringComparison.Ordinal))
        {
            DeleteQuietly(part);
            // A size mismatch is reported ahead of the hash, since a wrong length already explains
            // a wrong hash.
            string detail = size != release.Size
                ? $"the file is {size} bytes, the signed release {release.Size}"
                : "SHA-256 " + hash + ", the signed release " + release.Sha256;
            log.Info($"DraraRix {release.Version} does not match its signature: {detail}. Deleted.");
            return new DownloadResult(DownloadOutcome.HashMismatch, 0, Detail: detail);
        }

        string staged = StagedPath(release);
        Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
        // Overwrite lets a re-download of the same version replace an earlier staged copy.
        File.Move(part, staged, overwrite: true);

        // Logs only the first 12 hex characters of the hash.
        log.Info($"DraraRix {release.Version} downloaded and verified (SHA-256 {hash[..12]}…).");
        return new DownloadResult(DownloadOutcome.Verified, size, staged);
    }

    /// <summary>
    /// How many bytes of <paramref name="part"/> are reusable. A link, or a part that has grown past
    /// <paramref name="size"/>, cannot be a copy of this file and is deleted; a part that cannot be
    /// read means the state folder is not usable, which is reported as none.
    /// </summary>
    public static long PartLength(string part, long size)
    {
        try
        {
            FileInfo file = new FileInfo(part);
            if (!file.Exists)
            {
                return 0;
            }
            // A link could point outside the downloads folder; a part longer than the release
            // cannot be its prefix.
            if (file.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint) || file.Length > size)
            {
                DeleteQuietly(part);
                return 0;
            }
            return file.Length;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Reuse is an optimisation: a part that cannot be read costs a re-download.
            return 0;
        }
    }

    /// <summary>SHA-256 of a file's contents, lowercase hex.</summary>
    public static string Sha256Of(string path)
    {
        using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Lowercase hex, e.g. 64 characters for the 32-byte digest.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// Delete <paramref name="path"/> when it exists, and say nothing when that fails. A half-written
    /// part is a wasted download, not a reason to stop.
    /// </summary>
    internal static void DeleteQuietly(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // best effort: the file stays until the next download overwrites it
        }
    }

    static long Mb(long bytes)
    {
        // Rounds down, so 1.9 MB shows as 1.
        return bytes / (1024 * 1024);
    }
}
