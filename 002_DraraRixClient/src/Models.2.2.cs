namespace DraraRix.Client;

public sealed record SavedItem(string Id, string Message, string Template, IReadOnlyDictionary<string, string> Args);
/// <summary>
/// Decided repeats every SavedItem field and adds Status, so each record stands on its own.
/// </summary>
public sealed record Decided(string Id, string Status, string Message, string Template, IReadOnlyDictionary<string, string> Args);
public sealed record SectionLabel(string Id, string Label);
