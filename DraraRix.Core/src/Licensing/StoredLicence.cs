using System.Text.Json;
using System.Text.Json.Nodes;
using DraraRix.Core.Data;

namespace DraraRix.Core.Licensing;

/// <summary>What the server remembers between requests and how it forgets.
///
/// <para>Nothing here is in databases.md's sync set, deliberately: the clock watermark
/// and the revocation note are local fact, not the other campus's business.</para></summary>
public sealed record StoredLicence(
    string? Token,
    string? Via,
    DateTimeOffset? SavedAt,

    DateTimeOffset? LastCheckInAt,
    bool LastCheckInOk,
    string? LastError,
    string? LastErrorCode,

    /// <summary>Local shadow of licence_caches.revoked_at, readable without the
    /// campus layer. Null means never heard otherwise.</summary>
    DateTimeOffset? RevokedAt,
    bool Tampered,

    /// <summary>Largest token iat this server has verified. Survives a backup being
    /// put back over the file: revoking and then loading a backup from before the
    /// revocation puts an older token on disk, and the check must still see
    /// the newer one everywhere else.</summary>
    long NewestIat,

    ClockRecord? Clock)
{
    public const string TokenKey = "licence.token";
    public const string StateKey = "licence.state";
    public const string ClockKey = "licence.clock";

    /// <summary>
    /// The empty record: no token, never checked in, not revoked or tampered, NewestIat 0 and no
    /// clock.
    /// </summary>
    public static readonly StoredLicence None = new(null, null, null, null, false, null, null, null, false, 0, null);

    /// <summary>All three keys in one round trip.</summary>
    public static async Task<StoredLicence> ReadAsync(CampusSession db)
    {
        // One query fetches all three keys; a missing key is simply absent from the dictionary,
        // and each field falls back to null, false or 0.
        var rows = (await db.QueryAsync<(string Key, string Value)>(
            "SELECT key, value::text FROM platform_settings WHERE key = ANY(@k)",
            new { k = new[] { TokenKey, StateKey, ClockKey } })).ToDictionary(r => r.Key, r => r.Value);

        // A missing, unparsable or non-object value reads as an empty object, so every field below
        // takes its default instead of throwing.
        var token = Obj(TokenKey);
        var state = Obj(StateKey);

        return new StoredLicence(
            S(token, "token"),
            S(token, "via"),
            T(token, "saved_at"),

            T(state, "last_check_in_at"),
            state["last_check_in_ok"] is JsonValue cok && cok.TryGetValue<bool>(out var okv) && okv,
            S(state, "last_error"),
            S(state, "last_error_code"),
            T(state, "revoked_at"),
            state["tampered"] is JsonValue tjv && tjv.TryGetValue<bool>(out var tv) && tv,
            state["newest_iat"] is JsonValue njv && njv.TryGetValue<long>(out var niv) ? niv : 0,

            rows.TryGetValue(ClockKey, out var raw)
                ? ClockRecord.From(SafeParse(raw))
                : null);

        JsonNode? SafeParse(string s)
        {
            try { return JsonNode.Parse(s); }
            catch (JsonException) { return null; }
        }

        JsonObject Obj(string key)
        {
            if (!rows.TryGetValue(key, out var raw)) return new JsonObject();
            try { return JsonNode.Parse(raw) as JsonObject ?? new JsonObject(); }
            catch (JsonException) { return new JsonObject(); }
        }

        // Empty strings are treated as absent, so "" and a missing field both become null.
        static string? S(JsonObject o, string k) =>
            o[k] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

        // Zero or negative seconds read as absent; 1700000000 becomes 2023-11-14T22:13:20Z.
        static DateTimeOffset? T(JsonObject o, string k) =>
            o[k] is JsonValue v && v.TryGetValue<long>(out var n) && n > 0
                ? DateTimeOffset.FromUnixTimeSeconds(n)
                : null;
    }

    /// <summary>Upsert or clear one key. A null value deletes the row, which is what
    /// Remove means: the key goes back to "never stored" rather than to false.</summary>
    public static Task PutAsync(CampusSession pdb, string key, JsonNode? value)
    {
        // Deleting the row returns the key to "never stored"; writing JSON null would instead
        // store a value.
        return value is null
            ? pdb.ExecuteAsync("DELETE FROM platform_settings WHERE key = @k", new { k = key })
            : pdb.ExecuteAsync("""
                INSERT INTO platform_settings (key, value, updated_at) VALUES (@k, @v::jsonb, now())
                ON CONFLICT (key) DO UPDATE SET value = EXCLUDED.value, updated_at = EXCLUDED.updated_at
                """, new { k = key, v = value.ToJsonString() });
    }

    /// <summary>
    /// Times are written as Unix seconds, matching what T reads back; a null time is written as
    /// JSON null, which T reads as absent.
    /// </summary>
    public JsonObject StateJson() => new()
    {
        ["last_check_in_at"] = LastCheckInAt?.ToUnixTimeSeconds(),
        ["last_check_in_ok"] = LastCheckInOk,
        ["last_error"] = LastError,
        ["last_error_code"] = LastErrorCode,
        ["revoked_at"] = RevokedAt?.ToUnixTimeSeconds(),
        ["tampered"] = Tampered,
        ["newest_iat"] = NewestIat,
    };
}

/// <summary>One remembered use of a counter block.</summary>
public sealed record CounterSeen(string Fingerprint, string Name, string AppVersion, DateTimeOffset SeenAt);
