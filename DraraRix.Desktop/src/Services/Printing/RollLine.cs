/*
 * Holds a line's left and right text with style flags; Pt defaults to 8.5, and every flag defaults
 * to off.
 */
namespace DraraRix.Desktop.Services.Printing;

public sealed record RollLine(
    RollKind Kind,
    string Left = "",
    string Right = "",
    bool Bold = false,
    double Pt = 8.5,
    bool Urdu = false,
    bool Small = false,
    bool Italic = false);
