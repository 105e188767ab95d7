namespace DraraRix.Client;

/// <summary>The sense page — the numbers, the direction, and the attention queues.</summary>
public sealed record HomePage(
    bool Finance,
    CollectionTotals Today,
    CollectionTotals Month,
    decimal? Outstanding,
    int Students,
    int Sections,
    SyncSummary Sync,
    bool CanCollect,
    int SetupLeft,
    IReadOnlyDictionary<string, int> Attendance,
    bool CanAdmit,
    bool CanTeach,
    Briefing Briefing);
