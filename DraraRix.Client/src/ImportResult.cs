namespace DraraRix.Client;

/// <summary>
/// What a roster import settled into.
/// </summary>
public sealed record ImportResult(
    int Imported,
    int Skipped,
    int Failed);
