using System.Windows.Input;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

public interface IPage
{
    string Key { get; }
    string Title { get; }
    string Subtitle { get; }
    /// <summary>
    /// Defaults to no actions, so pages implement this only when they show buttons.
    /// </summary>
    IReadOnlyList<PageAction> Actions => [];
    Task LoadAsync();
}

/// <summary>A page command. <see cref="Label" /> is a lang key that <see cref="Text" /> resolves.</summary>
public sealed record PageAction(string Label, string Icon, ICommand Command, bool Primary = true)
{
    /// <summary>
    /// Resolved on every read, so the text follows the current language.
    /// </summary>
    public string Text => L.Instance.Get(Label);
}
