using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using L = DraraRix.Desktop.Support.L;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// A class's register: its students and their attendance. The same view marks
/// attendance and reads the register; whether it can be changed is decided by the
/// server, not by which screen this is.
/// </summary>
public sealed partial class RegisterViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api = null!;
    private readonly IServiceProvider _services = null!;

    /// <summary>
    /// One period's register for a period entry, a day's register for a section. The
    /// route supplies both pick styles, so which one is set decides which to load.
    /// </summary>
    public string? EntryId { get; set; }

    public string? SectionId { get; set; }

    /// <summary>The day whose register is loaded.</summary>
    public DateOnly Date { get; set; }

    [ObservableProperty] private RegisterSheet? _sheet;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private string _reason = "";
    [ObservableProperty] private bool _busy;

    public ObservableCollection<RegisterStudentRow> Rows { get; } = [];

    public RegisterViewModel(DraraRixApi api, IServiceProvider services)
    {
        _api = api;
        _services = services;
        Date = DateOnly.FromDateTime(AttendanceFormat.Now);
    }

    public string Key => "today";

    /// <summary>The class, section and group once the register has loaded.</summary>
    public string Title => Sheet?.Info is { } info
        ? L.Instance.Get("Attendance") + " · " + (info.ClassName + " " + info.SectionName).Trim()
             + (info.GroupKey is { Length: > 0 } numbers ? $" · {numbers}" : "")
        : "Attendance register";

    public string Subtitle =>
        Sheet?.Info is { } info
        ? L.Instance.Get(info.Subject)
            + (info.PeriodNo is { } n ? $" · {L.T("Period :n", ("n", n))}" : "")
            + " · " + AttendanceFormat.Date(Sheet.Date).ToString("ddd dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)
            + (info.Room is { Length: > 0 } room ? $" · {room}" : "")
        : "";

    /// <summary>
    /// Only a submitted register is locked; any other status, such as a draft, stays open for
    /// marking.
    /// </summary>
    public bool Locked => Sheet?.Register.Status == "submitted";

    public bool Open => Sheet is not null && !Locked;

    /// <summary>Whether a correction is applied at once rather than requested.</summary>
    public bool CanCorrect => Sheet?.CanCorrect ?? false;

    /// <summary>The day comes from the period registers, so there is nothing here to change.</summary>
    public bool ReadOnly => Sheet?.ReadOnly ?? false;

    /// <summary>A submitted register that can still be corrected.</summary>
    public bool Correctable => Locked && !ReadOnly;

    /// <summary>When and what happens next to a register handed in already.</summary>
    public string SubmittedText
    {
        get
        {
            if (ReadOnly)
            {
                return L.Instance.Get("Worked out from today’s period registers: present in the first period → present; came in a later period → late; absent in every period → absent. To change a mark, correct the period’s register.");
            }
            var at = Sheet?.Register.SubmittedAt is { } when
                ? AttendanceFormat.InKarachi(when).ToString("hh:mm tt", System.Globalization.CultureInfo.InvariantCulture)
                : "";
            // The time is wrapped in directional isolates so it keeps its order inside
            // right-to-left text.
            return L.T("Submitted :time.", ("time", "\u2066" + at + "\u2069")) + " "
                 + L.Instance.Get(CanCorrect
                     ? "Change any mark and give a reason — the correction is applied and kept in the history."
                     : "To change a mark, change it below and give a reason — the principal approves the correction.");
        }
    }

    /// <summary>What the button to change a submitted register does, which depends on role.</summary>
    public string CorrectText => L.Instance.Get(CanCorrect ? "Apply correction" : "Request correction");

    private int Count(string? m) => Rows.Count(r => r.Mark == m);

    /// <summary>How many students have no mark yet; submitting waits until there are none.</summary>
    public int Unmarked => Count(null);

    public string CountsText =>
        $"{Count("present")} {L.Instance.Get("present")} · {Count("absent")} {L.Instance.Get("absent")} · {Count("late")} {L.Instance.Get("late")} · {Count("leave")} {L.Instance.Get("leave")}";

    public string UnmarkedText => Unmarked > 0 ? $" · {Unmarked} {L.Instance.Get("not marked")}" : "";

    public bool CanSubmit => Open && Unmarked == 0 && !Busy;

    public string SubmitTip => Unmarked > 0 ? L.Instance.Get("Mark every student first") : "";

    /// <summary>
    /// The reason must be at least five characters after trimming; for example, "  late " counts as
    /// four and is refused.
    /// </summary>
    public bool CanSendCorrection => Locked && Reason.Trim().Length >= 5 && !Busy;

    public bool Empty => Sheet is not null && Rows.Count == 0;

    partial void OnSheetChanged(RegisterSheet? value)
    {
        // These all read Sheet, so they are raised together whenever a new register arrives.
        foreach (var p in new[] { nameof(Title), nameof(Subtitle), nameof(Locked), nameof(ReadOnly), nameof(Correctable), nameof(Open), nameof(CanCorrect), nameof(SubmittedText), nameof(CorrectText), nameof(Empty) })
            OnPropertyChanged(p);
    }

    partial void OnReasonChanged(string value) => OnPropertyChanged(nameof(CanSendCorrection));

    partial void OnBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanSubmit));
        OnPropertyChanged(nameof(CanSendCorrection));
    }

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            // A period entry wins when both are set; with neither, an empty section id is sent and
            // the server decides what comes back.
            var sheet = EntryId is { } entry
                ? await _api.PeriodRegisterAsync(entry, Date)
                : await _api.DailyRegisterAsync(SectionId ?? "", Date);
            // Rows are rebuilt before Sheet is set, so the properties raised by OnSheetChanged,
            // such as Empty, already see the new rows.
            Rows.Clear();
            foreach (var student in sheet.Students)
                Rows.Add(new RegisterStudentRow(student, sheet.Marks.GetValueOrDefault(student.Id),
                    Recount, sheet.ReadOnly));
            Sheet = sheet;
            // Rows raise Recount themselves only when a mark changes, so the totals are raised
            // once here after a load.
            Recount();
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
    }

    private void Recount()
    {
        foreach (var p in new[] { nameof(Unmarked), nameof(CountsText), nameof(UnmarkedText), nameof(CanSubmit), nameof(SubmitTip), nameof(Empty) })
            OnPropertyChanged(p);
    }

    [RelayCommand]
    private void AllPresent()
    {
        // Read-only day registers are worked out from the period registers, so bulk marking is
        // ignored here.
        if (ReadOnly) return;
        foreach (var row in Rows)
            row.Mark = "present";
    }

    /// <summary>
    /// Unmarked students are left out, so a draft can be saved part-filled.
    /// </summary>
    private Dictionary<string, string> Marks() => Rows.Where(r => r.Mark is not null).ToDictionary(r => r.Id, r => r.Mark!);

    /// <summary>Saved without submitting, so it can be finished later.</summary>
    [RelayCommand]
    private Task SaveDraftAsync() => SaveAsync(submit: false);

    /// <summary>Locks the register. Every student needs a mark first.</summary>
    [RelayCommand]
    private Task SubmitAsync() => SaveAsync(submit: true);

    private async Task SaveAsync(bool submit)
    {
        // Busy guards against a second save starting while the first is still awaiting the server.
        if (Sheet is null || Busy) return;
        Busy = true;
        Error = null;
        try
        {
            var saved = await _api.SaveRegisterAsync(Sheet.Register.Id, Marks(), submit);
            var message = L.Error(saved.Message, saved.Template, saved.Args);
            // The shell is resolved here rather than injected, so it is looked up when a save
            // finishes.
            var shell = _services.GetRequiredService<ShellViewModel>();
            // After saving, the page is left, going back when there is history and opening the
            // teacher's day otherwise.
            if (shell.CanGoBack)
                await shell.BackCommand.ExecuteAsync(null);
            else
                await shell.OpenAsync("today");
            // The message goes to the page now shown when it is the teacher's day; otherwise it
            // stays on this page.
            if (shell.Page is TeacherDayViewModel day) day.Status = message;
            else Status = message;
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Sends the marks that differ from what was recorded, with a reason; a teacher's
    /// waits for the principal, the others are applied at once.
    /// </summary>
    [RelayCommand]
    private async Task CorrectAsync()
    {
        if (Sheet is null || Busy) return;
        Busy = true;
        Error = null;
        try
        {
            var marks = Rows
                .Where(r => r.Mark is not null && r.Mark != r.Original)
                .ToDictionary(r => r.Id, r => r.Mark!);
            var sent = await _api.RequestCorrectionAsync(Sheet.Register.Id, marks, Reason.Trim());
            // The reason is cleared before reloading so it does not carry over to another
            // correction.
            Reason = "";
            await LoadAsync();
            // Status is set after LoadAsync because the reload clears Error but leaves Status
            // alone.
            Status = L.Error(sent.Message, sent.Template, sent.Args);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

}
