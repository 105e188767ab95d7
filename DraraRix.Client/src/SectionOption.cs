/*
 * Immutable record pairing a section id with its label; ClassId defaults to null.
 */
namespace DraraRix.Client;

public sealed record SectionOption(string Id, string Label, string? ClassId = null);
