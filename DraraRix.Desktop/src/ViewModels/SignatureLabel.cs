using CommunityToolkit.Mvvm.ComponentModel;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One signature line: a short caption set above the rule.</summary>
public sealed partial class SignatureLabel(int index, string text) : ObservableObject
{
    /// <summary>Where the caption sits, counted from the left.</summary>
    public int Index { get; } = index;

    /// <summary>The caption, edited in the designer.</summary>
    [ObservableProperty]
    private string _text = text;
}
