/*
 * Wraps leave-request rows from the client into bindable view models that turn dates, kinds, day
 * counts, balances and statuses into localized text. StaffLeaveRow holds an inbox row, a map from
 * kind key to label key, and two callbacks. Its commands pass the row itself to those callbacks,
 * so the owning screen does the approve, reject and cancel work. MyLeaveItem is a read-only
 * wrapper for the user's own requests, and LeaveKindChoice is a selectable kind with a localized
 * label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One pending request row in the inbox: who, dates, reason, the approve
/// / reject box.</summary>
public sealed partial class StaffLeaveRow : ObservableObject
{
    private readonly StaffLeaveInboxRow _r;
    private readonly IReadOnlyDictionary<string, string> _kinds;
    /// <summary>
    /// Shared by approve and reject: the flag is true for approve and false for reject.
    /// </summary>
    private readonly Func<StaffLeaveRow, bool, Task> _decide;
    private readonly Func<StaffLeaveRow, Task> _cancel;

    /// <summary>
    /// Only Returning is changed inside this class, by ToggleReturn; Note and Busy are left for the
    /// callback owner to read and set.
    /// </summary>
    [ObservableProperty] private bool _returning;
    [ObservableProperty] private string _note = "";
    [ObservableProperty] private bool _busy;

    public StaffLeaveRow(StaffLeaveInboxRow r, IReadOnlyDictionary<string, string> kinds,
        Func<StaffLeaveRow, bool, Task> decide, Func<StaffLeaveRow, Task> cancel)
    { _r = r; _kinds = kinds; _decide = decide; _cancel = cancel; }

    public StaffLeaveInboxRow Row => _r;
    public string Initials => StaffFormat.Initials(_r.FullName);
    public string Name => _r.FullName;
    public string Designation => "· " + _r.Designation;
    /// <summary>
    /// A one-day leave shows a single date; otherwise the two dates are joined with a dash, decided
    /// by comparing the raw date strings.
    /// </summary>
    public string Dates => AttendanceFormat.Format(_r.FromDate, "ddd dd MMM")
        + (_r.ToDate != _r.FromDate ? " – " + AttendanceFormat.Format(_r.ToDate, "ddd dd MMM") : "");
    public string DaysText => L.T(":n working day(s)", ("n", _r.Days));
    /// <summary>
    /// A kind missing from the map falls back to its own key as the label lookup.
    /// </summary>
    public string KindText => L.Instance.Get(_kinds.GetValueOrDefault(_r.Kind, _r.Kind));
    public string Reason => "“" + _r.Reason + "”";

    /// <summary>Days beyond the figure left — leave counts as unpaid. Only for plain leave.</summary>
    public int Over => _r.Kind == "leave" && _r.Balance is { } b ? Math.Max(0, _r.Days - b.Left) : 0;
    public bool IsOver => Over > 0;
    /// <summary>
    /// Empty when there is no balance; the unpaid clause can only appear for plain leave, since
    /// Over is 0 otherwise.
    /// </summary>
    public string BalanceText => _r.Balance is { } b
        ? L.T("Paid leave left: :left of :all", ("left", b.Left), ("all", b.Allowance))
          + (Over > 0 ? " · " + L.T(":n day(s) would be unpaid", ("n", Over)) : "")
        : "";

    public string RecentMeta => Dates + " · " + KindText + " · " + DaysText
        + (_r.DecidedByName is { Length: > 0 } who ? " · " + who : "")
        + (_r.DecisionNote is { Length: > 0 } dn ? " · " + dn : "");
    public string Status => _r.Status;
    /// <summary>
    /// An unknown status is passed to the lookup as its raw value.
    /// </summary>
    public string StatusText => L.Instance.Get(_r.Status switch
    {
        "approved" => "Approved", "rejected" => "Not approved", "cancelled" => "Cancelled",
        _ => _r.Status,
    });
    /// <summary>An approved leave may still be taken back while it has not started.</summary>
    public bool CanCancel => _r.Status == "approved"
        && string.CompareOrdinal(_r.FromDate[..10],
            AttendanceFormat.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) > 0;

    [RelayCommand] private Task ApproveAsync() => _decide(this, true);
    [RelayCommand] private void ToggleReturn() => Returning = !Returning;
    [RelayCommand] private Task RejectAsync() => _decide(this, false);
    [RelayCommand] private Task CancelAsync() => _cancel(this);
}

/// <summary>One of my submitted requests, kept for reference.</summary>
public sealed class MyLeaveItem
{
    private readonly MyLeaveRow _r;
    private readonly IReadOnlyDictionary<string, string> _kinds;
    public MyLeaveItem(MyLeaveRow r, IReadOnlyDictionary<string, string> kinds) { _r = r; _kinds = kinds; }

    public MyLeaveRow Row => _r;
    public string Dates => AttendanceFormat.Format(_r.FromDate, "ddd dd MMM yyyy")
        + (_r.ToDate != _r.FromDate ? " – " + AttendanceFormat.Format(_r.ToDate, "ddd dd MMM yyyy") : "");
    public string Meta => L.Instance.Get(_kinds.GetValueOrDefault(_r.Kind, _r.Kind)) + " · "
        + L.T(":n working day(s)", ("n", _r.Days)) + " · " + _r.Reason;
    /// <summary>
    /// Empty unless a note is present; the decider's name is put before it.
    /// </summary>
    public string Decision => _r.DecisionNote is { Length: > 0 } note ? _r.DecidedByName + ": " + note : "";
    public bool Rejected => _r.Status == "rejected";
    public string Status => _r.Status;
    public string StatusText => _r.Status switch
    {
        "pending" => L.Instance.Get("Waiting"),
        "approved" => L.Instance.Get("Approved"),
        "rejected" => L.Instance.Get("Not approved"),
        _ => L.Instance.IsUrdu ? L.Instance.Get("Withdrawn (request)") : "Withdrawn",
    };
    /// <summary>A pending request can still be taken back.</summary>
    public bool CanWithdraw => _r.Status == "pending";
}

/// <summary>
/// Label is a localization key that Text resolves each time it is read.
/// </summary>
public sealed record LeaveKindChoice(string Key, string Label, bool Selected = false)
{
    public string Text => L.Instance.Get(Label);
}
