using System.Windows;
using System.Windows.Controls;

namespace DraraRix.Desktop.Help;

/// <summary>
/// A parsed piece of an article, in document order.
/// </summary>
public abstract record MdBlock;

/// <summary>
/// Level is the number of leading '#' marks.
/// </summary>
public sealed record MdHeading(int Level, string Text) : MdBlock;

public sealed record MdParagraph(string Text) : MdBlock;

/// <summary>
/// Items holds each entry's text. Ordered tells numbered lists apart from bullets.
/// </summary>
public sealed record MdList(bool Ordered, IReadOnlyList<string> Items) : MdBlock;

/// <summary>A table: its header cells and its body rows.</summary>
public sealed record MdTable(IReadOnlyList<string> Header, IReadOnlyList<IReadOnlyList<string>> Rows) : MdBlock;

/// <summary>A screen shot the text points at — see <see cref="HelpLibrary.HasShot"/>.</summary>
public sealed record MdShot(string Key) : MdBlock;
