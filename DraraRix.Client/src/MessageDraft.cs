/*
 * Immutable draft message: audience, channel and text, with optional title and sections.
 */
namespace DraraRix.Client;

public sealed record MessageDraft(
    string Audience,
    string Channel,
    string Text,
    string? Title = null,
    IReadOnlyList<string>? Sections = null);
