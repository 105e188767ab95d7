namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Row for a per-sheet choice list: a count, its label and whether it is picked.
/// </summary>
public sealed record PerSheetChoice(int Count, string Text, bool Picked);

/// <summary>Design token given as a key and its display text.</summary>
public sealed record DesignToken(string Key, string Text);
