/*
 * Captures the payroll walkthrough as a chain of steps that share one Capture object.
 * StepOpenDraft stores a draft run in it, StepAdjustSlip edits and saves a slip on that draft, and
 * StepPayslips prints from the draft's data. StepPayroll must run first, because StepOpenDraft
 * reads the page it opened. A step returns quietly when an earlier step left nothing to work on.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.ViewModels;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop;

public partial class App
{
    /// <summary>
    /// Carries the API client and the draft found by StepOpenDraft; Draft stays null until then,
    /// and a null Draft turns the later steps into no-ops.
    /// </summary>
    sealed class Capture
    {
        public Capture(DraraRixApi api) => Api = api;

        public DraraRixApi Api { get; }

        public PayrollRunViewModel? Draft { get; set; }
    }

    /// <summary>
    /// Logs like Shot but has no name filter, so every payroll step runs; errors are tagged
    /// "payroll:" in the same file.
    /// </summary>
    async Task PayrollShot(string dir, string name, Func<Task> run)
    {
        try
        {
            await run();
        }
        catch (Exception e)
        {
            File.AppendAllText(
                Path.Combine(dir, "snapshot-errors.txt"),
                $"[payroll: {name}] {e}{Environment.NewLine}");
        }
    }

    async Task StepPayroll(ShellViewModel shell, MainWindow window, string dir)
    {
        await shell.OpenAsync("payroll");
        await Render(window, dir, PayrollShots, "01-payroll-months.png", true);
    }

    async Task StepOpenDraft(
        ShellViewModel shell,
        MainWindow window,
        string dir,
        Capture capture)
    {
        if (shell.Page is not PayrollViewModel payroll)
            return;
        var card = payroll.Months.FirstOrDefault();
        if (card is null)
            return;
        // A month with no run is prepared as a new draft, while an existing run is opened only if
        // its status is "draft"; any other status leaves Draft null.
        if (card.Run is null)
            capture.Draft = await payroll.PrepareMonthAsync(card.Ym);
        else if (card.Run.Status == "draft")
            capture.Draft = await OpenRun(_services, shell, card.Run.Id);
        if (capture.Draft?.Data is null)
            return;
        await Render(window, dir, PayrollShots, "02-run-draft.png", true);
    }

    async Task StepAdjustSlip(
        ShellViewModel shell,
        MainWindow window,
        string dir,
        Capture capture)
    {
        if (capture.Draft is not { IsDraft: true } draft)
            return;
        // Prefers a row whose unpaid days were set by hand, then falls back to a row with zero
        // unpaid days, so entering "1" produces an edit to show.
        var row = draft.Rows.FirstOrDefault(r => r.P.UnpaidManual) ??
                  draft.Rows.FirstOrDefault(r => r.P.UnpaidDays == 0);
        if (row is null)
            return;
        row.UnpaidDays = "1";
        await Render(window, dir, PayrollShots, "03-adjust-unpaid-day.png", false);
        await draft.SaveSlipAsync(row);
        await Render(window, dir, PayrollShots, "04-payslip-saved.png", true);
        // The approve prompt is rendered and then cancelled, so the run stays a draft.
        if (draft.CanApprove)
        {
            draft.AskApproveCommand.Execute(null);
            await Render(
                window,
                dir,
                PayrollShots,
                "05-approve-asks-first.png",
                false);
            draft.CancelApproveCommand.Execute(null);
        }
    }

    async Task StepPayslips(MainWindow window, string dir, Capture capture)
    {
        var data = capture.Draft?.Data;
        if (data is null)
            return;
        var printed = await capture.Api.PrintPayslipsAsync(data.Run.Id);
        await ShotSheet(
            dir,
            PayrollPrintWindow.OpenPayslips(window, capture.Api, printed),
            PayrollShots,
            "06-payslips-print.png");
        // The second sheet keeps the same run but only its first two documents, or fewer if fewer
        // exist, for the document gallery.
        var first = new PayslipsPrinted(
            printed.Run,
            printed.Documents.Take(2).ToList());
        await ShotSheet(
            dir,
            PayrollPrintWindow.OpenPayslips(window, capture.Api, first),
            DocShots,
            "07-payslips.png");
    }
}
