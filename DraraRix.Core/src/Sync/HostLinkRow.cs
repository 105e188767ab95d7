namespace DraraRix.Core.Sync;

using System.Security.Cryptography;
using System.Text.Json;
using DraraRix.Core.Data;

/// <summary>One row of host_links, shaped for the sync page.</summary>
public sealed class HostLinkRow
{
    /// <summary>
    /// The enum-like columns are cast to text so they map onto the string properties. The aliases
    /// must match the property names.
    /// </summary>
    public const string Columns =
        "id, tenant_id, campus_id, cloud_url, token, host_id, connected_by, connected_at, last_check_at, "
      + "last_check_ok, last_error, mirror_state::text AS mirror_state, seeded_at, mode, replica_state::text AS replica_state";

    public Guid id { get; set; }
    public Guid tenant_id { get; set; }
    public Guid campus_id { get; set; }
    public string cloud_url { get; set; } = "";
    /// <summary>
    /// Holds the encrypted cloud key, never the plain key.
    /// </summary>
    public string token { get; set; } = "";
    public string host_id { get; set; } = "";
    public Guid? connected_by { get; set; }
    public DateTime connected_at { get; set; }
    public DateTime? last_check_at { get; set; }
    public bool last_check_ok { get; set; }
    public string? last_error { get; set; }
    /// <summary>
    /// Defaults to "{}" so an unset state still parses as an empty JSON object.
    /// </summary>
    public string mirror_state { get; set; } = "{}";
    public DateTime? seeded_at { get; set; }

    /// <summary>The link's mode; "branch" unless set otherwise.</summary>
    public string mode { get; set; } = "branch";

    /// <summary>Replication state as JSON text; "{}" when there is none.</summary>
    public string replica_state { get; set; } = "{}";

    /// <summary>This install's key for the cloud half of the pair, decrypted from the stored token.</summary>
    public string Key() => LaravelCrypt.Require().DecryptString(token)!;
}
