/*
 * Enumerates seven item kinds, from Logo and Text through Rule, Cut and Space.
 */
namespace DraraRix.Desktop.Services.Printing;

public enum RollKind
{
    Logo,
    Center,
    Text,
    Pair,
    Rule,
    Cut,
    Space,
}
