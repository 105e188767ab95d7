/*
 * Drives a marks-entry page where each MarksRow wraps one roster student and turns the typed text
 * into a validated MarkEntry, while MarksViewModel loads the sheet, tracks lock and save state,
 * and sends all rows back to the server. Each row receives the view model's Recount as its change
 * callback, so every edit refreshes the page totals. PaperId must be set before LoadAsync.
 * SaveAsync does nothing until a load has set Sheet. The server's lock version is carried from
 * each load or save into the next save.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One student's input row. Value carries either a number or a code.</summary>
public sealed partial class MarksRow : ObservableObject
{
    private readonly ExamRosterStudent s;
    private readonly decimal max;
    /// <summary>
    /// Called after every change to Value. MarksViewModel passes Recount here, so the totals follow
    /// each edit.
    /// </summary>
    private readonly Action changed;

    public MarksRow(ExamRosterStudent s, decimal max, Action changed)
    {
        this.s = s;
        this.max = max;
        this.changed = changed;
    }

    public string Id => s.Id;
    public string Roll => s.RollNo ?? "";
    public string Name => s.FullName;
    public string NameUr => s.FullNameUr;

    [ObservableProperty] private string _value = "";

    /// <summary>
    /// Trimming and upper-casing let " a " count as the code A, and they give the number text that
    /// validation and Entry use.
    /// </summary>
    public string Norm => (Value ?? "").Trim().ToUpperInvariant();
    public bool IsCode => Norm is "A" or "E" or "W";

    /// <summary>
    /// Up to three integer digits and an optional one or two decimals. There is no sign, so "-1"
    /// fails, and "12." fails too.
    /// </summary>
    private static readonly Regex Num = new(@"^[0-9]{1,3}(\.[0-9]{1,2})?$");

    /// <summary>
    /// A blank is never Bad. The parse runs only after the regex has matched, so it cannot throw.
    /// For example, with max 50, "55" matches the regex but exceeds 50, so it is Bad, while "7.25"
    /// passes.
    /// </summary>
    public bool Bad => Norm.Length > 0 && !IsCode
        && (!Num.IsMatch(Norm) || decimal.Parse(Norm, CultureInfo.InvariantCulture) > max);

    /// <summary>The status in words, so it is not shown by colour alone.</summary>
    public string Hint => Norm switch
    {
        "A" => L.Instance.Get("Absent"),
        "E" => L.Instance.Get("Exempt"),
        "W" => L.Instance.Get("Withheld"),
        "" => L.Instance.Get("Not entered"),
        _ => Bad ? L.Instance.Get("Check value") : "",
    };

    public string MarksLabel => L.T("Marks for :name", ("name", Name));

    /// <summary>
    /// A number is sent as the normalized text, not as a parsed decimal. Entry does not look at
    /// Bad, so SaveAsync refuses the save while any row is Bad.
    /// </summary>
    public MarkEntry Entry => Norm switch
    {
        "" => new MarkEntry(null, null),
        "A" => new MarkEntry("absent", null),
        "E" => new MarkEntry("exempt", null),
        "W" => new MarkEntry("withheld", null),
        _ => new MarkEntry("entered", Norm),
    };

    /// <summary>
    /// The generated setter raises a notification only for Value, so the computed properties that
    /// the view binds to are raised here before the owner is told.
    /// </summary>
    partial void OnValueChanged(string value)
    {
        OnPropertyChanged(nameof(Norm));
        OnPropertyChanged(nameof(Bad));
        OnPropertyChanged(nameof(Hint));
        changed();
    }
}

/// <summary>
/// The typing page.
/// </summary>
public sealed partial class MarksViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi api;

    public MarksViewModel(DraraRixApi api)
    {
        this.api = api;
    }

    public string Key => "exams";
    /// <summary>
    /// Read by LoadAsync and SaveAsync, so it must be set before either one runs.
    /// </summary>
    public string PaperId { get; set; } = "";

    [ObservableProperty] private MarksSheet? _sheet;
    [ObservableProperty] private int _lockVersion;
    [ObservableProperty] private string _status = "draft";
    [ObservableProperty] private bool _locked;
    [ObservableProperty] private bool _canCorrect;
    [ObservableProperty] private string _reason = "";
    [ObservableProperty] private bool _saving;
    [ObservableProperty] private string? _savedAt;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _stale;
    [ObservableProperty] private string? _flash;

    /// <summary>
    /// A "total" component adds no suffix. Any component other than "theory" is labelled Practical.
    /// </summary>
    public string Title => Sheet is { } s
        ? L.T("Marks · :section · :subject",
            ("section", s.Paper.ClassName + " " + s.Paper.SectionName),
            ("subject", s.Paper.Subject
                + (s.Paper.Component == "total" ? "" : " (" + L.Instance.Get(s.Paper.Component == "theory" ? "Theory" : "Practical") + ")")))
        : "Marks";

    public string Subtitle => Sheet is { } s
        ? s.Paper.Exam + " · "
            + L.T("out of :max · pass :pass", ("max", ExamFormat.Num(s.Paper.MaxMarks)), ("pass", ExamFormat.Num(s.Paper.PassMarks)))
            + " · " + (s.Paper.Teacher ?? L.Instance.Get("unassigned"))
        : "";

    public ObservableCollection<MarksRow> Rows { get; } = new();

    public string MaxText => Sheet is not null ? "/ " + ExamFormat.Num(Sheet.Paper.MaxMarks) : "";

    /// <summary>
    /// Counts only valid numbers. Codes, blanks and Bad rows are left out, matching the rows that
    /// Mean averages.
    /// </summary>
    public int EnteredCount => Rows.Count(r => !r.Bad && r.Norm.Length > 0 && !r.IsCode);
    public int AbsentCount => Rows.Count(r => r.Norm == "A");
    public int ExemptCount => Rows.Count(r => r.Norm == "E");
    public int WithheldCount => Rows.Count(r => r.Norm == "W");
    public int BlankCount => Rows.Count(r => r.Norm.Length == 0);
    public int BadCount => Rows.Count(r => r.Bad);

    public bool AnyBlank => BlankCount > 0;

    public string? Mean
    {
        get
        {
            // Returns null when there is no sheet or the maximum is zero, which avoids dividing by
            // zero, and also when no valid number has been entered. For example, with max 50 and
            // entries 40 and 30, the average is 35, which gives "70.0%".
            if (Sheet is null || Sheet.Paper.MaxMarks == 0) return null;
            var nums = Rows.Where(r => !r.Bad && r.Norm.Length > 0 && !r.IsCode)
                .Select(r => decimal.Parse(r.Norm, CultureInfo.InvariantCulture)).ToList();
            return nums.Count == 0 ? null
                : ((nums.Average() / Sheet.Paper.MaxMarks) * 100m).ToString("0.0", CultureInfo.InvariantCulture) + "%";
        }
    }

    public string MeanCount => "(" + EnteredCount.ToString(CultureInfo.InvariantCulture) + " " + L.Instance.Get("students") + ")";

    /// <summary>
    /// A locked sheet stays editable only for correction. CanSubmit does not check BadCount;
    /// SaveAsync does.
    /// </summary>
    public bool CanEdit => !Locked || CanCorrect;
    public bool CanSubmit => !Locked && !Saving && BlankCount == 0;
    public bool ShowReason => Locked && CanCorrect;

    public string SubmitTip => BlankCount > 0
        ? L.Instance.Get("Every student needs marks or A / E / W") : "";

    /// <summary>
    /// A sheet can be locked while its status is still "draft" if it was published before. That
    /// case reads as published.
    /// </summary>
    public string LockedText =>
        (Status == "draft" ? L.Instance.Get("Results are published.") : L.T("This paper is :status.", ("status", L.Instance.Get(Status))))
        + (CanCorrect ? " " + L.Instance.Get("You can correct marks with a reason; families see changes only after republishing.") : "");

    public string SavedText => SavedAt is null ? "" : L.Instance.Get("Saved") + " " + SavedAt;

    /// <summary>
    /// Runs on every row edit, including each row filled during a load or a paste.
    /// </summary>
    private void Recount()
    {
        foreach (var p in new[] { nameof(EnteredCount), nameof(AbsentCount), nameof(ExemptCount),
            nameof(WithheldCount), nameof(BlankCount), nameof(BadCount), nameof(AnyBlank), nameof(Mean),
            nameof(MeanCount), nameof(CanSubmit), nameof(SubmitTip) })
            OnPropertyChanged(p);
    }

    private void RefreshLock()
    {
        foreach (var p in new[] { nameof(CanEdit), nameof(CanSubmit), nameof(ShowReason), nameof(LockedText) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Title, Subtitle and MaxText are all computed from Sheet.
    /// </summary>
    partial void OnSheetChanged(MarksSheet? value)
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(MaxText));
    }

    /// <summary>
    /// Status, Locked and CanCorrect all feed the lock-dependent properties, so each one refreshes
    /// them.
    /// </summary>
    partial void OnStatusChanged(string value) => RefreshLock();

    partial void OnLockedChanged(bool value) => RefreshLock();

    partial void OnCanCorrectChanged(bool value) => RefreshLock();

    partial void OnSavingChanged(bool value) => OnPropertyChanged(nameof(CanSubmit));

    partial void OnSavedAtChanged(string? value) => OnPropertyChanged(nameof(SavedText));

    /// <summary>Loads the roster and any marks already in. Editing an in-progress paper
    /// from another device shows what is already saved rather than a blank sheet.</summary>
    public async Task LoadAsync()
    {
        Error = null;
        Stale = false;
        try
        {
            // Rows are cleared only after the fetch succeeds, so a failed load leaves the old rows
            // and shows Error.
            var s = await api.MarksSheetAsync(PaperId);
            var max = s.Paper.MaxMarks;
            Rows.Clear();
            foreach (var st in s.Students)
            {
                var row = new MarksRow(st, max, Recount);
                // Students with no saved mark stay blank. An "entered" mark with no obtained value
                // shows "0", and an unknown status shows blank.
                if (s.Marks.TryGetValue(st.Id, out var m))
                    row.Value = m.Status switch
                    {
                        "entered" => m.Obtained is { } obtained ? ExamFormat.Num(obtained) : "0",
                        "absent" => "A",
                        "exempt" => "E",
                        "withheld" => "W",
                        _ => "",
                    };
                Rows.Add(row);
            }
            LockVersion = s.Paper.LockVersion;
            Status = s.Paper.Status;
            CanCorrect = s.CanCorrect;
            // The sheet is locked once it has left draft or was published at least once.
            Locked = s.Paper.Status != "draft" || s.Paper.PublishedVersion > 0;
            Reason = "";
            SavedAt = null;
            // Sheet is assigned last, so the title properties are raised only after the rows and
            // lock state are in place.
            Sheet = s;
            Recount();
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    /// <summary>
    /// Saves to the server. The lock version travels with it; a second device saving in
    /// between comes back as stale and the sheet is flagged for reloading.
    /// </summary>
    public async Task<bool> SaveAsync(bool submit)
    {
        // Guards against a second save starting while one is in progress, and against saving
        // before any load has run.
        if (Saving || Sheet is null) return false;
        if (BadCount > 0)
        {
            Error = L.Instance.Get("Fix the highlighted marks first (0 to :max, or A / E / W).")
                .Replace(":max", ExamFormat.Num(Sheet.Paper.MaxMarks));
            return false;
        }
        Saving = true;
        Error = null;
        Flash = null;
        try
        {
            // Every row is sent, blanks included. The reason is sent only if it is non-blank after
            // trimming; otherwise null is sent.
            var saved = await api.SaveMarksAsync(PaperId, LockVersion,
                Rows.ToDictionary(r => r.Id, r => r.Entry),
                Reason.Trim() is { Length: > 0 } r ? r : null, submit);
            // Adopting the returned lock version keeps this page's next save from conflicting with
            // its own earlier one.
            LockVersion = saved.LockVersion;
            Status = saved.Status;
            SavedAt = saved.SavedAt;
            // A draft save leaves Locked unchanged; only a successful submit locks the page here.
            if (submit)
            {
                Flash = L.Instance.Get("Marks submitted for approval.");
                Locked = true;
            }
            return true;
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
            // Only the "stale_marks" code sets Stale. Any other error clears it, since the sheet
            // itself is still current.
            Stale = ex.Code == "stale_marks";
            return false;
        }
        finally { Saving = false; }
    }

    /// <summary>
    /// The toolkit generates a command from this method; the bool result from SaveAsync is not used
    /// by it.
    /// </summary>
    [RelayCommand]
    private Task SaveDraftAsync() => SaveAsync(false);

    [RelayCommand]
    private Task SubmitAsync() => SaveAsync(true);

    [RelayCommand]
    private Task ReloadAsync() => LoadAsync();

    /// <summary>
    /// Spreadsheet paste: one line per student, marks running down the roll list.
    /// Trailing tabs are other columns (ignored), and a paste of one number still fills
    /// one cell rather than the whole class.
    /// </summary>
    public bool Paste(MarksRow from, string text)
    {
        // Splitting on '\n' and trimming '\r' handles both LF and CRLF line endings.
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        // Blank lines inside the paste stay as empty cells; only trailing blank lines are dropped.
        // Fewer than two lines returns false, so a single value pastes as an ordinary
        // one-cell edit. Lines past the last row are dropped; filling starts at the row pasted
        // into, not at the top.
        if (lines.Count < 2) return false;
        var start = Rows.IndexOf(from);
        for (var i = 0; i < lines.Count && start + i < Rows.Count; i++)
            Rows[start + i].Value = lines[i].Split('\t')[0].Trim();
        return true;
    }
}
