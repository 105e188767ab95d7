/*
 * Holds an immutable label and value text pair, compared by value.
 */
namespace DraraRix.Desktop.ViewModels;

public sealed record LabelValue(string Label, string Value);
