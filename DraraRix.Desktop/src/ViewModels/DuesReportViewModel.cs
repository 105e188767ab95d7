using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// The dues and arrears report: running balance over a date range, with the
/// collection rate and the figures behind it.
/// </summary>
public sealed partial class DuesReportViewModel(DraraRixApi api)
    : ReportPeriodPage(api, "this_month")
{
    /// <inheritdoc/>
    public override string Title => "Fees due & arrears";

    /// <inheritdoc/>
    public override string Subtitle => "Dues by due date; collection rate with its denominator";

    /// <inheritdoc/>
    public override IReadOnlyList<PageAction> Actions => [SaveViewAction];

    /// <inheritdoc/>
    protected override IReadOnlyList<string> PresetKeys => ["this_month", "previous_month", "this_year", "session"];

    /// <inheritdoc/>
    protected override string SaveRoute => "app.reports.dues";

    /// <summary>The last run; null until the first load.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Meta), nameof(Opening), nameof(OpeningNote), nameof(FeesDue),
        nameof(FeesDueNote), nameof(Closing), nameof(ClosingNote), nameof(Rate), nameof(RateFill),
        nameof(RateRest), nameof(RateDefinition), nameof(RateFormula))]
    private DuesReport? _report;

    /// <summary>Period, generation stamp and privacy of the report.</summary>
    public ReportMetaView? Meta => Report is { } report ? new ReportMetaView(report.Meta) : null;

    // Outstanding on a day is every due before it less every credit before it —
    // so the day before the period shows what the period was opened against.
    private DateOnly? PeriodFrom => ReportText.Date(Report?.Meta.Period.From);

    /// <summary>The balance brought into the period.</summary>
    public string Opening => Report is { } report ? Pkr.Format(report.OpeningOutstanding) : "";

    /// <summary>The day the opening is measured at, so the card explains itself.</summary>
    public string OpeningNote => PeriodFrom is { } from
        ? L.T("Outstanding on :date", ("date", from.AddDays(-1).ToString("dd MMM yyyy", L.Instance.Culture)))
        : "";

    /// <summary>Fees raised in the period, net of credit notes.</summary>
    public string FeesDue => Report is { } report ? Pkr.Format(report.FeesDue) : "";

    /// <summary>The dues behind the figure, and the concessions credited against them.</summary>
    public string FeesDueNote => Report is { } report
        ? L.T(":n dues · after :amount concessions", ("n", report.Charges), ("amount", Pkr.Format(report.Concessions)))
        : "";

    /// <summary>The balance still owed at the period's end.</summary>
    public string Closing => Report is { } report ? Pkr.Format(report.ClosingOutstanding) : "";

    /// <summary>The day the closing balance is measured at, so the card explains itself.</summary>
    public string ClosingNote => Report is { } report
        ? L.T("Outstanding on :date", ("date", ReportText.Date(report.Meta.Period.To, "dd MMM yyyy")))
        : "";

    /// <summary>The headline collection rate.</summary>
    public string Rate => Report?.CollectionRate is { } rate ? rate.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "";

    /// <summary>paid ÷ due, beside the number — the denominator is the whole point.</summary>
    public string RateFormula => Report is { } report
        ? L.T("= :paid paid ÷ :due due", ("paid", Pkr.Format(report.PaidAgainstPeriodDues)), ("due", Pkr.Format(report.CollectionRateDenominator)))
        : "";

    /// <summary>The grid share of the filled (collected) part of the rate.</summary>
    public double RateShare => Math.Clamp((Report?.CollectionRate ?? 0) / 100, 0, 1);

    /// <summary>Grid length of the collected part — Star units beside <see cref="RateRest"/>.</summary>
    public GridLength RateFill => new(RateShare, GridUnitType.Star);

    /// <summary>Grid length of the still-due part.</summary>
    public GridLength RateRest => new(1 - RateShare, GridUnitType.Star);

    /// <summary>The server's own statement of what the rate counts.</summary>
    public string RateDefinition => Report?.Metrics.GetValueOrDefault("collection_rate") is { } metric
        ? L.Instance.Get(metric.Definition) : "";

    /// <inheritdoc/>
    public override async Task LoadAsync()
    {
        Error = null;

        // If the load fails, the previous Report stays in place, so the cards keep the earlier run
        // alongside the error.
        try
        {
            DuesReport report = await Api.DuesReportAsync(Query);
            // The period the server reports back is passed on, not the one that was requested.
            Shown(report.Meta.Period);
            // Assigning Report refreshes every card. The rate bar takes the rate over 100, clamped
            // to 0–1. Example: 87.5% gives a fill of 0.875* and a rest of 0.125*, and anything
            // above 100% fills the whole bar.
            Report = report;
        }
        catch (ApiException exception)
        {
            Error = ApiErrorText.Text(exception);
        }
    }
}
