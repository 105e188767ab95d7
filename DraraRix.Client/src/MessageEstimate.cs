/*
 * Immutable send estimate: recipient and part counts, cost, sample text, Unicode flag and length.
 */
namespace DraraRix.Client;

public sealed record MessageEstimate(
    int Recipients,
    int Parts,
    decimal Cost,
    string Sample,
    bool Unicode,
    int Chars);
