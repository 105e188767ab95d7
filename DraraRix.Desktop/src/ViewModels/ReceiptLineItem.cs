using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Linq;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One editable line with a name and an amount, removable from its owning list.</summary>
public sealed partial class StaffLineEdit : ObservableObject
{
    /// <summary>
    /// The line keeps a reference to the collection that holds it, so Remove can take itself out
    /// without the view model that owns the list being involved.
    /// </summary>
    private readonly ObservableCollection<StaffLineEdit> _owner;

    public StaffLineEdit(ObservableCollection<StaffLineEdit> owner, string name = "", string amount = "")
    {
        _owner  = owner;
        _name   = name;
        _amount = amount;
    }

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _amount;

    /// <summary>
    /// Removing a line that is already gone does nothing, because ObservableCollection.Remove
    /// returns false.
    /// </summary>
    [RelayCommand]
    private void Remove() => _owner.Remove(this);
}

/// <summary>Selectable staff user option with id and display name.</summary>
public sealed record StaffUserChoice(string Id, string Name);
