/*
 * Holds one roster student with the mark currently entered for them and calls the owner's callback
 * each time Mark changes. Original keeps the mark the row started with. The Set command changes
 * the mark only when the row is not read-only.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DraraRix.Desktop.ViewModels;

/// <summary>A student with the mark currently entered for them.</summary>
public sealed partial class RegisterStudentRow : ObservableObject
{
    private readonly System.Action _changed;

    /// <summary>
    /// Assigning the _mark field directly means the change callback does not fire during
    /// construction.
    /// </summary>
    public RegisterStudentRow(DraraRix.Client.RosterStudent s, string mark, System.Action changed, bool readOnly = false)
    {
        _student = s;
        _changed = changed;
        _readOnly = readOnly;
        Original = mark;
        _mark = mark;
    }

    private readonly DraraRix.Client.RosterStudent _student;
    private readonly bool _readOnly;

    public string Id => _student.Id;
    public string Roll => _student.RollNo ?? "";
    public string Name => _student.FullName;
    public string NameUr => _student.FullNameUr;
    public string Original { get; }
    [ObservableProperty] private string _mark;

    [RelayCommand]
    private void Set(string value) { if (!_readOnly) Mark = value; }

    partial void OnMarkChanged(string value) => _changed();
}
