using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// One section of a class, paired with its class.
/// </summary>
public sealed partial class ClassSectionItem(SchoolClassRow c, ClassSection s) : ObservableObject
{
    public SchoolClassRow Class { get; } = c;
    public ClassSection S { get; } = s;

    /// <summary>
    /// Class and section names are joined with one space, so class "5" and section "A" show as "5
    /// A".
    /// </summary>
    public string Name => $"{Class.Name} {S.Name}";

    /// <summary>"Morning · One Day · up to 40" — localized details line.</summary>
    public string MediumShift =>
        $"{L.Instance.Get(CultureInfo.InvariantCulture.TextInfo.ToTitleCase(S.Medium))} · {L.Instance.Get(S.Shift)}" +
        (S.Capacity is > 0 ? $" · {L.T("up to :n", ("n", (int)S.Capacity!))}" : "");

    /// <summary>
    /// A null or empty teacher string both count as no class teacher assigned.
    /// </summary>
    public bool HasTeacher => !string.IsNullOrEmpty(S.ClassTeacher);

    /// <summary>
    /// A null or zero capacity means no limit, so such a section is never flagged, whatever its
    /// student count.
    /// </summary>
    public bool OverCapacity => S.Capacity is > 0 && S.Students > S.Capacity;

    /// <summary>Only an empty section can be removed outright.</summary>
    public bool CanRemove => S.Students == 0;

    [ObservableProperty] private bool _confirming;
}

/// <summary>One class and its sections.</summary>
public sealed record ClassGroup(SchoolClassRow Class, IReadOnlyList<ClassSectionItem> Sections);
