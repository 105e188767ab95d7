namespace DraraRix.Client;

/// <summary>
/// Read-only class hierarchy: class → sections.
/// </summary>
public sealed record SchoolClassRow(
    string Id,
    string? ProgramId,
    string Name,
    string? NameUr,
    int LevelOrder,
    IReadOnlyList<ClassSection>? Sections);
