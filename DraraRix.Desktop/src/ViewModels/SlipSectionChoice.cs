/*
 * Pairs a section id with the text shown for it in slip selection.
 */
namespace DraraRix.Desktop.ViewModels;

public sealed record SlipSectionChoice(string Id, string Text);
