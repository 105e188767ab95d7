namespace DraraRix.Client;

/// <summary>A changed student row in a correction proposal, with an optional display name.</summary>
public sealed record CorrectionItem(string StudentId, string From, string To, string? Name = null);
