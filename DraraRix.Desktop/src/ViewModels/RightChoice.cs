using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>A check box row: a key, its localized label and whether it is on.</summary>
public sealed partial class RightChoice : ObservableObject
{
    [ObservableProperty]
    private bool _on;

    public RightChoice(string key, string label, bool on)
    {
        Key = key;
        // The label is localized once at construction; a language change later does not update
        // Text.
        Text = L.Instance.Get(label);
        // Sets the field directly so construction raises no change notification.
        _on = on;
    }

    public string Key { get; }
    public string Text { get; }
}
