/*
 * Turns session attendance figures into display rows. AttendancePct formats a percentage to one
 * decimal and picks its brush and weight against the attendance threshold. The section and student
 * lines pass their threshold into it and show zero counts as blanks.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;

namespace DraraRix.Desktop.ViewModels;

public sealed record AttendancePct(string Text, System.Windows.Media.Brush Color, bool Bold)
{
    private static readonly System.Windows.Media.Brush Red = ReportText.Brush("#B91C1C");
    private static readonly System.Windows.Media.Brush Amber = ReportText.Brush("#B45309");
    private static readonly System.Windows.Media.Brush Navy = ReportText.Brush("#0E2A47");
    private static readonly System.Windows.Media.Brush Ink = ReportText.Brush("#98A2B3");

    /// <summary>
    /// With threshold 75: 74.9 is red and bold, 80.0 is amber, 85.0 is navy, and null shows the
    /// given placeholder in Ink.
    /// </summary>
    public static AttendancePct Of(double? p, int threshold, string none) => p is double v
        ? new AttendancePct(v.ToString("0.0", CultureInfo.InvariantCulture), v < threshold ? Red : v < threshold + 10 ? Amber : Navy, v < threshold)
        : new AttendancePct(none, Ink, false);
}

public sealed class SessionSectionLine(SessionAttendanceSection s, int threshold)
{
    public SessionAttendanceSection S { get; } = s;

    public string Students => L.T(":n students", ("n", S.Students));

    public AttendancePct Pct => AttendancePct.Of(S.Percentage, threshold, "—");

    public string Below => S.Below > 0 ? S.Below.ToString(CultureInfo.InvariantCulture) : "";
}

public sealed class SessionStudentLine(SessionAttendanceRow r, int threshold)
{
    public SessionAttendanceRow R { get; } = r;

    /// <summary>
    /// With admission A12 and roll 7 this gives "A12 · " plus the translated "roll 7"; an empty
    /// roll leaves only the admission number.
    /// </summary>
    public string Ref => R.AdmissionNo + (string.IsNullOrEmpty(R.RollNo) ? "" : " · " + L.T("roll :n", ("n", R.RollNo)));

    /// <summary>
    /// Zero and negative counts become empty strings, so only real counts show in the cells.
    /// </summary>
    private static string Blank(int n) => n > 0 ? n.ToString(CultureInfo.InvariantCulture) : "";

    public string Late => Blank(R.Late);

    public string Absent => Blank(R.Absent);

    public string Leave => Blank(R.Leave);

    public AttendancePct Pct => AttendancePct.Of(R.Percentage, threshold, L.Instance.Get("no marks"));

    public string LastAbsent => ReportText.Date(R.LastAbsent, "d MMM");
}
