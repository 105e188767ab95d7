/*
 * Wraps a section label with a bindable on/off flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;

namespace DraraRix.Desktop.ViewModels;

// A section as a tickable row.
public sealed partial class ExamSectionPick : ObservableObject {
    private readonly SectionLabel section;

    public ExamSectionPick(SectionLabel s) {
        section = s;
        // Rows start ticked; writing the backing field skips change notification during
        // construction.
        _on = true;
    }

    public string Id => section.Id;
    public string Label => section.Label;

    [ObservableProperty] private bool _on;
}
