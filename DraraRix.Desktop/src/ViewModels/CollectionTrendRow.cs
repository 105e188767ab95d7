/*
 * Immutable two-string row pairing a When label with a Net value, compared by value.
 */
namespace DraraRix.Desktop.ViewModels;

public sealed record CollectionTrendRow(string When, string Net);
