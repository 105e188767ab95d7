using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// One tab in the document view. <see cref="Text"/> is the translated <see cref="Name"/>.
/// </summary>
public sealed record DocumentTab(string Kind, string Name, string Icon, bool Active)
{
    /// <summary>
    /// Looked up on every read, not cached, so the tab text follows the current language without
    /// rebuilding the record.
    /// </summary>
    public string Text => L.Instance.Get(Name);
}

/// <summary>
/// One optional data line in the copy options.
/// </summary>
public sealed partial class CopyOption : ObservableObject
{
    private string labelKey;

    [ObservableProperty]
    private bool _on;

    public CopyOption(string key, string name, bool locked, bool on, string label, string labelUr)
    {
        // The constructor's name argument is kept as a translation key; Name resolves it on each
        // read.
        labelKey = name;
        Key = key;
        Locked = locked;
        // Set on the backing fields directly, so construction raises no change notices.
        _on = on;
        _label = label;
        _labelUr = labelUr;
    }

    /// <summary>The data key the line is bound under.</summary>
    public string Key { get; }

    /// <summary>
    /// Computed and not observable, so a language switch raises no notice for it.
    /// </summary>
    public string Name => L.Instance.Get(labelKey);

    public bool Locked { get; }

    /// <summary>The opposite of <see cref="Locked"/>.</summary>
    public bool Unlocked => !Locked;

    [ObservableProperty]
    private string _label;

    [ObservableProperty]
    private string _labelUr;
}

/// <summary>
/// One toggle that decides whether a line of the card is shown.
/// </summary>
public sealed partial class ShowOption : ObservableObject
{
    private string labelKey;

    [ObservableProperty]
    private bool _on;

    public ShowOption(string key, string label, bool on)
    {
        labelKey = label;
        Key = key;
        _on = on;
    }

    public string Key { get; }

    /// <summary>The translated label.</summary>
    public string Label => L.Instance.Get(labelKey);
}

/// <summary>
/// One card style to pick from, with a translated name and help text.
/// </summary>
public sealed partial class CardStyleOption : ObservableObject
{
    private string nameKey;
    private string helpKey;

    [ObservableProperty]
    private bool _picked;

    public CardStyleOption(string key, string name, string help, bool picked)
    {
        nameKey = name;
        helpKey = help;
        Key = key;
        _picked = picked;
    }

    public string Key { get; }

    /// <summary>
    /// Both texts are resolved on every read; neither raises a change notice.
    /// </summary>
    public string NameText => L.Instance.Get(nameKey);
    public string HelpText => L.Instance.Get(helpKey);
}
