namespace DraraRix.Client;

/// <summary>
/// One diary entry as received; every field is nullable, so readers must handle any of them
/// missing. ForDate and DueOn stay strings here, unlike the DateOnly values sent in NewDiaryEntry.
/// </summary>
public sealed record DiaryEntry(
    string? Id, string? SectionId, string? SubjectId, string? ForDate, string? Kind,
    string? Body, string? DueOn, string? Status, string? PostedBy,
    DateTimeOffset? CreatedAt, string? Section, string? Subject, string? Teacher);

/// <summary>The parent's diary for a day — entries for their children's sections, the picker options, and
/// whether the account may pick a section without being a class teacher.</summary>
public sealed record DiaryDay(
    string Date,
    IReadOnlyList<DiaryEntry> Entries,
    IReadOnlyList<SectionLabel> Sections,
    IReadOnlyList<SectionLabel> Without,
    string? Mine,
    bool CanAll,
    IReadOnlyList<Choice> Subjects,
    IReadOnlyDictionary<string, string> Kinds);

/// <summary>Parameters for creating a diary note.</summary>
public sealed record NewDiaryEntry(
    string SectionId,
    string Body,
    string Kind = "homework",
    string? SubjectId = null,
    DateOnly? ForDate = null,
    DateOnly? DueOn = null);
