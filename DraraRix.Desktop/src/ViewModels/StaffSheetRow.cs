// One person on the Staff-attendance day sheet — the status chips, the timings, where the mark came from
// and the note.

using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class StaffSheetRow : ObservableObject
{
    public StaffSheetRow(StaffDayRow s, IReadOnlyDictionary<string, string> statuses, bool editable)
    {
        Row = s;
        Editable = editable;
        var m = s.Mark;
        _status = m?.Status ?? "";
        _checkIn = Hm(m?.CheckIn);
        _checkOut = Hm(m?.CheckOut);
        _note = m?.Note ?? "";
        // Snapshot of the values as loaded, with times already cut to hours and minutes, to
        // compare edits against.
        Original = (_status, _checkIn, _checkOut, _note);
        var ur = L.Instance.IsUrdu;
        // One chip per status the server offers, in the dictionary's order; unknown keys fall back
        // to their raw key and the default tone.
        Options = statuses.Select(p => new StaffStatusOption(this, p.Key, Short(p.Key, ur), L.Instance.Get(p.Value), Tone(p.Key)))
            .ToList();
    }

    public StaffDayRow Row { get; }
    public bool Editable { get; }
    public (string Status, string CheckIn, string CheckOut, string Note) Original { get; }
    public IReadOnlyList<StaffStatusOption> Options { get; }

    public string Name => Row.FullName;
    public string Sub => $"{Row.EmployeeNo} · {Row.Designation}";

    /// <summary>The mark came from the device or the person's own check-in rather than the office — badged as such.</summary>
    public bool HasSource => Row.Mark is { Source: not "office" };

    /// <summary>
    /// Any source other than self, including none, shows the device badge.
    /// </summary>
    public string SourceIcon => Row.Mark?.Source == "self" ? "hand-tap" : "fingerprint";
    public string SourceText => L.Instance.Get(Row.Mark?.Source == "self" ? "self check-in" : "device");

    public string StatusLabel => L.T(":name status", ("name", Row.FullName));

    [ObservableProperty] private string _status;
    [ObservableProperty] private string _checkIn;
    [ObservableProperty] private string _checkOut;
    [ObservableProperty] private string _note;

    /// <summary>Each chip says whether it is the one taken — a single shared flag would light them all at once.</summary>
    partial void OnStatusChanged(string value)
    {
        foreach (var o in Options)
            o.Changed();
    }

    /// <summary>The employee's wire body — blank fields go as null.</summary>
    public StaffMarkInput Input()
    {
        // An empty status is sent as null, not as an empty string.
        var status = Status.Length == 0 ? null : Status;
        var inT = CheckIn.Trim();
        var outT = CheckOut.Trim();
        var note = Note.Trim();
        return new StaffMarkInput(status,
            inT.Length > 0 ? inT : null,
            outT.Length > 0 ? outT : null,
            note.Length > 0 ? note : null);
    }

    /// <summary>
    /// Keeps the first five characters, so "09:30:00" shows as "09:30"; shorter or null input is
    /// kept as is or made empty.
    /// </summary>
    private static string Hm(string? t) => t is { Length: >= 5 } ? t[..5] : t ?? "";

    /// <summary>The short word a status shows on its chip.</summary>
    private static string Short(string key, bool ur) => key switch
    {
        "present" => ur ? L.Instance.Get("Present") : "P",
        "late" => L.Instance.Get("Late"),
        "half_day" => L.Instance.Get("Half"),
        "absent" => L.Instance.Get("Absent"),
        "leave" => L.Instance.Get("Leave"),
        "unpaid_leave" => L.Instance.Get("Unpaid"),
        _ => key,
    };

    private static Brush Tone(string key) => key switch
    {
        "present" => Brush("#0D7A75"),
        "late" => Brush("#F59E0B"),
        "half_day" => Brush("#D97706"),
        "absent" => Brush("#DC2626"),
        "leave" => Brush("#1F4C78"),
        _ => Brush("#173C60"),
    };

    internal static SolidColorBrush Brush(string hex)
    {
        // Frozen so the shared brush is read-only and usable from any thread.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}
