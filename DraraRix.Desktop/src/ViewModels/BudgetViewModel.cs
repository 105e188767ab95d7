/*
 * Loads one financial year's budget page from the API and mirrors its income and expense heads
 * into two collections of editable line items. Each time Data changes, both collections are
 * rebuilt and change notices go out for the subtitle, actions and totals text. Edit turns editing
 * on only when the page allows it. Cancel throws away typed figures by rebuilding from Data.
 * SaveAsync sends every line's trimmed input and swaps in the saved year. API failures land in
 * Error instead of escaping.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// The year's budget: each income and expense head with its budget, what has come in or gone out,
/// and how that stands against the time gone; editable by those allowed, with last year's figures
/// as a starting point.
/// </summary>
public sealed partial class BudgetViewModel(DraraRixApi api) : ObservableObject, IPage
{
    public string Key => "budget";
    public string Title => "Budget";
    public string Subtitle => Data is { } d ? L.T("Financial year :label", ("label", d.Year.Label)) : "";
    /// <summary>
    /// The edit action appears only while the page allows editing and editing is off;
    /// OnEditingChanged re-raises this so the button disappears once Edit runs.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => Data?.CanEdit == true && !Editing ? [new PageAction("Edit budget", "pencil-simple", EditCommand)] : [];

    [ObservableProperty] private BudgetPage? _data;
    [ObservableProperty] private bool _editing;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;

    public ObservableCollection<BudgetLineItem> Income { get; } = [];
    public ObservableCollection<BudgetLineItem> Expenses { get; } = [];

    public string IncomeText => Data is { } d ? L.T(":actual of :budget", ("actual", AccountsFormat.N(d.Year.Totals.IncomeActual)), ("budget", AccountsFormat.N(d.Year.Totals.IncomeBudget))) : "";
    public string ExpenseText => Data is { } d ? L.T(":actual of :budget", ("actual", AccountsFormat.N(d.Year.Totals.ExpenseActual)), ("budget", AccountsFormat.N(d.Year.Totals.ExpenseBudget))) : "";

    /// <summary>
    /// Reloads the year already on screen, or passes null when nothing has loaded yet.
    /// </summary>
    public Task LoadAsync() => LoadYearAsync(Data?.Year.Fy);

    private async Task LoadYearAsync(int? fy)
    {
        Error = null;
        try { Data = await api.BudgetAsync(fy); }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    /// <summary>
    /// Every replacement of Data, including the one after a save, rebuilds both lists with fresh
    /// items, so no typed input survives it.
    /// </summary>
    partial void OnDataChanged(BudgetPage? value) => Show(value?.Year);

    private void Show(BudgetYear? year)
    {
        Income.Clear();
        Expenses.Clear();
        if (year is not null)
        {
            foreach (var l in year.Income) Income.Add(new BudgetLineItem(l, false));
            foreach (var l in year.Expenses) Expenses.Add(new BudgetLineItem(l, true));
        }
        // These computed properties read Data but are not generated, so they need their own
        // notices.
        foreach (var p in new[] { nameof(Subtitle), nameof(Actions), nameof(IncomeText), nameof(ExpenseText) }) OnPropertyChanged(p);
    }

    partial void OnEditingChanged(bool value) => OnPropertyChanged(nameof(Actions));

    [RelayCommand] private void Edit() => Editing = Data?.CanEdit == true;

    /// <summary>Every head with a last-year figure starts from it, rounded up to the thousand.</summary>
    [RelayCommand]
    private void FillFromLastYear()
    {
        // Heads without a last-year figure keep whatever is already typed.
        foreach (var line in Income.Concat(Expenses))
            if (line.LastFill is { } fill) line.Input = fill;
    }

    [RelayCommand]
    private void Cancel()
    {
        Editing = false;
        Show(Data?.Year);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (Data is not { } d) return;
        Error = null; Status = null; Busy = true;
        try
        {
            // Income and expense keys go into one dictionary, so a key must not repeat across the
            // two lists.
            var amounts = Income.Concat(Expenses).ToDictionary(l => l.Line.Key, l => l.Input.Trim());
            var saved = await api.SaveBudgetAsync(d.Year.Fy, amounts);
            Editing = false;
            // The with-copy keeps CanEdit and the rest of the earlier page, replacing only the
            // year.
            Data = d with { Year = saved.Year };
            Status = L.Error(saved.Message, saved.Template, saved.Args);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { Busy = false; }
    }
}
