using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One element on a card preset's design — a text label, a rectangle, a
/// photo/logo placeholder, or the QR frame — with its position, size and selection.</summary>
public sealed partial class DesignBox : ObservableObject
{
    public string Id { get; }
    public string Type { get; }
    public string Label { get; }

    /// <summary>
    /// Any type not listed falls back to the QR icon, so the QR frame needs no case of its own.
    /// </summary>
    public string Icon => Type switch
    {
        "text" => "text-t",
        "rect" => "rectangle",
        "photo" => "user-square",
        "logo" => "shield",
        _ => "qr-code",
    };

    /// <summary>
    /// Position and size raise change notifications, so the design surface updates as a box is
    /// moved or resized.
    /// </summary>
    [ObservableProperty] private double _x;
    [ObservableProperty] private double _y;
    [ObservableProperty] private double _w;
    [ObservableProperty] private double _h;
    [ObservableProperty] private bool _selected;

    /// <summary>
    /// Id, type and label are fixed at creation. Only the geometry and selection change afterwards.
    /// </summary>
    public DesignBox(string id, string type, string label)
    {
        Id = id;
        Type = type;
        Label = label;
    }
}
