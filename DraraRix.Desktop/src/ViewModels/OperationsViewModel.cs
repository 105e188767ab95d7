using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One bed in the hostel screen's room sheet — free, or holding a boarder.</summary>
public sealed partial class HostelBedItem : ObservableObject
{
    /// <summary>
    /// Bed numbers run from 1, as handed out by the room card.
    /// </summary>
    private readonly int no;
    private readonly HostelStay? stay;

    [ObservableProperty] private bool _confirming;

    public HostelBedItem(int no, HostelStay? x)
    {
        this.no = no;
        stay = x;
    }

    /// <summary>Which bed it is — "4", always in English digits.</summary>
    public string No => no.ToString(SvcText.En);

    /// <summary>The boarder in it — null on a free bed.</summary>
    public HostelStay? X => stay;

    /// <summary>
    /// Taken means a stay is attached, even when that boarder is out on a pass.
    /// </summary>
    public bool Taken => stay is not null;

    public string Name => stay?.FullName ?? "";

    /// <summary>"EDU-2025-0317 · Class 8 - A".</summary>
    public string Meta => stay is not null ? $"{stay.AdmissionNo} · {stay.Section}" : "";

    /// <summary>
    /// Null rather than empty when the boarder is in, so the " · out until" suffix only appears for
    /// a boarder currently out.
    /// </summary>
    public string? OutUntil => stay?.OutUntil is { } t ? " · " + L.T("out until :time", ("time", SvcText.When(t, "ddd d MMM, h:mm tt"))) : null;

    /// <summary>Can be marked out — a boarder already out can't be out again.</summary>
    public bool CanPass => stay is { OutUntil: null };

    /// <summary>"Free".</summary>
    public string FreeText => L.Instance.IsUrdu ? L.Instance.Get("Free bed") : "Free";

    /// <summary>OK to free it? — on the bed's own two-step row.</summary>
    public string Ask => stay is not null
        ? L.T(":name leaves the hostel today? The boarding fee stops from next month.", ("name", stay.FullName))
        : "";
}

/// <summary>A hostel room with its beds laid out — a free bed shows nothing, a taken bed who's in it.</summary>
public sealed class HostelRoomCard
{
    private readonly HostelRoom room;

    /// <summary>
    /// Beds are built once here, so a later change to the room's stays is not reflected until a new
    /// card is made.
    /// </summary>
    public HostelRoomCard(HostelRoom r)
    {
        room = r;
        // One card per bed number 1..room.Beds; a stay whose BedNo is outside that range gets no
        // card, and if two stays share a bed number only the first is shown.
        Beds = Enumerable.Range(1, room.Beds)
            .Select(b => new HostelBedItem(b, room.Stays.FirstOrDefault(s => s.BedNo == b))).ToList();
    }

    /// <summary>The row itself — what Edit opens and Free works on.</summary>
    public HostelRoom R => room;

    /// <summary>Gender in words — "Boys" or "Girls" (Urdu: the pack's own).</summary>
    public string GenderText => L.Instance.Get(room.Gender == "girls" ? "Girls" : "Boys");

    /// <summary>
    /// Any gender value other than "girls" counts as boys here and in GenderText.
    /// </summary>
    public bool Girls => room.Gender == "girls";

    public IReadOnlyList<HostelBedItem> Beds { get; }

    /// <summary>"Rs. 3,000 a month · 4 of 6 beds".</summary>
    public string Footer => L.T(":fee a month · :n of :beds beds",
        ("fee", SvcText.Rs(room.MonthlyFee)), ("n", room.Stays.Count), ("beds", room.Beds));
}

/// <summary>A boarder out of the hostel today — for the gate, when the family comes to take them.</summary>
public sealed class HostelPassItem
{
    private readonly HostelOutpass pass;

    /// <summary>
    /// The pass is kept as given; Open, Late and When read its fields each time they are asked.
    /// </summary>
    public HostelPassItem(HostelOutpass o)
    {
        pass = o;
    }

    /// <summary>The pass itself — what BACK works on.</summary>
    public HostelOutpass O => pass;

    /// <summary>Still out — the only ones the gate is asked about.</summary>
    public bool Open => pass.BackAt is null;

    /// <summary>"with :name · the reason for the pass".</summary>
    public string With => L.T("with :name", ("name", pass.TakenBy)) + " · " + pass.Reason;

    /// <summary>"due back Sat 12 Jul, 8:00 PM", "late — was due …", or "back Sat 12 Jul, 10:12 PM".</summary>
    public string When => L.T(pass.BackAt is not null ? "back :time" : pass.Overdue ? "late — was due :time" : "due back :time",
        ("time", SvcText.When(pass.BackAt ?? pass.DueBackAt, "ddd d MMM, h:mm tt")));

    /// <summary>Past due without being marked back — the gate should ask where they are.</summary>
    public bool Late => pass.Overdue && pass.BackAt is null;

    /// <summary>"Back".</summary>
    public string BackText => L.Instance.IsUrdu ? L.Instance.Get("Mark back") : "Back";
}

/// <summary>
/// A pre-registration row on the Hostel screen, with the room, bed and start date
/// it is to be reserved with.
/// </summary>
public sealed partial class HostelCandidateItem : ObservableObject
{
    private readonly HostelCandidate candidate;

    /// <summary>
    /// These are observable so the row's reserve form can bind and edit them.
    /// </summary>
    [ObservableProperty] private bool _open;
    [ObservableProperty] private SvcOption? _room;
    [ObservableProperty] private string _bed;
    [ObservableProperty] private DateTime? _startsOn;

    public HostelCandidateItem(HostelCandidate c, IReadOnlyList<SvcOption> rooms)
    {
        candidate = c;
        Rooms = rooms;
        // Starts on the first room offered; with no rooms offered it stays null.
        _room = rooms.FirstOrDefault();
        // The bed starts blank and must be chosen before reserving.
        _bed = "";
        // The start date defaults to today.
        _startsOn = SvcText.Today;
    }

    /// <summary>The candidate row itself — what RESERVE works on.</summary>
    public HostelCandidate C => candidate;

    /// <summary>The rooms offered to this candidate.</summary>
    public IReadOnlyList<SvcOption> Rooms { get; }
}
