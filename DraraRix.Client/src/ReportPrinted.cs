using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>A printed report: the id of its stored snapshot and the report kind.</summary>
public sealed record ReportPrinted([property: JsonPropertyName("id")] string SnapshotId, string Kind);
