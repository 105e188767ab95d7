using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One overdue-book row — accession, borrower, due date, days late and fine.</summary>
public sealed class LibraryOverdueItem(LibraryLoan l)
{
    public LibraryLoan L0 => l;
    public string Accession => "#" + l.AccessionNo;
    public string Reader => l.BorrowerNo + " · " + l.BorrowerLabel;
    public string Due => SvcText.DayText(l.DueOn, "ddd d MMM");
    public string Late => L.T(":n d", ("n", l.Late));
    /// <summary>The live fine so far — formatted, or "—" when nothing has accrued.</summary>
    public string Fine => l.FineSoFar <= 0 ? "—" : "Rs " + l.FineSoFar.ToString("#,0", CultureInfo.InvariantCulture);
}

/// <summary>One recent-activity row — state drives the icon ramp and the right-hand
/// meta column (fine amount when charged, "due …" date while it's still out).</summary>
public sealed class LibraryRecentItem(LibraryLoan l)
{
    public LibraryLoan L0 => l;
    public string Accession => "#" + l.AccessionNo;
    /// <summary>"returned" (back on the shelf) · "lost" (written off) · "out" (not yet back).</summary>
    public string State => l.ReturnedOn != null ? (l.Outcome == "lost" ? "lost" : "returned") : "out";
    public string Icon => State switch
    {
        "lost" => "warning-circle",
        "returned" => "arrow-square-in",
        _ => "arrow-square-out",
    };
    public string What => L.T(State switch
    {
        "lost" => "Lost by :name",
        "returned" => "Returned by :name",
        _ => "Issued to :name",
    }, ("name", l.Borrower)) + " · " + l.BorrowerLabel;
    /// <summary>Right-hand meta column — charged fine, "fine waived", the due date while out, otherwise empty.</summary>
    public string Right => l.FineStatus switch
    {
        "charged" => SvcText.Rs(l.Fine),
        "waived" => L.Instance.Get("fine waived"),
        _ => State == "out" ? L.T("due :date", ("date", SvcText.DayText(l.DueOn, "d MMM"))) : "",
    };
    public bool Charged => l.FineStatus == "charged";
    /// <summary>The librarian's waive note.</summary>
    public string WaiveReason => l.WaiveReason;
}
