namespace DraraRix.Client;

/// <summary>
/// Response models for class-section management.
/// </summary>
public sealed record ClassSection(
    string Id,
    string ClassId,
    string SessionId,
    string Name,
    string? Medium,
    string? Shift,
    int? Capacity,
    string? ClassTeacherId,
    string? ClassTeacher,
    int Students);
