/*
 * StudentRowItem wraps one StudentListRow and derives the display text, values and colour each
 * list cell binds to. StatusTab holds one status filter's key, label, formatted count and whether
 * it is the current one.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>The whole row the list holds.</summary>
public sealed class StudentRowItem(StudentListRow r)
{
    public string Id => r.Id;
    public StudentListRow Row => r;
    public string Name => r.FullName;
    public string NameUr => r.FullNameUr;
    public bool Girl => r.Gender == "F";
    /// <summary>
    /// Takes the first letter of up to two words, so "Ali Raza Khan" gives "AR". A name of only
    /// spaces gives "".
    /// </summary>
    public string Initials => string.Concat(r.FullName.Split(' ',
        StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => w[0]));
    /// <summary>
    /// The father's name and the family code are each appended after " · " only when non-empty.
    /// </summary>
    public string Meta => r.AdmissionNo
        + (r.FatherName is { Length: > 0 } ? " · " + L.Instance.Get("s/d/o") + " " + r.FatherName : "")
        + (r.FamilyCode is { Length: > 0 } ? " · " + r.FamilyCode : "");
    public string ClassText =>
        !string.IsNullOrEmpty(r.Class) ? r.Class : "—";
    public string RollText => r.RollNo is { Length: > 0 } ? L.Instance.Get("Roll") + " " + r.RollNo : "";
    /// <summary>
    /// Active students show nothing. Other statuses are title-cased first, so "withdrawn" is looked
    /// up as "Withdrawn".
    /// </summary>
    public string StatusText => r.Status == "active" ? "" : L.Instance.Get(CultureInfo.InvariantCulture.TextInfo.ToTitleCase(r.Status));

    public string Guardian => r.Guardian ?? "—";
    public string Phone => r.Phone;

    /// <summary>
    /// A missing attendance gives 0 here and empty text below.
    /// </summary>
    public double AttendanceValue => r.Attendance ?? 0;
    public string AttendanceText => r.Attendance is { } a ? a.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "";
    /// <summary>
    /// A null attendance fails both comparisons and gets the red brush. For example, 92.5 gives
    /// teal and 80 gives amber. All three brushes must exist in the application resources.
    /// </summary>
    public Brush AttendanceTone => (Brush)Application.Current.FindResource(
        r.Attendance >= 90 ? "Teal600Brush" : r.Attendance >= 75 ? "Amber700Brush" : "Red700Brush");

    public decimal Overdue => r.Overdue;
    public decimal Outstanding => r.Outstanding;
}

/// <summary>A status tab of the directory: every student, or those with a given status.</summary>
public sealed class StatusTab : ObservableObject
{
    public StatusTab(string key, string label, int count, bool selected)
    {
        Key = key;
        Text = L.Instance.Get(label);
        // Groups thousands, so 1234 becomes "1,234".
        Count = count.ToString("#,0", CultureInfo.InvariantCulture);
        Selected = selected;
    }

    public string Key { get; }
    public string Text { get; }
    public string Count { get; }
    public bool Selected { get; }
}
