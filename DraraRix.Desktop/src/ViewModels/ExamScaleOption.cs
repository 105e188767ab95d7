/*
 * Immutable pair of an identifier and the text shown for it.
 */
namespace DraraRix.Desktop.ViewModels;

public sealed record ExamScaleOption(string Id, string Label);
