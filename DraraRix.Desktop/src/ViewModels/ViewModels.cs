/*
 * Wraps client inquiry data and permission toggles as display-ready view-model items, keeping API
 * keys unchanged and resolving user-facing text through L each time a property is read.
 * InquiryRowItem formats one list row into display strings and tone flags, using maps that turn
 * raw source and status codes into i18n keys.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>ตัวเลือกใน picker (Key ฝั่ง API ไม่เปลี่ยน) — Text ผ่าน <see cref="L"/></summary>
public sealed record SvcOption(string Key, string Label) { public string Text => L.Instance.Get(Label); public override string ToString() => Text; }

/// <summary>แถว inquiry พร้อมข้อความ</summary>
public sealed class InquiryRowItem
{
    public InquiryRowItem(InquiryListRow r, IReadOnlyDictionary<string, string> sources, IReadOnlyDictionary<string, string> statuses)
    { R = r; _sources = sources; _statuses = statuses; }
    private readonly IReadOnlyDictionary<string, string> _sources, _statuses;
    public InquiryListRow R { get; }
    public string Id => R.Id;
    /// <summary>
    /// The class part is appended only when ClassName is non-empty, with its name substituted into
    /// the translated "for :class" text.
    /// </summary>
    public string Meta => R.Number + (string.IsNullOrEmpty(R.ClassName) ? "" : " · " + L.T("for :class", ("class", R.ClassName)));
    public string PhoneLine => R.PhoneDisplay + (string.IsNullOrEmpty(R.Area) ? "" : " · " + R.Area);
    /// <summary>
    /// A source code missing from the map falls back to the raw code, which is then looked up in L
    /// as a key.
    /// </summary>
    public string SourceText => L.Instance.Get(_sources.GetValueOrDefault(R.Source, R.Source));
    public string StatusText => L.Instance.Get(_statuses.GetValueOrDefault(R.Status, R.Status));
    public string Status => R.Status;
    /// <summary>
    /// Yields null for any status other than "lost", even when the row carries a reason.
    /// </summary>
    public string? LostReason => R.Status == "lost" ? R.LostReason : null;
    public bool HasFollowUp => !string.IsNullOrEmpty(R.FollowUpOn);
    /// <summary>
    /// DueToday takes priority; otherwise the follow-up date is formatted with the "ddd d MMM"
    /// pattern.
    /// </summary>
    public string FollowUpText => R.DueToday ? L.Instance.Get("Today") : SvcText.DayText(R.FollowUpOn, "ddd d MMM");
    /// <summary>
    /// Overdue outranks DueToday, and a row with neither flag gets an empty tone.
    /// </summary>
    public string FollowTone => R.Overdue ? "overdue" : R.DueToday ? "today" : "";
    public bool Overdue => R.Overdue;
}

/// <summary>ขั้น pipeline พร้อมจำนวน</summary>
public sealed record InquiryStage(string Key, string Text, int Count, bool Selected);

/// <summary>แถว panel "แหล่งที่มา → เข้าเรียน"</summary>
public sealed record InquirySourceItem(string Source, int Total, int Admitted, string Rate);

/// <summary>แถว panel "เหตุผลหาย" — Count = จำนวนที่ตั้งเหตุผลนี้</summary>
public sealed record InquiryReasonItem(string Reason, int Count);

/// <summary>ช่อง timeline "ถึงเข้าเรียน" — Text = ข้อความในช่อง, State = สถานะของช่อง</summary>
public sealed record InquiryTrackCell(string Text, string State);

/// <summary>แถว timeline</summary>
public sealed record InquiryEventItem(string Icon, string Body, string Meta);

/// <summary>แถว detail-panel — <see cref="Key"/> = คีย์ i18n, <see cref="Value"/> = ค่าที่แสดง;
/// <see cref="Label"/> = คำแปลของ Key</summary>
public sealed record InquiryDetailLine(string Key, string Value) { public string Label => L.Instance.Get(Key); }

/// <summary>สิทธิ์ใน modal บทบาท — toggle ได้ทีละรายการ</summary>
public sealed partial class InquiryRight : ObservableObject
{
    private string _label;
    public InquiryRight(string key, string label, bool on) { _label = label; Key = key; _on = on; }
    public string Key { get; }
    /// <summary>
    /// Translated on every read, so it follows the current language rather than a cached string.
    /// </summary>
    public string Text => L.Instance.Get(_label);
    /// <summary>
    /// The toolkit generates an observable On property from this field, raising change
    /// notifications when toggled.
    /// </summary>
    [ObservableProperty] private bool _on;
}
