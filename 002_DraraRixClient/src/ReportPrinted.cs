namespace DraraRix.Client;

/// <summary>A printed report: the id of its stored snapshot and the report kind.</summary>
public sealed record ReportPrinted(string SnapshotId, string Kind);
