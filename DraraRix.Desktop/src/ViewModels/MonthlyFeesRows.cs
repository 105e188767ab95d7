using System.Globalization;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

public sealed record MonthPill(string Ym, string Text, bool Selected);

/// <summary>
/// One class + section in the Monthly fees table, with its fee, fee due, fee received and challans
/// turned into numbers and percentages.
/// </summary>
public sealed class MonthlyRow
{
    public MonthlyRow(MonthlySection r, bool canIssue)
    {
        R = r;
        // Issuing needs the account's permission, at least one billed student, and students still
        // without a challan; any zero keeps the button off.
        CanIssue = canIssue && r.RaisedStudents > 0 && r.ToIssue > 0;
    }

    public MonthlySection R { get; }

    public string Name => R.Class + " " + R.Section;

    // the per-student fee; a class that bills 0 says so instead
    public string PerStudentText => R.PerStudent > 0 ? "× " + MonthlyFeesViewModel.N(R.PerStudent) : L.Instance.Get("no monthly fee");

    /// <summary>Not raised: fee due shows an X and the received columns show dashes.</summary>
    public bool NotRaised => R.RaisedStudents == 0;

    public bool Raised => R.RaisedStudents > 0;

    // fee due
    public string RaisedText => MonthlyFeesViewModel.N(R.Raised);

    /// <summary>
    /// Students in the section minus those billed; only shown when positive and the month is
    /// raised.
    /// </summary>
    private int Missing => R.Students - R.RaisedStudents;

    public string MissingText => Raised && Missing > 0 ? L.T(":n not yet billed", ("n", Missing)) : "";      // students not yet billed

    // the concession; omitted when there is none
    public string ConcessionText => Raised && R.Concession > 0 ? L.T("− :amount concession", ("amount", MonthlyFeesViewModel.N(R.Concession))) : "";

    /// <summary>
    /// Uses &gt;= so a count of challans above billed students still reads as complete rather than
    /// partial.
    /// </summary>
    public bool AllOnChallan => Raised && R.OnChallan >= R.RaisedStudents;
    public string AllText => L.T("All :n", ("n", R.OnChallan));

    /// <summary>
    /// With AllOnChallan this splits raised rows into two exclusive states; an unraised row has
    /// neither, so it shows dashes.
    /// </summary>
    public bool PartOnChallan => Raised && R.OnChallan < R.RaisedStudents;
    public string ChallansText => $"{R.OnChallan} / {R.RaisedStudents}";
    public double ChallansPercent => MonthlyFeesViewModel.Pct(R.OnChallan, R.RaisedStudents);

    public string CollectedText => R.Paid > 0 ? MonthlyFeesViewModel.N(R.Paid) : "—";
    // blank until the month has been raised
    public string CollectedPercent => R.Raised > 0 ? MonthlyFeesViewModel.Pct(R.Paid, R.Raised).ToString(CultureInfo.InvariantCulture) + "%" : "";

    /// <summary>The account can issue, and the section has billed students still without a challan.</summary>
    public bool CanIssue { get; }

    /// <summary>The row button: the students with no monthly challan for this month, not the whole class.</summary>
    public string IssueText => L.T("Issue :n", ("n", R.ToIssue));

    /// <summary>At least one student has a challan for this month, so the row has something to print.</summary>
    public bool CanPrint => R.OnChallan > 0;
}
