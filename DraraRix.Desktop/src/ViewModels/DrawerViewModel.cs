using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One rupee denomination with the count the clerk found in the drawer.</summary>
public sealed partial class Denomination(int value) : ObservableObject
{
    /// <summary>The denomination in rupees.</summary>
    public int Value { get; } = value;

    /// <summary>The label: "Rs 5,000".</summary>
    public string Label => "Rs " + Value.ToString("#,0", CultureInfo.InvariantCulture);

    /// <summary>How many of this note are in the drawer.</summary>
    [ObservableProperty]
    private string _count = "";

    /// <summary>The pieces the clerk counted, 0 when this line is left empty.</summary>
    public int Pieces => int.TryParse(Count, out int n) && n > 0 ? n : 0;
}

/// <summary>
/// Opens a cash drawer with an opening float and closes it at the end of the stint
/// with the cash actually counted in hand, measured against the expected cash.
/// </summary>
public sealed partial class DrawerViewModel(DraraRixApi api) : ObservableObject, IPage
{
    /// <summary>Loads the open drawer, the last close and who the drawer can be handed to.</summary>
    public async Task LoadAsync()
    {
        // The notes the clerk counted in, and the total those notes make — recounted on
        // the screen the moment a note count changes.
        foreach (Denomination denomination in Denominations)
        {
            denomination.PropertyChanged += delegate
            {
                // CountedFromNotes is computed from the notes, not stored, so nothing else tells
                // the view it changed.
                OnPropertyChanged(nameof(CountedFromNotes));

                // Counting notes fills the counted box in.
                if (CountedFromNotes > 0)
                {
                    // Counted is only overwritten while the notes make a positive total, so
                    // emptying every note line keeps whatever was typed by hand. Writing Counted
                    // also refreshes DifferenceText and Balanced. Example: 2 × 5000 + 3 × 100
                    // gives "10300", with no separators, which the decimal parse in CloseAsync
                    // reads back unchanged.
                    Counted = CountedFromNotes.ToString("0", CultureInfo.InvariantCulture);
                }
            };
        }

        try
        {
            Drawer? open = await api.DrawerAsync();
            // The drawer is set before the closing details are fetched, so if the second call
            // fails the open drawer still shows, beside the error.
            Drawer = open;

            DrawerClosing closing = await api.DrawerClosingAsync();
            Closed = closing.Last;

            // The list is rebuilt on every load so that repeat loads do not duplicate the people.
            Handover.Clear();
            // The blank-Id entry stands for keeping the drawer. CloseAsync sends no handover for
            // it.
            Handover.Add(new Choice("", L.Instance.Get("— keep with me —"), null));
            foreach (Choice person in closing.Handover)
            {
                Handover.Add(person);
            }
            // Each load resets the pick to the keep-with-me entry.
            HandTo = Handover[0];
        }
        catch (ApiException exception)
        {
            Error = ApiErrorText.Text(exception);
        }
    }

    /// <summary>The cash-handling roles the close can be handed to.</summary>
    public ObservableCollection<Choice> Handover { get; } = [];

    /// <summary>Whether the count in hand is above, below, or exactly the expected cash.</summary>
    public string DifferenceText
    {
        get
        {
            // A missing drawer or an empty or unparsable count shows no comparison at all.
            if (Drawer == null || !decimal.TryParse(Counted, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal counted))
            {
                return "";
            }

            decimal difference = counted - Drawer.Expected;
            // The sign is dropped because the wording carries the direction. Example: -1234.5
            // gives "1,234.5" under "Short by".
            string amount = Math.Abs(difference).ToString("#,0.##", CultureInfo.InvariantCulture);

            return difference == 0 ? L.Instance.Get("Balanced with the expected cash")
                : difference > 0 ? L.T("Over by Rs :amount", ("amount", amount))
                : L.T("Short by Rs :amount", ("amount", amount));
        }
    }

    /// <summary>Whether the count in hand matches the expected cash exactly.</summary>
    public bool Balanced
    {
        get
        {
            return Drawer != null
                && decimal.TryParse(Counted, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal counted)
                && counted == Drawer.Expected;
        }
    }

    /// <summary>The last close, for the idle screen: "Last closed … balanced" or "… short Rs 200".</summary>
    public string LastText
    {
        get
        {
            if (Closed?.ClosedAt is not { } closedAt)
            {
                return "";
            }

            // A close with no recorded difference reads as balanced.
            decimal difference = Closed.Difference ?? 0;
            string balance = difference == 0 ? L.Instance.Get("balanced")
                : difference > 0 ? L.T("over :amount", ("amount", Pkr.Format(Math.Abs(difference))))
                : L.T("short :amount", ("amount", Pkr.Format(Math.Abs(difference))));

            string text = L.T(
                "Last closed :time: expected :expected, counted :counted,",
                ("time", closedAt.ToOffset(TimeSpan.FromHours(5)).ToString("dd MMM yyyy hh:mm tt", L.Instance.Culture)),
                ("expected", Pkr.Format(Closed.Expected)),
                ("counted", Pkr.Format(Closed.Counted.GetValueOrDefault()))) + " " + balance;

            string? handedTo = Closed.HandedOverTo;
            return text + (handedTo != null ? L.T(", handed to :name", ("name", handedTo)) : "") + ".";
        }
    }

    /// <summary>The notes and coins the clerk counted, in display order.</summary>
    public ObservableCollection<Denomination> Denominations { get; } =
        new(new[] { 5000, 1000, 500, 100, 50, 20, 10, 5, 2, 1 }.Select(v => new Denomination(v)));

    /// <summary>The rupees the counted notes make.</summary>
    public decimal CountedFromNotes => Denominations.Sum(d => (decimal)d.Value * d.Pieces);

    /// <summary>"Not in the drawer: Card, EasyPaisa" — so the cash count is not mistaken for the day's takings.</summary>
    public string NonCashText
    {
        get
        {
            if (Drawer == null || Drawer.NonCash.Count == 0)
            {
                return "";
            }

            string list = string.Join(
                ", ",
                Drawer.NonCash.Select(n => $"{L.Instance.Get(n.Method)} {Pkr.Format(n.Net)} ({n.Entries})"));

            return L.T("Not in the drawer: :list", ("list", list));
        }
    }

    /// <summary>When the drawer was opened, shown above the form.</summary>
    public string OpenedText => Drawer != null
        ? L.T("Opened :time", ("time", Drawer.OpenedAt.ToOffset(TimeSpan.FromHours(5)).ToString("hh:mm tt", CultureInfo.InvariantCulture)))
        : "";

    /// <summary>Whether the open form shows instead of the close form.</summary>
    public bool IsOpen => Drawer != null;

    /// <summary>The open drawer, or null when it is closed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NonCashText), nameof(OpenedText), nameof(IsOpen), nameof(DifferenceText))]
    private Drawer? _drawer;

    /// <summary>The float the clerk is taking, in rupees.</summary>
    [ObservableProperty]
    private string _openingFloat = "";

    /// <summary>The cash the clerk counted before handing the drawer over.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DifferenceText), nameof(Balanced))]
    private string _counted = "";

    /// <summary>Why the counted cash is what it is.</summary>
    [ObservableProperty]
    private string _notes = "";

    /// <summary>What went wrong, for the error banner.</summary>
    [ObservableProperty]
    private string? _error;

    /// <summary>Confirmation after a close, for the banner.</summary>
    [ObservableProperty]
    private string? _status;

    /// <summary>The last close, for the idle screen.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LastText))]
    private Drawer? _closed;

    /// <summary>Who takes the drawer over: blank keeps it with the clerk.</summary>
    [ObservableProperty]
    private Choice? _handTo;

    [RelayCommand]
    private async Task OpenAsync()
    {
        Error = null;

        // A blank float counts as a zero float. Only non-blank text that fails to parse is
        // rejected.
        if (!decimal.TryParse(string.IsNullOrWhiteSpace(OpeningFloat) ? "0" : OpeningFloat, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal float_))
        {
            Error = L.Instance.Get("Enter the opening float in rupees.");
            return;
        }

        try
        {
            Drawer = await api.OpenDrawerAsync(float_);
            // The last-close line is dropped while a drawer is open.
            Closed = null;
        }
        catch (ApiException exception)
        {
            Error = ApiErrorText.Text(exception);
        }
    }

    [RelayCommand]
    private async Task CloseAsync()
    {
        Error = null;

        // Unlike the float, a blank count is rejected rather than read as zero.
        if (!decimal.TryParse(Counted, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal count))
        {
            Error = L.Instance.Get("Enter the cash counted in the drawer.");
            return;
        }

        // Only lines with pieces are sent. An empty map goes as null, so a close typed by hand
        // carries no note breakdown.
        Dictionary<int, int> notes = Denominations
            .Where(d => d.Pieces > 0)
            .ToDictionary(d => d.Value, d => d.Pieces);

        try
        {
            // Blank notes and the keep-with-me choice are both sent as null.
            Closed = await api.CloseDrawerAsync(
                count, string.IsNullOrWhiteSpace(Notes) ? null : Notes, notes.Count > 0 ? notes : null,
                string.IsNullOrEmpty(HandTo?.Id) ? null : HandTo.Id);
            Drawer = null;
            Status = L.Instance.Get("Drawer closed and handed over.");

            // The notes are cleared before Counted. Each cleared line fires the handler above, and
            // while any notes are left their total is still positive and would refill Counted.
            // Clearing Counted last leaves it empty.
            foreach (Denomination denomination in Denominations)
            {
                denomination.Count = "";
            }
            Counted = "";
            Notes = "";
        }
        catch (ApiException exception)
        {
            Error = ApiErrorText.Text(exception);
        }
    }

    /// <inheritdoc/>
    public string Key => "drawer";

    /// <inheritdoc/>
    public string Title => "Cash drawer";

    /// <inheritdoc/>
    public string Subtitle => "Open with a float, collect, then count and hand over at closing";
}
