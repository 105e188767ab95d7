/*
 * Wraps one bank statement line for a list view, turning its raw fields into display text, a badge
 * and visibility flags. It also holds the editable state for ticking the line and typing a challan
 * number to assign. Status strings are looked up in a fixed table for the badge label and tone.
 * The owner supplies a callback that runs each time the tick changes.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One credit read off the bank statement: what the line says, who it is taken to be, and
/// whether ticking it will pay that child. It starts ticked only when asked and it can be confirmed.</summary>
public sealed partial class BankLineItem : ObservableObject
{
    readonly Action _changed;

    public BankLineItem(BankLine l, bool picked, Action changed)
    {
        Line = l;
        _changed = changed;
        // Assigning the backing field directly keeps the change callback from firing during
        // construction; a line that cannot be confirmed starts unticked even when picked is true.
        _picked = picked && l.CanConfirm;
    }

    public BankLine Line { get; }
    public string Id => Line.Id;
    public bool CanPick => Line.CanConfirm;

    public string DateText => BankText.Date(Line.TxnDate, "dd MMM yyyy");
    public string Description => Line.Description ?? "";
    public string? Reference => Line.Reference;
    public decimal Amount => Line.Amount;
    public bool Negative => Line.Amount < 0m;

    public string? ChallanNo => Line.ChallanNo;
    public bool HasChallan => Line.ChallanNo is { Length: > 0 };

    public string StudentText => Line.StudentId is null ? "" : Line.Name + " · " + Line.AdmissionNo;
    /// <summary>
    /// Empty when Expected is null or zero, or the line is already confirmed; for example, an
    /// Expected of 0 shows nothing.
    /// </summary>
    public string ExpectedText => Line.Expected is { } e and not 0 && Line.Status != "confirmed"
        ? L.T("challan :amount", ("amount", Pkr.Format(e))) : "";

    /// <summary>
    /// With no challan, exactly one of the assign control or the dash is shown, decided by
    /// CanAssign.
    /// </summary>
    public bool ShowAssign => !HasChallan && Line.CanAssign;
    public bool ShowDash => !HasChallan && !Line.CanAssign;

    static readonly Dictionary<string, (string Text, string Tone)> Meta = new()
    {
        ["matched"] = ("Ready", "primary"), ["suggested"] = ("Check match", "warning"), ["amount_mismatch"] = ("Amount differs", "warning"),
        ["unmatched"] = ("No match", "danger"), ["already_paid"] = ("Already paid", "muted"), ["duplicate"] = ("Duplicate line", "muted"),
        ["confirmed"] = ("Recorded", "success"), ["debit"] = ("Withdrawal", "muted"), ["ignored"] = ("Not a fee", "muted"),
        ["invalid"] = ("Unreadable", "danger"),
    };

    /// <summary>
    /// An unknown status uses the raw status string as the translation key and, in Tone, falls back
    /// to muted.
    /// </summary>
    public string BadgeText => L.Instance.Get(Meta.TryGetValue(Line.Status, out var m) ? m.Text : Line.Status);
    public string Tone => Meta.TryGetValue(Line.Status, out var m) ? m.Tone : "muted";
    public string ReceiptText => Line.ReceiptNo is { Length: > 0 } n ? L.T("Receipt :no", ("no", n)) : "";
    /// <summary>
    /// A receipt number takes precedence, so the note appears only when there is no receipt.
    /// </summary>
    public string NoteText => Line.ReceiptNo is null or { Length: 0 } && Line.Note is { Length: > 0 } note ? L.Instance.Get(note) : "";
    public bool Confirmed => Line.Status == "confirmed";
    public bool CanIgnore => Line.CanIgnore;

    [ObservableProperty] bool _picked;
    /// <summary>
    /// Runs on every later change of Picked, letting the owner react to ticks.
    /// </summary>
    partial void OnPickedChanged(bool value) => _changed();

    [ObservableProperty] bool _assigning;
    [ObservableProperty] string _challanInput = "";
}
