using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One guardian card, with its own open action.</summary>
public sealed partial class GuardianItem : ObservableObject
{
    public GuardianItem(ProfileGuardian g, bool canLink)
    {
        G = g;
        CanLink = canLink;
        Choices =
        [
            new RightChoice("can_view_attendance", "See attendance", g.CanViewAttendance),
            new RightChoice("can_view_fees", "See fees and balances", g.CanViewFees),
            new RightChoice("can_view_results", "See published results", g.CanViewResults),
            new RightChoice("can_pay", "Pay fees online", g.CanPay),
            new RightChoice("can_apply_leave", "Apply for leave", g.CanApplyLeave),
        ];
        _primary = g.IsPrimary;
        // Blank rather than null, so the edit boxes bind to text from the start.
        _phone = g.Phone ?? "";
        _email = g.Email ?? "";
        // A fresh suggestion is drawn for every card, so no two cards start with the same password
        // and reopening the view gives new ones.
        _password = NewPassword();
    }

    public ProfileGuardian G { get; }

    public bool CanLink { get; }

    /// <summary>What this guardian may do, one tick each.</summary>
    public IReadOnlyList<RightChoice> Choices { get; }

    /// <summary>The relation, followed by the phone when there is one.</summary>
    public string RelationText =>
        L.Instance.Get(System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(G.Relation))
        + (G.Phone is { Length: > 0 } ? " · " + G.Phone : "");

    /// <summary>One line per right this guardian holds.</summary>
    public IReadOnlyList<LabelValue> Rights
    {
        get
        {
            // Order here is the order the lines are shown; a right that is not held is dropped, so
            // a guardian with none gives an empty list.
            var held = new (bool ok, string Name, string Icon)[]
            {
                (G.CanViewAttendance, "Attendance", "calendar-check"),
                (G.CanViewFees, "Fees", "receipt"),
                (G.CanViewResults, "Results", "exam"),
                (G.CanPay, "Pay", "credit-card"),
                (G.CanApplyLeave, "Leave", "airplane-takeoff"),
            };
            return held.Where(r => r.ok).Select(r => new LabelValue(L.Instance.Get(r.Name), r.Icon)).ToList();
        }
    }

    /// <summary>A suggested password, two groups of four easy-to-read characters joined by a hyphen.</summary>
    public static string NewPassword()
    {
        // The alphabet leaves out i, l, o, 0 and 1 so the password can be read aloud or copied by
        // hand without mix-ups; GetInt32 picks each character uniformly from the 31 left.
        string Part() => new(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Range(0, 4),
            _ => "abcdefghjkmnpqrstuvwxyz23456789"[System.Security.Cryptography.RandomNumberGenerator.GetInt32("abcdefghjkmnpqrstuvwxyz23456789".Length)])));
        // Two groups of four from 31 characters give 31^8, about 8.5 × 10^11, possible passwords.
        return Part() + "-" + Part();
    }

    public string LoginText => G.HasLogin
        ? L.Instance.Get("Login") + (G.LoginActive ? "" : " (" + L.Instance.Get("off") + ")")
        : L.Instance.Get("No login");

    /// <summary>The card's button, says what it does now.</summary>
    public string LoginLink => G.HasLogin
        ? L.Instance.Get("Family login") + (G.LoginActive ? "" : " (" + L.Instance.Get("off") + ")")
        : L.Instance.Get("Give family login");

    /// <summary>The account this guardian signs in with, whether it is switched on.</summary>
    public string AccessLine
        => L.Instance.Get("Signs in with") + ": " + (G.Login ?? G.LoginUsername)
           + " · " + L.Instance.Get(G.LoginActive ? "switched on" : "switched off");

    /// <summary>
    /// Names the action that would happen, the opposite of the current state.
    /// </summary>
    public string SwitchText => L.Instance.Get(G.LoginActive ? "Switch the login off" : "Switch the login on again");

    /// <summary>The open panel, or null when none is open.</summary>
    [ObservableProperty] private string? _mode;

    [ObservableProperty] private string _reason = "";

    [ObservableProperty] private bool _primary;
    [ObservableProperty] private string _phone;
    [ObservableProperty] private string _email;

    [ObservableProperty] private string _password;

    /// <summary>
    /// Pressing the open panel's button again closes it; pressing another one switches to that
    /// panel.
    /// </summary>
    [RelayCommand]
    private void Toggle(string mode) => Mode = Mode == mode ? null : mode;
}
