using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>One budget line: an income head or an expense head.</summary>
public sealed record BudgetLine(
    string Key, string Name, string Kind,
    decimal? Budget, decimal Actual, decimal? Expected, decimal LastYear,
    double? Used, string State, bool Active);

/// <summary>Income/expense activity totals for the year.</summary>
public sealed record BudgetTotals(
    decimal IncomeBudget, decimal IncomeActual,
    decimal ExpenseBudget, decimal ExpenseActual,
    decimal IncomeLast, decimal ExpenseLast);

/// <summary>One fiscal year of the budget.</summary>
public sealed record BudgetYear(
    int Fy, string Label, string From, string To, double Elapsed,
    IReadOnlyList<BudgetLine> Income, IReadOnlyList<BudgetLine> Expenses,
    BudgetTotals Totals, bool HasBudget);

/// <summary>The year plus the current year and edit permission.</summary>
public sealed record BudgetPage(BudgetYear Year, [property: JsonPropertyName("current_year")] int Current, bool CanEdit);
