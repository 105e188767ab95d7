/*
 * Creates, checks, encrypts, lists, prunes and test-restores PostgreSQL backups of one target
 * database kept in one folder. RunAsync has IPgTools write a dump to a .partial file, checks the
 * archive listing, renames the file and hashes it. When a 32-byte key file is set it encrypts the
 * dump, then writes a JSON sidecar, prunes nightly files and records the outcome in a shared
 * status file. List reads those sidecars back, so a dump without one is not listed.
 * VerifyRestoreAsync runs the same ChecksSql against a throwaway restored copy that
 * LiveChecksAsync runs against the live database, so the two results can be compared row by row.
 */
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Npgsql;

namespace DraraRix.Core.Backups;

/// <summary>Database backup and restore drill.
///
/// Backups are pg_dump custom-format files, SHA-256 checksummed. When a key
/// file is configured they are encrypted at rest with AES-256-CBC (random IV
/// per file) — a flash drive handed to the owner is worthless to anyone who
/// finds it. Rotation keeps the newest N nightly files and never deletes any
/// other backup.
///
/// Restore never touches the live database: it decrypts to a temp file, creates
/// a uniquely named database, pg_restores into it, verifies it, and
/// VerifyRestoreAsync drops it after the check.</summary>
public sealed class BackupService
{
    IPgTools tools;
    PgTarget target;
    string dir;
    /// <summary>
    /// Path to the raw key bytes; null or whitespace turns encryption off in RunAsync and makes
    /// VerifyRestoreAsync refuse any .enc file.
    /// </summary>
    string? keyFile;
    /// <summary>
    /// Prune keeps this many nightly files; Skip treats zero or a negative count as skipping
    /// nothing, so then every nightly file is removed.
    /// </summary>
    int keepDaily;

    public BackupService(IPgTools tools, PgTarget target, string outDir,
        string? keyFile = null, int keepDaily = 14)
    {
        this.tools = tools;
        this.target = target;
        this.dir = outDir;
        this.keyFile = keyFile;
        this.keepDaily = keepDaily;
    }

    public string Directory => dir;

    /// <summary>
    /// Its name does not start with "drararix-", so neither Prune nor List picks it up; both the
    /// success and the failure path of RunAsync rewrite it.
    /// </summary>
    string StatusFile => Path.Combine(dir, "backup-status.json");

    /// <summary>
    /// The reason becomes the last part of the file name, and Prune matches only the "nightly"
    /// part.
    /// </summary>
    public static readonly string[] Reasons =
        { "nightly", "shift_close", "upgrade", "manual" };

    /// <summary>
    /// Sha256 is the hash of the unencrypted dump, taken before encryption, so it does not match
    /// the bytes of a .enc file.
    /// </summary>
    public sealed record Backup(string File, string Name, string Sha256,
        string Reason, string Created, string Database, long SizeBytes, bool Encrypted);

    public sealed record State(string? LastSuccessAt, string? LastFailureAt,
        string? LastError, string? LastFile);

    /// <summary>
    /// Both parts are strings because ChecksSql turns every value into text, and ChecksAsync reads
    /// each column with GetString.
    /// </summary>
    public sealed record Check(string Item, string Value);

    /// <summary>The cheap count shown before trusting a restore. Every value
    /// here is read as text (::text or to_char), never cast to integer.</summary>
    public const string ChecksSql =
        "SELECT 'students' AS item, count(*)::text AS value FROM students\n" +
        "UNION ALL SELECT 'payments', count(*)::text FROM payments\n" +
        "UNION ALL SELECT 'net collected (all time)', to_char(coalesce(sum(" +
        "CASE WHEN kind='payment' THEN amount ELSE -amount END),0), 'FM999999999990.00') FROM payments\n" +
        "UNION ALL SELECT 'outstanding dues', to_char((SELECT coalesce(sum(amount-concession_amount)," +
        "0) FROM fee_charges WHERE status='active') - (SELECT coalesce(sum(amount),0) FROM " +
        "payment_allocations WHERE fee_charge_id IS NOT NULL), 'FM999999999990.00')\n" +
        "UNION ALL SELECT 'issued document snapshots', count(*)::text FROM document_snapshots\n" +
        "UNION ALL SELECT 'published timetables', count(*)::text FROM timetables WHERE status='published'\n" +
        "UNION ALL SELECT 'sync events waiting to send', count(*)::text FROM sync_outbox WHERE acked_at IS NULL\n" +
        "UNION ALL SELECT 'last receipt number', coalesce(max(receipt_no), '-') FROM payments WHERE kind = 'payment'";

    public async Task<Backup> RunAsync(string reason = "manual", CancellationToken ct = default)
    {
        // This check sits before the try, so an unknown reason throws 422 without writing a
        // failure into the status file.
        if (!Reasons.Contains(reason))
            throw new DomainError("invalid", "Unknown backup reason.", 422);
        try
        {
            System.IO.Directory.CreateDirectory(dir);
            // the timestamp IS the identity; two backups in the same second would
            // share a name, and the later one would silently overwrite the other
            var now = Clock.KarachiNow();
            string dump;
            // If a file such as ...-020005-nightly.dump or its .enc already exists, the loop moves
            // on one second to ...-020006-nightly.dump, and so on, until neither name exists.
            do
            {
                dump = Path.Combine(dir, $"drararix-{target.Database}-" +
                    now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) +
                    $"-{reason}.dump");
                now = now.AddSeconds(1);
            }
            while (File.Exists(dump) || File.Exists(dump + ".enc"));
            // pg_dump writes under a temporary name, so an interrupted or failed dump never
            // carries the final .dump name.
            var partial = dump + ".partial";
            var (code, err) = await tools.DumpAsync(target, partial, ct);
            if (code != 0)
            {
                TryDelete(partial);
                throw DomainError.Of("backup_failed",
                    "pg_dump failed (:code). Nothing was deleted; previous backups are intact. :error",
                    500, ("code", code), ("error", Short(err)));
            }
            // verify the dump is complete before it is allowed to replace anything
            var (vcode, listing) = await tools.ListAsync(partial, ct);
            // A non-zero exit code, or a listing with no data entry for the payments table, counts
            // as an incomplete dump.
            if (vcode != 0 || !listing.Contains("TABLE DATA public payments", StringComparison.Ordinal))
            {
                TryDelete(partial);
                throw DomainError.Of("backup_unverified",
                    "Backup verification failed: :file is not a complete DraraRix dump.",
                    500, ("file", Path.GetFileName(dump)));
            }
            // The rename happens only after the listing check passes.
            File.Move(partial, dump);

            string hash;
            // The hash is taken from the plaintext file; after encryption only the .enc file
            // remains.
            await using (var fs = File.OpenRead(dump))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct));

            var encrypted = false;
            if (!string.IsNullOrWhiteSpace(keyFile))
            {
                var key = await File.ReadAllBytesAsync(keyFile, ct);
                // AES-256 needs exactly 32 key bytes.
                if (key.Length != 32)
                    throw new DomainError("backup_key", "The backup encryption key must be 32 bytes.", 500);
                await EncryptAsync(dump, dump + ".enc", key, ct);
                // The plaintext is deleted only after EncryptAsync has written the whole .enc
                // file.
                File.Delete(dump);
                dump += ".enc";
                encrypted = true;
            }

            // The round-trip "o" format is fixed-width UTC, so an ordinal string sort in List puts
            // entries in time order.
            var created = Clock.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            var meta = new Dictionary<string, string>
            {
                ["file"] = dump, ["sha256"] = hash, ["reason"] = reason,
                ["created"] = created, ["database"] = target.Database,
            };
            // The sidecar name is built after the possible .enc suffix is added, for example
            // x.dump.enc.json; List strips ".json" to find the data file.
            await File.WriteAllTextAsync(dump + ".json",
                JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8, ct);
            // Prune runs after the new file exists, so the new nightly backup counts toward
            // keepDaily.
            Prune();
            var at = created;
            // Only the success fields change, so the last LastFailureAt stays visible after a
            // later success.
            var s = await StateAsync();
            await SaveStateAsync(s with { LastSuccessAt = at, LastError = null, LastFile = dump });
            return new Backup(dump, Path.GetFileName(dump), hash, reason, created,
                target.Database, new FileInfo(dump).Length, encrypted);
        }
        catch (Exception e) when (e is DomainError or IOException or UnauthorizedAccessException
            or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            var s = await StateAsync();
            await SaveStateAsync(s with
            {
                LastFailureAt = Clock.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                LastError = e.Message,
            });
            // A DomainError keeps its own code; other caught errors are wrapped as backup_failed
            // with status 500.
            if (e is DomainError) throw;
            throw new DomainError("backup_failed", "The backup could not be written: " + e.Message, 500);
        }
    }

    /// <summary>
    /// Trims tool stderr and caps it at 300 characters before it goes into an error message.
    /// </summary>
    static string Short(string s) { var t = s.Trim(); return t.Length <= 300 ? t : t[..300]; }

    /// <summary>
    /// Swallows only IOException; other exceptions from File.Delete still propagate.
    /// </summary>
    static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch (IOException) { } }

    /// <summary>Keep the newest N nightly backups; shift-close, upgrade and
    /// manual backups are never removed. Returns how many files were removed.</summary>
    public int Prune()
    {
        if (!System.IO.Directory.Exists(dir)) return 0;
        // The pattern matches both .dump and .dump.enc. Sidecars are left out, so each backup
        // counts once, and each is deleted along with its file. With keepDaily 14 and 16 nightly
        // files, the two with the oldest write times go and 2 is returned.
        var nightly = new DirectoryInfo(dir)
            .GetFiles("drararix-" + target.Database + "-*-nightly.dump*")
            .Where(f => f.Extension != ".json")
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Skip(keepDaily)
            .ToList();
        foreach (var f in nightly)
        {
            TryDelete(f.FullName);
            TryDelete(f.FullName + ".json");
        }
        return nightly.Count;
    }

    public IReadOnlyList<Backup> List()
    {
        // A missing folder gives an empty list rather than an exception.
        if (!System.IO.Directory.Exists(dir)) return Array.Empty<Backup>();
        var list = new List<Backup>();
        foreach (var f in new DirectoryInfo(dir).GetFiles("drararix-*.dump*.json"))
        {
            try
            {
                // A sidecar that is not valid JSON, or cannot be read, is skipped; keys missing
                // from it become empty strings.
                var meta = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(f.FullName)) ?? new();
                // Drops the five characters of ".json" to get the data file path; a sidecar whose
                // data file is gone is skipped.
                var dump = f.FullName[..^5];
                if (!File.Exists(dump)) continue;
                list.Add(new Backup(dump, Path.GetFileName(dump),
                    meta.GetValueOrDefault("sha256", ""), meta.GetValueOrDefault("reason", ""),
                    meta.GetValueOrDefault("created", ""), meta.GetValueOrDefault("database", ""),
                    new FileInfo(dump).Length, dump.EndsWith(".enc", StringComparison.Ordinal)));
            }
            catch (Exception e) when (e is JsonException or IOException) { }
        }
        return list.OrderByDescending(b => b.Created, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A missing, unreadable or invalid status file gives an all-null State, so the status never
    /// blocks a backup.
    /// </summary>
    public async Task<State> StateAsync()
    {
        try
        {
            return File.Exists(StatusFile)
                ? JsonSerializer.Deserialize<State>(await File.ReadAllTextAsync(StatusFile)) ?? new State(null, null, null, null)
                : new State(null, null, null, null);
        }
        catch (Exception e) when (e is JsonException or IOException) { return new State(null, null, null, null); }
    }

    /// <summary>
    /// A failed write of the status file is ignored, so it cannot replace the backup's own result
    /// or error.
    /// </summary>
    async Task SaveStateAsync(State s)
    {
        try
        {
            System.IO.Directory.CreateDirectory(dir);
            await File.WriteAllTextAsync(StatusFile, JsonSerializer.Serialize(s));
        }
        catch (IOException) { }
    }

    /// <summary>Row counts the owner sees before trusting a restore. The current
    /// database is counted directly; a restored copy is counted in its own
    /// throwaway database. All values are read as text.</summary>
    public async Task<IReadOnlyList<Check>> LiveChecksAsync(CancellationToken ct = default)
    {
        return await ChecksAsync(target.Database, ct);
    }

    /// <summary>
    /// Connects to the named database on the same server with the target's credentials; each row
    /// becomes one Check in query order.
    /// </summary>
    async Task<IReadOnlyList<Check>> ChecksAsync(string database, CancellationToken ct)
    {
        await using var conn = new NpgsqlConnection(target.ConnectionString(database));
        await conn.OpenAsync(ct);
        await using var cmd = new NpgsqlCommand(ChecksSql, conn);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        var list = new List<Check>();
        while (await r.ReadAsync(ct)) list.Add(new Check(r.GetString(0), r.GetString(1)));
        return list;
    }

    public sealed record RestoreCheck(string Database, string File, IReadOnlyList<Check> Checks);

    /// <summary>Restore into a fresh database, read the numbers, drop the copy.
    /// The owner can prove the backup works without the live data ever moving.</summary>
    public async Task<RestoreCheck> VerifyRestoreAsync(string file, CancellationToken ct = default)
    {
        // Relative names resolve against the backup folder, and GetFullPath collapses any "..".
        // The root gets a trailing separator so a sibling folder such as "backups2" does not pass
        // as inside "backups".
        var path = Path.GetFullPath(Path.IsPathRooted(file) ? file : Path.Combine(dir, file));
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar;
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            throw new DomainError("not_found", "That backup is not in the backup folder.", 404);

        var plain = path;
        var temp = false;
        // Only the .enc suffix decides whether the file is decrypted.
        if (path.EndsWith(".enc", StringComparison.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(keyFile))
                throw new DomainError("backup_key", "This backup is encrypted and no key is configured.", 422);
            // A random GUID name in the system temp folder keeps parallel checks from sharing a
            // plaintext file.
            plain = Path.Combine(Path.GetTempPath(), "eb-restore-" + Guid.NewGuid().ToString("N") + ".dump");
            temp = true;
            try
            {
                await DecryptAsync(path, plain, await File.ReadAllBytesAsync(keyFile, ct), ct);
            }
            catch
            {
                // A failed decryption, for example with a wrong key, leaves no partial plaintext
                // behind.
                TryDelete(plain);
                throw;
            }
        }

        // The name holds only letters, digits, underscores and six lowercase hex characters. That
        // lets it be joined into SQL unquoted, because identifiers cannot be query parameters.
        var db = "eb_restorecheck_" + Clock.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
            + "_" + Guid.NewGuid().ToString("N")[..6];
        try
        {
            // CREATE DATABASE is sent through the "postgres" maintenance database, and the owner
            // name must pass DynamicIdent.
            await using (var admin = new NpgsqlConnection(target.ConnectionString("postgres")))
            {
                await admin.OpenAsync(ct);
                await using var create = new NpgsqlCommand(
                    "CREATE DATABASE " + db + " OWNER " + DynamicIdent(target.User), admin) { CommandTimeout = 300 };
                await create.ExecuteNonQueryAsync(ct);
            }
        }
        catch
        {
            // If the create fails, the finally block below that drops the database is never
            // reached, so only the temp plaintext is cleaned up here.
            if (temp) TryDelete(plain);
            throw;
        }
        try
        {
            var (code, err) = await tools.RestoreAsync(target, db, plain, ct);
            if (code != 0)
                throw DomainError.Of("restore_failed",
                    "pg_restore failed (:code). The live database was not touched. :error",
                    500, ("code", code), ("error", Short(err)));
            // The checks run before the finally block drops the copy.
            return new RestoreCheck(db, Path.GetFileName(path), await ChecksAsync(db, ct));
        }
        finally
        {
            // Pooled connections that ChecksAsync left open to the copy would keep it in use;
            // clearing the pools, together with WITH (FORCE), lets the drop go through.
            Npgsql.NpgsqlConnection.ClearAllPools();
            await using var admin = new NpgsqlConnection(target.ConnectionString("postgres"));
            // CancellationToken.None makes the drop run even when the caller has cancelled.
            await admin.OpenAsync(CancellationToken.None);
            await using var drop = new NpgsqlCommand(
                "DROP DATABASE IF EXISTS " + db + " WITH (FORCE)", admin) { CommandTimeout = 300 };
            await drop.ExecuteNonQueryAsync(CancellationToken.None);
            if (temp) TryDelete(plain);
        }
    }

    /// <summary>
    /// Accepts only lowercase unquoted identifiers: "app_user" passes, while "App" or "a-b" throws
    /// ArgumentException.
    /// </summary>
    static string DynamicIdent(string name)
    {
        // the same identifier rule migrations use; never interpolate arbitrary text
        if (!Regex.IsMatch(name, "^[a-z_][a-z0-9_]*$")) throw new ArgumentException("role name");
        return name;
    }

    /// <summary>AES-256-CBC, random 16-byte IV at the head of the output file.
    /// This is the at-rest envelope.</summary>
    public static async Task EncryptAsync(string from, string to, byte[] key, CancellationToken ct = default)
    {
        // Output layout is the 16 IV bytes, then CBC ciphertext with the default PKCS7 padding. A
        // 100-byte dump becomes 16 + 112 = 128 bytes.
        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV();
        await using var input = File.OpenRead(from);
        await using var output = File.Create(to);
        await output.WriteAsync(aes.IV, ct);
        await using var cs = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write);
        await input.CopyToAsync(cs, ct);
        // Writes the last padded block, without which the file could not be decrypted.
        await cs.FlushFinalBlockAsync(ct);
    }

    public static async Task DecryptAsync(string from, string to, byte[] key, CancellationToken ct = default)
    {
        await using var input = File.OpenRead(from);
        var iv = new byte[16];
        // Reads the IV written by EncryptAsync; a file shorter than 16 bytes throws here.
        await input.ReadExactlyAsync(iv, ct);
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        await using var cs = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read);
        await using var output = File.Create(to);
        // A wrong key usually shows up as a padding error when the final block is read.
        await cs.CopyToAsync(output, ct);
    }
}
