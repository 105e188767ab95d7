namespace DraraRix.Update;

/// <summary>Who asked for the update to be installed now, and when.</summary>
public sealed record InstallRequest(string By, DateTimeOffset At);
