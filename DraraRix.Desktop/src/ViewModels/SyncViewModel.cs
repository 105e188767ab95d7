/*
 * Display wrappers for the support and sync screens. Each type takes one record from the client
 * layer and exposes ready-to-bind strings, tones, brushes and commands. Any work that needs the
 * wider screen, such as picking a category, opening an attachment or dismissing a notice, goes
 * back through a delegate passed in by the owner. Commands are built on first read and then
 * reused.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Update;
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;

namespace DraraRix.Desktop.ViewModels;

/// <summary>Support → Helplines — framed cards.</summary>
public sealed record ContactLine(string Icon, string Text);

public sealed partial class CategoryChoice(string key, string label, Action<string> pick) : ObservableObject
{
    public string Key { get; } = key;
    public string Label { get; } = label;

    [ObservableProperty] private bool _selected;

    /// <summary>
    /// This runs only after Selected actually changes, and it reports only selection. Clearing a
    /// choice never calls pick, so the owner must clear the other choices itself.
    /// </summary>
    partial void OnSelectedChanged(bool value)
    {
        if (value) pick(Key);
    }
}

public sealed class SupportTicketItem(SupportTicket t, IReadOnlyList<SupportCategory> categories)
{
    public SupportTicket T { get; } = t;
    /// <summary>
    /// Any status other than "answered" or "resolved", including an unknown or misspelled one,
    /// falls back to the info tone and the waiting label.
    /// </summary>
    public static (string Tone, string Label) Look(string status) => status switch
    {
        "answered" => ("warning", "Fenrelia replied"),
        "resolved" => ("success", "Resolved"),
        _ => ("info", "Waiting for Fenrelia"),
    };
    /// <summary>
    /// Invariant culture keeps the ticket number in plain Latin digits whatever the UI culture,
    /// e.g. 42 gives "#42 · Subject".
    /// </summary>
    public string Title => $"#{T.Number.ToString(CultureInfo.InvariantCulture)} · {T.Subject}";

    /// <summary>
    /// The singular text is used only when the count is exactly 1. Zero and every other count take
    /// the plural.
    /// </summary>
    public string Line => $"{SupportViewModel.CategoryText(T.Category, categories)} · {T.Opener} · {(T.Messages == 1 ? L.T(":n message", ("n", T.Messages)) : L.T(":n messages", ("n", T.Messages)))} · {AttendanceFormat.Ago(T.LastMessageAt)}";
    public bool Urgent => T.Priority == "urgent";
    public string Tone => Look(T.Status).Tone;
    public string StatusText => L.Instance.Get(Look(T.Status).Label);
    public string Icon => T.Status == "resolved" ? "check-circle" : "chat-centered-text";
}

public sealed class SupportMessageItem(SupportMessage m, Func<SupportMessageItem, Task> open)
{
    public SupportMessage M { get; } = m;
    public bool Fenrelia => M.AuthorKind == "platform";
    /// <summary>
    /// This takes the first character of up to two space-separated words, e.g. "Ab Cd Ef" gives
    /// "AC". A null author gives "?".
    /// </summary>
    public string Initials => Fenrelia ? "IB" : string.Concat((M.Author ?? "?").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => w[..1]).Take(2));
    public string Author => Fenrelia ? $"{M.Author ?? "Fenrelia"} · Fenrelia" : M.Author ?? "";
    /// <summary>
    /// The pattern leaves out the AM/PM marker, which AmPm supplies instead. The whole string is
    /// wrapped in AutoDirection.Ltr.
    /// </summary>
    public string When => AutoDirection.Ltr(AttendanceFormat.InKarachi(M.CreatedAt).ToString("d MMM, h:mm ", CultureInfo.InvariantCulture) + SupportViewModel.AmPm(M.CreatedAt));

    private IAsyncRelayCommand? _attachment;
    /// <summary>
    /// The command is created on first access and cached, so bindings reuse one instance per
    /// message.
    /// </summary>
    public IAsyncRelayCommand Attachment => _attachment ??= new AsyncRelayCommand(() => open(this));
}

/// <summary>Support → Announcements — Fenrelia notices that land in the agency.</summary>
public sealed class AnnouncementItem(Announcement a, Func<AnnouncementItem, Task> dismiss)
{
    public Announcement A { get; } = a;

    private static System.Windows.Media.SolidColorBrush Brush(string hex) =>
        (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;

    /// <summary>Read straight off the notice's level.</summary>
    public System.Windows.Media.Brush Background => Brush(A.Level switch { "success" => "#EEFBFA", "warning" => "#FFFBEB", _ => "#F2F6FA" });
    public System.Windows.Media.Brush Border => Brush(A.Level switch { "success" => "#96F7E4", "warning" => "#FDE68A", _ => "#C2D6E8" });
    public System.Windows.Media.Brush Foreground => Brush(A.Level switch { "success" => "#134E4A", "warning" => "#78350F", _ => "#0E2A47" });

    public string Icon => A.Level switch { "warning" => "warning", "success" => "confetti", _ => "megaphone" };

    /// <summary>
    /// This is empty when there is no URL. When the label is null or empty, the localised "Learn
    /// more" is used instead.
    /// </summary>
    public string LinkText => A.LinkUrl is { } _ ? (string.IsNullOrEmpty(A.LinkLabel) ? L.Instance.Get("Learn more") : A.LinkLabel) : "";

    private IAsyncRelayCommand? _dismiss;
    public IAsyncRelayCommand DismissCommand => _dismiss ??= new AsyncRelayCommand(() => dismiss(this));

    /// <summary>http(s) only — a notice names a web address, never a program to run.</summary>
    private IRelayCommand? _link;
    public IRelayCommand OpenLinkCommand => _link ??= new RelayCommand(() =>
    {
        if (A.LinkUrl is { } u && (u.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
            try { Process.Start(new ProcessStartInfo(u) { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { }
    });
}

/// <summary>Support → What isn't syncing — the events the queue already keeps.</summary>
public sealed class SyncFailedItem(SyncFailedEvent f)
{
    public SyncFailedEvent F { get; } = f;
    /// <summary>
    /// This uses a fixed +05:00 offset with a 12-hour clock, e.g. 19:30 UTC shows as 12:30 AM on
    /// the next day.
    /// </summary>
    public string When => F.OccurredAt.ToOffset(TimeSpan.FromHours(5)).ToString("dd/MM/yyyy hh:mm tt", CultureInfo.InvariantCulture);
    public string Record => F.AggregateType.Replace('_', ' ');
    /// <summary>
    /// Ids longer than eight characters are cut to their first eight, and shorter ones are shown
    /// whole.
    /// </summary>
    public string Id => F.AggregateId.Length <= 8 ? F.AggregateId : F.AggregateId[..8];
    /// <summary>
    /// Errors over 140 characters are cut to 140 plus an ellipsis. A null error becomes an empty
    /// string.
    /// </summary>
    public string Problem => F.LastError is { Length: > 140 } e ? e[..140] + "…" : F.LastError ?? "";
}

/// <summary>Support → What isn't syncing → Waiting to leave, grouped: label, count, nothing else.</summary>
public sealed record SyncPendingRow(string Type, int Count)
{
    public string Label => Type.Replace('_', ' ');
    /// <summary>
    /// The "#,0" pattern groups thousands, e.g. 12345 gives "12,345".
    /// </summary>
    public string CountText => Count.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Support → What isn't syncing → Conflicts: what this copy has, what the online one has, for anyone who finds a conflict to explain.</summary>
public sealed class SyncConflictItem(SyncConflict c)
{
    public SyncConflict C { get; } = c;
    public string Record => C.Record;
    public string Table => L.Instance.Get(C.Table.Replace('_', ' '));
    public string When => C.CreatedAt;
    /// <summary>
    /// This builds one line per conflicting field. The field name is title-cased after underscores
    /// become spaces, e.g. "due_date" gives "Due Date". A missing or null value on either side
    /// shows as "—".
    /// </summary>
    public IReadOnlyList<string> Lines => C.Fields.Select(f => L.T(":field — here: :here · online: :online",
        ("field", L.Instance.Get(System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(f.Replace('_', ' '))!)),
        ("here", C.Local.GetValueOrDefault(f) ?? "—"),
        ("online", C.Cloud.GetValueOrDefault(f) ?? "—"))).ToList();
}
