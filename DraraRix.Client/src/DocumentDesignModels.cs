/*
 * Immutable records describe a design page with its options and state, keep layout and default as
 * raw JSON elements, and model a draft whose settings all default to null.
 */
using System.Text.Json;

namespace DraraRix.Client;

/// <summary>
/// PublishedVersion is nullable, so a state can carry no published version.
/// </summary>
public sealed record DocumentDesignState(
    JsonElement Layout,
    string Status,
    int? PublishedVersion,
    JsonElement Default);

public sealed record DocumentDesignPage(
    string Kind,
    string Name,
    string Icon,
    IReadOnlyList<DocumentOption> Options,
    DocumentDesignState State);

/// <summary>
/// A copy is enabled unless false is passed, and both labels default to null.
/// </summary>
public sealed record DocumentCopyInput(
    bool Enabled = true,
    string? Label = null,
    string? LabelUr = null);

public sealed record DocumentDraft(
    IReadOnlyDictionary<string, DocumentCopyInput>? Copies = null,
    IReadOnlyDictionary<string, bool>? Show = null,
    string? Instructions = null,
    string? Style = null,
    string? Paper = null,
    string? Orientation = null,
    int? PerSheet = null,
    string? Margins = null,
    string? FontSize = null,
    string? Header = null,
    string? FooterText = null,
    IReadOnlyList<string>? Signatures = null,
    string? Checklist = null,
    string? Fields = null);
