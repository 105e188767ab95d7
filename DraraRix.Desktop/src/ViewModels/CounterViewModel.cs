/*
 * Runs the fee counter as a small state machine kept in the Step string, moving through "search",
 * "entry", "review", "posting" and "done". Typing into Query starts a debounced server search that
 * fills Results, and choosing a hit loads the account and its extras and prefills Amount with the
 * payable. Review checks the amount and keeps or replaces the pending PaymentAttempt, so posting
 * an unchanged payment again reuses the same attempt. PostAsync posts it and then refreshes the
 * account, extras and drawer; PrintAsync sends the receipt snapshot to the printer, and Next
 * resets everything to search.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;

namespace DraraRix.Desktop.ViewModels;

/// <summary>The fee counter screen: search → take money → review → post → print.</summary>
public sealed partial class CounterViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi api;
    private readonly DocumentPrinter printer;
    /// <summary>
    /// Token source of the latest search; each new query cancels the previous one's pending delay
    /// and request.
    /// </summary>
    private CancellationTokenSource? searchCts;
    /// <summary>
    /// Built by Review and posted by PostAsync; it survives repeated posts and is cleared only by
    /// Next.
    /// </summary>
    private PaymentAttempt? attempt;

    public CounterViewModel(DraraRixApi api, DocumentPrinter printer)
    {
        this.api = api;
        this.printer = printer;
        Results = new ObservableCollection<StudentHit>();
    }

    public string Key => "counter";

    public string Title => "Fee counter";

    public string Subtitle => "F2 search · F4 whole family · Enter next · F8 print · F9 new";

    public async Task LoadAsync()
    {
        // If the drawer cannot be loaded, it is treated as not open rather than reported as an
        // error.
        try { Drawer = await api.DrawerAsync(default); }
        catch (ApiException) { Drawer = null; }
    }

    [ObservableProperty]
    private Drawer? _drawer;

    /// <summary>
    /// DrawerText is computed, so it has to be raised by hand whenever Drawer changes.
    /// </summary>
    partial void OnDrawerChanged(Drawer? value) => OnPropertyChanged(nameof(DrawerText));

    public string DrawerText =>
        Drawer is null
            ? L.Instance.Get("Drawer not open yet")
            : L.T("Drawer · expected :amount", ("amount", Pkr.Format(Drawer.Expected)));

    public ObservableCollection<StudentHit> Results { get; }

    [ObservableProperty]
    private AccountExtras? _extras;

    [ObservableProperty]
    private string _query = "";

    [ObservableProperty]
    private DraraRix.Client.Account? _account;

    [ObservableProperty]
    private string _amount = "";

    [ObservableProperty]
    private bool _wholeFamily;

    partial void OnWholeFamilyChanged(bool value)
    {
        OnPropertyChanged(nameof(Payable));
        OnPropertyChanged(nameof(PayableText));
        // The prefill uses invariant culture so TryAmount reads it back: a payable of 12500.5
        // becomes "12500.5", and zero or a credit leaves the field empty.
        Amount = Payable > 0 ? Payable.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
    }

    [ObservableProperty]
    private string _method = "cash";

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string? _searchMessage;

    [ObservableProperty]
    private string _step = "search";

    [ObservableProperty]
    private PostedPayment? _posted;

    [ObservableProperty]
    private string? _printStatus;

    public decimal Payable =>
        Account is null ? 0m : (WholeFamily ? Account.FamilyPayable : Account.Summary.Payable);

    public string PayableText => Pkr.Format(Payable);

    public string AmountHint
    {
        get
        {
            // With a payable of 5000, entering 3000 leaves 2000 as partial, and entering 6000
            // gives -1000, shown as 1000 held as advance.
            if (!TryAmount(out var amount) || Account is null) return "Payable " + PayableText;
            var left = Payable - amount;
            if (left > 0) return "Partial: " + Pkr.Format(left) + " will remain.";
            if (left < 0) return Pkr.Format(-left) + " will be held as advance.";
            return "Clears the balance.";
        }
    }

    /// <summary>
    /// Not awaited; SearchAsync handles its own cancellation and API errors.
    /// </summary>
    partial void OnQueryChanged(string value) => SearchAsync(value);

    partial void OnAmountChanged(string value) => OnPropertyChanged(nameof(AmountHint));

    public async Task SearchAsync(string q)
    {
        searchCts?.Cancel();
        var cts = searchCts = new CancellationTokenSource();

        // While a payment is posting, searching is suppressed. An emptied query, including the one
        // set by Next, clears the list.
        if (string.IsNullOrWhiteSpace(q) || Step == "posting")
        {
            Results.Clear();
            return;
        }

        try
        {
            await Task.Delay(140, cts.Token); // debounce: one round-trip per pause, not per letter
            var hits = await api.SearchAsync(q.Trim(), cts.Token);
            Results.Clear();
            foreach (var hit in hits) Results.Add(hit);
            // Preselecting the first hit lets ChooseAsync run with no argument and take it.
            SelectedHit = Results.FirstOrDefault();
            SearchMessage = hits.Count == 0 ? "No student matches “" + q + "”." : null;

            // One exact admission number is unambiguous: show the account without
            // making the clerk press Enter on a list of one.
            if (hits.Count == 1 && hits[0].Match == "exact")
                await ChooseAsync(hits[0]);
        }
        catch (OperationCanceledException) { }
        catch (ApiException exc)
        {
            SearchMessage = ApiErrorText.Text(exc);
        }
    }

    [ObservableProperty]
    private StudentHit? _selectedHit;

    [RelayCommand]
    public async Task ChooseAsync(StudentHit? hit)
    {
        hit ??= SelectedHit;
        if (hit is null) return;
        try
        {
            Account = await api.AccountAsync(hit.Id, default);
            Extras = await api.AccountExtrasAsync(hit.Id, default);
            // The reset runs only after both loads succeed, so a failure leaves the results,
            // amount and step untouched and shows the error.
            Results.Clear();
            Posted = null;
            PrintStatus = null;
            Error = null;
            WholeFamily = false;
            Amount = Account.Summary.Payable > 0
                ? Account.Summary.Payable.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                : "";
            Step = "entry";

            // These are raised by hand because setting WholeFamily to false raises nothing when it
            // was already false.
            OnPropertyChanged(nameof(Payable));
            OnPropertyChanged(nameof(PayableText));
        }
        catch (ApiException exc)
        {
            Error = ApiErrorText.Text(exc);
        }
    }

    [RelayCommand]
    public void Review()
    {
        Error = null;
        // Unparsable, zero and negative amounts are all rejected here.
        if (!TryAmount(out decimal amount) || amount <= 0)
        {
            Error = "Enter the amount received (numbers only).";
            return;
        }
        // A new attempt is made only when amount, method, family flag or student differ. Account
        // is assumed loaded because Review follows entry.
        if (attempt is null
            || attempt.Amount != amount
            || attempt.Method != Method
            || attempt.WholeFamily != WholeFamily
            || attempt.StudentId != Account!.Student.Id)
        {
            attempt = new PaymentAttempt(Account!.Student.Id, amount, Method, WholeFamily);
        }
        Step = "review";
    }

    [RelayCommand]
    public async Task PostAsync()
    {
        if (attempt is null || Step == "posting") return; // double-Enter takes one payment, never two
        // Setting the step before the await makes a second press return at the guard above.
        Step = "posting";
        try
        {
            Posted = await attempt.PostAsync(api, default);
            // The payment is done once the post returns; later refresh failures only show an error
            // and leave the step at done.
            Step = "done";
            try
            {
                Account = await api.AccountAsync(Account!.Student.Id, default);
                Extras = await api.AccountExtrasAsync(Account.Student.Id, default);
                await LoadAsync();
            }
            catch (ApiException exc) { Error = ApiErrorText.Text(exc); }
        }
        catch (ApiException exc)
        {
            // The attempt is kept and the step returns to review, so pressing Post again resends
            // the same attempt.
            Error = exc.OutcomeUnknown
                ? ApiErrorText.Text(exc) + " " + L.Instance.Get(
                    "Press Post again — the same payment is retried, never doubled.")
                : ApiErrorText.Text(exc);
            Step = "review";
        }
    }

    [RelayCommand]
    public async Task PrintAsync()
    {
        if (Posted is null) return;
        // With no snapshot id the outcome is null, which falls through to the reprint message.
        var outcome = await (Posted.SnapshotId is { } snap
            ? printer.PrintDocumentAsync(snap, DocumentPrinter.ReceiptCopies)
            : Task.FromResult<PrintOutcome?>(null));
        // The printer's message is appended only when printing was not cancelled and the message
        // is non-empty.
        PrintStatus = outcome?.Ok == true
            ? L.Instance.Get("Sent to printer")
            : L.Instance.Get("Payment saved — reprint receipt") +
              (outcome is { Cancelled: false, Message: { Length: > 0 } m } ? " · " + m : "");
    }

    [RelayCommand]
    public async Task OpenDocumentAsync(string? snapshotId)
    {
        if (snapshotId is null) return;
        try
        {
            await DocumentWindow.OpenAsync(System.Windows.Application.Current.MainWindow!, printer, snapshotId);
        }
        catch (ApiException exc) { Error = ApiErrorText.Text(exc); }
    }

    [RelayCommand]
    public void Next()
    {
        // Dropping the attempt forces the next payment to build a fresh one in Review.
        attempt = null;
        Account = null;
        Extras = null;
        Posted = null;
        PrintStatus = null;
        Error = null;
        Amount = "";
        // Clearing the query also runs SearchAsync, which empties the results.
        Query = "";
        Step = "search";
    }

    [RelayCommand]
    public void Back() => Step = Step == "review" ? "entry" : Step;

    /// <summary>
    /// NumberStyles.Number with invariant culture accepts grouping, so "1,500.5" parses as 1500.5.
    /// </summary>
    private bool TryAmount(out decimal value) =>
        decimal.TryParse(Amount, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out value);
}
