/*
 * Drives the desktop app through scripted screen states and renders each one to a PNG under a
 * snapshot directory. The states covered are the first-sign-in role wizard against a pretend
 * provisioner, the report pages and printed documents, the printers page with its receipt-roll
 * previews, and the later payroll and services steps. Each capture method resolves the shell view
 * model and main window from the service provider, then runs named steps in a fixed order. Those
 * steps change shared view-model state, so each step begins where the previous one left the
 * screen. A step that throws is appended to snapshot-errors.txt and the sequence carries on with
 * the next step.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.ViewModels;
using DraraRix.Desktop.Views;
using DraraRix.Update.Roles;
using Microsoft.Extensions.DependencyInjection;
using Threading = System.Threading.Tasks;

namespace DraraRix.Desktop;

public partial class App
{
    /// <summary>
    /// Walks the first sign-in's role wizard against the pretend provisioner and
    /// writes each state's shot into the <c>01-sign-in</c> folder.
    /// </summary>
    async Threading.Task CaptureSignInShotsAsync(string dir)
    {
        // Subfolder name passed to every Render call in this method, so all wizard shots land
        // together.
        const string shots = "01-sign-in";
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;
        // The cast assumes the registered role environment holds a PretendProvisioner. Its Plan,
        // Reached and Finish members let each step hold a setup run at a chosen progress point and
        // then end it with a chosen outcome.
        var provisioner = (PretendProvisioner)_services!.GetRequiredService<RoleEnvironment>().Provisioner!;
        var info = provisioner.Info;
        // This single wizard view model is shared by every step below, so the steps depend on
        // running in this order. For example, the single-computer step starts by pressing Back
        // from the failed-setup state the earlier steps left behind.
        var vm = shell.ShowRole(info, "choice", ComputerRole.None, false);

        // Runs one shot and records any exception in snapshot-errors.txt, tagged with the name, so
        // one broken state does not stop the later shots. The name is the last file the step
        // writes.
        async Threading.Task Step(string name, Func<Threading.Task> run)
        {
            try
            {
                await run();
            }
            catch (Exception x)
            {
                File.AppendAllText(Path.Combine(dir, "snapshot-errors.txt"),
                    $"[role-window: {name}] {x}{Environment.NewLine}");
            }
        }

        await Step("18-role-choice.png", () => Render(window, dir, shots, "18-role-choice.png", false));

        await Step("19-role-main-computer-confirm.png", async () =>
        {
            // Choosing "main" moves the wizard to the main-computer confirmation screen rendered
            // next.
            vm.ChooseCommand.Execute("main");
            await Render(window, dir, shots, "19-role-main-computer-confirm.png", false);
        });

        // Setting up, then a service that starts but does not answer.
        await Step("21-role-setup-failed.png", async () =>
        {
            // Sets the progress the pretend provisioner reports before it pauses; SetUpAsync below
            // picks up this plan.
            provisioner.Plan = PretendProvisioner.Progress("service", 8101,
                "Port 8100 is used by another program on this PC; DraraRix uses port 8101 instead.");
            // SetUpAsync is started but not awaited yet, so the window can be rendered while setup
            // is still in progress.
            var running = vm.SetUpAsync();
            // Waits until the provisioner signals it reached the planned point. If that takes more
            // than 15 seconds, WaitAsync throws a TimeoutException, which Step logs.
            await provisioner.Reached.Task.WaitAsync(TimeSpan.FromSeconds(15));
            await Render(window, dir, shots, "20-role-setting-up.png", false);
            // Finishing with a failure outcome lets the pending SetUpAsync complete, so the wizard
            // shows the failed state.
            provisioner.Finish(new ProvisionOutcome(false, false,
                "The DraraRixServer service started but does not answer on port 8101. See Event Viewer > Windows Logs > Application (source DraraRixServer).",
                8101, provisioner.LogDir, null));
            // The setup task is awaited only after Finish, because it cannot complete while the
            // provisioner is still holding it.
            await running.WaitAsync(TimeSpan.FromSeconds(15));
            await Render(window, dir, shots, "21-role-setup-failed.png", false);
        });

        // The operator says no to Windows' permission prompt.
        await Step("22-role-permission-declined.png", async () =>
        {
            provisioner.Plan = PretendProvisioner.Progress("check", null, null);
            var running = vm.SetUpAsync();
            await provisioner.Reached.Task.WaitAsync(TimeSpan.FromSeconds(15));
            // Ends the run with a different failure outcome and message, producing the
            // permission-declined screen from the same setup flow.
            provisioner.Finish(new ProvisionOutcome(false, true,
                "Windows did not get permission, so nothing was changed. Press Try again and choose Yes when Windows asks.",
                null, provisioner.LogDir, null));
            await running.WaitAsync(TimeSpan.FromSeconds(15));
            await Render(window, dir, shots, "22-role-permission-declined.png", false);
        });

        await Step("23-role-single-computer-confirm.png", async () =>
        {
            // Back leaves the failed setup screen, and the second Back after the render returns to
            // the choice screen so the counter step can choose again.
            vm.BackCommand.Execute(null);
            vm.ChooseCommand.Execute("single");
            await Render(window, dir, shots, "23-role-single-computer-confirm.png", false);
            vm.BackCommand.Execute(null);
        });

        // Searching, then found.
        await Step("25-role-counter-found.png", async () =>
        {
            vm.ChooseCommand.Execute("counter");
            // A fixed 700 ms pause gives the search time to start, so the searching state is what
            // gets rendered.
            await Threading.Task.Delay(700);
            await Render(window, dir, shots, "24-role-counter-searching.png", false);
            // Polls every 100 ms for at most 150 tries (about 15 seconds) until Searching clears.
            // The found shot is then rendered either way.
            for (var tries = 0; tries < 150 && vm.Searching; tries++) await Threading.Task.Delay(100);
            await Render(window, dir, shots, "25-role-counter-found.png", false);
        });

        // The typed-address fallback: not an address, not answering, accepted.
        await Step("28-role-counter-address-typed.png", async () =>
        {
            vm.TypedAddress = "OFFICE PC";
            // Each CheckAddressAsync call updates the wizard with that address's result before the
            // render, giving three consecutive fallback states on one screen.
            await vm.CheckAddressAsync();
            await Render(window, dir, shots, "26-role-counter-address-refused.png", false);

            vm.TypedAddress = "192.168.10.77";
            await vm.CheckAddressAsync();
            await Render(window, dir, shots, "27-role-counter-address-not-answering.png", false);

            vm.TypedAddress = "OFFICE-PC";
            await vm.CheckAddressAsync();
            await Render(window, dir, shots, "28-role-counter-address-typed.png", false);
        });

        // Pairing: the code, a wrong code, then saving.
        await Step("31-role-counter-saving.png", async () =>
        {
            vm.ContinueToPairCommand.Execute(null);
            // The pairing code and the error text are set directly on the view model to show those
            // states. PairError is cleared again before setup so it does not appear in the saving
            // shot.
            vm.PairingCode = "482 913";
            await Render(window, dir, shots, "29-role-counter-pairing.png", false);
            vm.PairError = "That pairing code is not right (4 tries left).";
            await Render(window, dir, shots, "30-role-counter-pairing-wrong-code.png", false);
            vm.PairError = null;
            // Plans a pause at the "role" stage so the saving state can be captured, then finishes
            // with a success outcome.
            provisioner.Plan = PretendProvisioner.Progress("role", null, null);
            var running = vm.SetUpAsync();
            await provisioner.Reached.Task.WaitAsync(TimeSpan.FromSeconds(15));
            await Render(window, dir, shots, "31-role-counter-saving.png", false);
            provisioner.Finish(new ProvisionOutcome(true, false, null, null, provisioner.LogDir, null));
            await running.WaitAsync(TimeSpan.FromSeconds(15));
        });

        // The same wizard in اردو.
        await Step("35-role-setting-up-urdu.png", async () =>
        {
            // Opens a fresh wizard view model for the Urdu pass instead of reusing vm, so it
            // starts from the choice screen.
            var ur = shell.ShowRole(info, "choice", ComputerRole.None, false);
            ur.LanguageCommand.Execute("ur");
            await Render(window, dir, shots, "32-role-choice-urdu.png", false);
            ur.ChooseCommand.Execute("counter");
            // Unlike the English wait, this one also waits until at least one computer is found,
            // still capped at about 15 seconds.
            for (var tries = 0; tries < 150 && (ur.Searching || ur.Found.Count == 0); tries++) await Threading.Task.Delay(100);
            await Render(window, dir, shots, "33-role-counter-found-urdu.png", false);
            ur.ContinueToPairCommand.Execute(null);
            ur.PairingCode = "482 913";
            await Render(window, dir, shots, "34-role-counter-pairing-urdu.png", false);
            // Two Backs go from pairing to the choice screen, so "main" can be chosen and a setup
            // run captured in Urdu.
            ur.BackCommand.Execute(null);
            ur.BackCommand.Execute(null);
            ur.ChooseCommand.Execute("main");
            provisioner.Plan = PretendProvisioner.Progress("migrate", 8100,
                "Starting the campus server once on port 50413 to update the database...");
            var running = ur.SetUpAsync();
            await provisioner.Reached.Task.WaitAsync(TimeSpan.FromSeconds(15));
            await Render(window, dir, shots, "35-role-setting-up-urdu.png", false);
            provisioner.Finish(new ProvisionOutcome(true, false, null, 8100, provisioner.LogDir, null));
            await running.WaitAsync(TimeSpan.FromSeconds(15));
            // Switches the wizard back to English at the end of the step. If the step throws
            // earlier, this line does not run.
            ur.LanguageCommand.Execute("en");
        });
    }

    /// <summary>
    /// Opens each report and writes its shot into the reports folder, then the
    /// printed collection report and fee statement, then the reports in اردو.
    /// </summary>
    async Threading.Task CaptureReportShotsAsync(string dir)
    {
        // The step sequence below shares this shell, so pages opened and settings toggled in one
        // step carry into the next.
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;
        var api = _services!.GetRequiredService<DraraRixApi>();
        var printer = _services!.GetRequiredService<DocumentPrinter>();

        // Same error-logging wrapper as in the sign-in capture, tagged "reports".
        async Threading.Task Step(string name, Func<Threading.Task> run)
        {
            try
            {
                await run();
            }
            catch (Exception x)
            {
                File.AppendAllText(Path.Combine(dir, "snapshot-errors.txt"),
                    $"[reports: {name}] {x}{Environment.NewLine}");
            }
        }
        // Resolves page type T from the service provider and runs the optional setup before
        // showing it, so filters such as the period apply before the first render. The full flag
        // is passed through to Render as its last argument.
        async Threading.Task Open<T>(string file, Action<T>? setup = null, bool full = true) where T : IPage
        {
            var page = _services!.GetRequiredService<T>();
            setup?.Invoke(page);
            await shell.ShowAsync(page);
            await Render(window, dir, ReportShots, file, full);
        }

        await Step("01-report-center.png", async () =>
        {
            // The report centre and the metric dictionary are opened by route name instead of by
            // page type.
            await shell.OpenAsync("reports");
            await Render(window, dir, ReportShots, "01-report-center.png", true);
        });
        await Step("02-metric-dictionary.png", async () =>
        {
            await shell.OpenAsync("metrics");
            await Render(window, dir, ReportShots, "02-metric-dictionary.png", true);
        });
        await Step("03-collection-today.png", () => Open<CollectionReportViewModel>("03-collection-today.png"));
        await Step("04-collection-this-month.png", async () =>
        {
            // The period "this_month" is applied in setup, before the page is shown.
            await Open<CollectionReportViewModel>("04-collection-this-month.png", p => p.UsePeriod("this_month", null, null));
            // The extra shots only run when the shell actually shows a collection report page.
            // Otherwise the step ends after the first render.
            if (shell.Page is CollectionReportViewModel page)
            {
                page.ShowTable = true; page.ShowHow = true;
                await Render(window, dir, ReportShots, "05-collection-table-and-definitions.png", true);
                // Table and definitions are hidden again so the save-view shots show only the save
                // form.
                page.ShowTable = page.ShowHow = false;
                page.ToggleSaveViewCommand.Execute(null);
                page.ViewName = "Fee collection — this month";
                await Render(window, dir, ReportShots, "06-save-view.png", false);
                // Saving here is what makes the view appear in the report centre's "my views" shot
                // taken in the next step.
                await page.SaveViewCommand.ExecuteAsync(null);
                await Render(window, dir, ReportShots, "07-view-saved.png", false);
            }
        });
        await Step("08-report-center-my-views.png", async () =>
        {
            await shell.OpenAsync("reports");
            await Render(window, dir, ReportShots, "08-report-center-my-views.png", false);
        });
        await Step("09-collection-entries-today.png", () => Open<CollectionEntriesViewModel>("09-collection-entries-today.png"));
        await Step("10-collection-entries-cash-this-month.png", () => Open<CollectionEntriesViewModel>("10-collection-entries-cash-this-month.png",
            p => { p.UsePeriod("this_month", null, null); p.Method = "cash"; }));
        await Step("11-dues-this-month.png", () => Open<DuesReportViewModel>("11-dues-this-month.png"));
        await Step("12-campus-comparison.png", () => Open<CampusComparisonViewModel>("12-campus-comparison.png"));
        await Step("13-cashier-closing-today.png", () => Open<CashierClosingViewModel>("13-cashier-closing-today.png"));
        // The challans report is the only one opened with full set to false.
        await Step("14-challans-issued-vs-confirmed.png", () => Open<ChallansReportViewModel>("14-challans-issued-vs-confirmed.png", full: false));
        await Step("15-subject-analysis.png", () => Open<SubjectAnalysisViewModel>("15-subject-analysis.png"));
        await Step("16-teacher-load.png", () => Open<TeacherLoadViewModel>("16-teacher-load.png"));
        await Step("17-session-attendance.png", () => Open<SessionAttendanceViewModel>("17-session-attendance.png"));
        // The printed documents.
        await Step("15-collection-report.png", async () =>
        {
            // Printed documents are produced through the API and rendered from their snapshot id
            // instead of from a page.
            var printed = await api.PrintCollectionReportAsync(new ReportPeriodQuery("this_month", null, null));
            await RenderDocument(window, printer, printed.SnapshotId, dir, "15-collection-report.png");
        });
        await Step("16-fee-statement.png", async () =>
        {
            // Prefers the first student from an active-students query. If that page is empty, it
            // falls back to the first row of an unfiltered query; if that is empty too, Rows[0]
            // throws and Step logs it.
            var student = (await api.StudentsAsync(new StudentFilters(null, null, null, "active", true, "class", 1, 20))).Rows.FirstOrDefault()
                ?? (await api.StudentsAsync(null)).Rows[0];
            var printed = await api.PrintFeeStatementAsync(student.Id, false, null, null);
            await RenderDocument(window, printer, printed.SnapshotId, dir, "16-fee-statement.png");
        });
        // Once more, in اردو.
        await Step("20-dues-urdu.png", async () =>
        {
            // ToggleLanguageCommand flips the language, so this call switches to Urdu and the call
            // after the step switches back.
            shell.ToggleLanguageCommand.Execute(null);
            await shell.OpenAsync("reports");
            await Render(window, dir, ReportShots, "18-report-center-urdu.png", true);
            await Open<CollectionReportViewModel>("19-collection-this-month-urdu.png", p => p.UsePeriod("this_month", null, null));
            await Open<DuesReportViewModel>("20-dues-urdu.png");
        });
        // Kept outside Step so the language toggles back even when the Urdu step logged an error.
        shell.ToggleLanguageCommand.Execute(null);
    }

    /// <summary>
    /// Works the printers page and writes the printer shots into the
    /// <c>38-printers</c> folder, then the 80 mm and 58 mm receipt previews.
    /// </summary>
    async Threading.Task CapturePrinterShotsAsync(string dir)
    {
        // Subfolder for every printer shot in this method.
        const string shots = "38-printers";
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;

        // Error wrapper tagged "printers", which appends the log line asynchronously.
        async Threading.Task Step(string what, Func<Threading.Task> run)
        {
            try
            {
                await run();
            }
            catch (Exception x)
            {
                await File.AppendAllTextAsync(Path.Combine(dir, "snapshot-errors.txt"),
                    "printers " + what + ": " + x + Environment.NewLine);
            }
        }
        // Casts whatever page the shell shows. This throws unless the printers page is open, and
        // Step catches the exception.
        PrintersViewModel Page() => (PrintersViewModel)shell.Page!;
        // Finds a print group by key and throws if no group has that key.
        PrintGroupRow Group(string key) => Page().Groups.First(g => g.Key == key);

        // The one-time hint on the very first page after setup.
        await Step("hint", async () =>
        {
            await shell.OpenAsync("home");
            // The hint flag is set by hand for the render and cleared straight after, so it does
            // not show in later shots.
            shell.PrinterHint = true;
            await Render(window, dir, shots, "01-first-sign-in-hint.png", false);
            shell.PrinterHint = false;
        });

        await Step("settings", async () =>
        {
            await shell.OpenAsync("settings");
            await Render(window, dir, shots, "02-settings-hub-printers-card.png", true);
        });

        await Step("printers", async () =>
        {
            await shell.OpenAsync("printers");
            await Render(window, dir, shots, "03-printers-not-set-up.png", true);
        });

        // Mark the receipt printer, then its test print.
        await Step("receipts", async () =>
        {
            var page = Page();
            // Uses the first printer flagged as a receipt printer; First throws if there is none.
            page.UseForReceiptsCommand.Execute(page.Printers.First(p => p.IsReceipt));
            await Render(window, dir, shots, "04-group-editor-receipt-printer.png", true);
            // The test print runs before the render so its result appears in the 80 mm shot. Save
            // then stores the receipts group.
            page.TestPrint(Group("receipts"));
            await Render(window, dir, shots, "05-test-print-80mm.png", true);
            page.Save(Group("receipts"));
        });

        // Cards, challans on the default printer, exam sheets on the laser.
        await Step("groups", async () =>
        {
            var page = Page();
            page.UseForCardsCommand.Execute(page.Printers.First(p => p.IsCard));
            page.TestPrint(Group("cards"));
            await Render(window, dir, shots, "06-test-print-card.png", true);
            page.Save(Group("cards"));
            // The challans group is pointed at whichever printer is flagged as the default, with
            // A4 paper and the dialog and fit options turned on.
            var defaultName = page.Printers.First(p => p.IsDefault).Name;
            var challans = Group("challans");
            page.Edit(challans);
            challans.EditPrinter = defaultName;
            challans.EditPaper = "a4";
            challans.EditDialog = true;
            challans.EditFit = true;
            await Render(window, dir, shots, "07-group-editor-challans.png", true);
            page.TestPrint(challans);
            page.Save(challans);

            var exams = Group("exams");
            page.Edit(exams);
            exams.EditPrinter = "Canon LBP2900 (Exam cell)";
            exams.EditPaper = "a4";
            exams.EditCopies = "2";
            // The exams group is saved before its test print, unlike the other groups, so the test
            // runs against the saved settings.
            page.Save(exams);
            page.TestPrint(Group("exams"));
            await Render(window, dir, shots, "08-test-print-paper-out.png", true);

            // Reopening the printers page shows the list with all four groups set up.
            await shell.OpenAsync("printers");
            await Render(window, dir, shots, "09-printers-set-up.png", true);
        });

        // The same page, the editor and the hint, in اردو.
        await Step("urdu", async () =>
        {
            shell.ToggleLanguageCommand.Execute(null);
            await shell.OpenAsync("printers");
            await Render(window, dir, shots, "10-printers-urdu.png", true);
            var page = Page();
            // Opens the receipts editor and runs a test print so the Urdu editor shot shows both.
            page.Edit(Group("receipts"));
            page.TestPrint(Group("receipts"));
            await Render(window, dir, shots, "11-group-editor-urdu.png", true);
            // The hint is switched on before navigating home so the home page shows it.
            shell.PrinterHint = true;
            await shell.OpenAsync("home");
            await Render(window, dir, shots, "12-first-sign-in-hint-urdu.png", false);
            shell.PrinterHint = false;
            shell.ToggleLanguageCommand.Execute(null);
        });

        // The receipt on the 80 mm roll, the 58 mm roll, and the 80 mm roll in اردو,
        // each in a window moved off the visible monitor.
        await Step("receipt rolls", async () =>
        {
            var api = _services!.GetRequiredService<DraraRixApi>();
            var printer = _services!.GetRequiredService<DocumentPrinter>();
            var store = _services!.GetRequiredService<LocalStore>();
            // Throws when no receipt with a snapshot exists, so Step logs the error and the roll
            // shots are skipped.
            var id = await BiggestReceiptAsync(api)
                ?? throw new InvalidOperationException("no receipt with a snapshot found in the demo data");

            // Opens a document window for the receipt, places it manually, sizes it, fits the
            // viewer to its height, renders it and closes it. Every roll shot therefore starts
            // from a fresh window.
            async Threading.Task Receipt(string name, double width)
            {
                var win = await DocumentWindow.OpenAsync(window, printer, id, DocumentPrinter.ReceiptCopies);
                win.WindowStartupLocation = WindowStartupLocation.Manual;
                win.Left = -4000; win.Top = 0;
                win.Width = width; win.Height = 1000;
                win.Viewer.FitToHeight();
                await Render(win, dir, shots, name, false);
                win.Close();
            }

            await Receipt("13-receipt-80mm-roll.png", 900);
            // setup is the saved printer setup loaded before any change.
            var setup = store.LoadPrinters();
            // The with-expression produces a receipts group whose paper is set to "roll58", so the
            // next window renders on the 58 mm roll.
            store.SavePrinters(setup.With("receipts", setup.Resolve("receipts", null) with { Paper = "roll58" }));
            await Receipt("14-receipt-58mm-roll.png", 900);
            store.SavePrinters(setup); // back to 80 mm
            // Switches language through L.Instance for the third receipt, then back to English.
            L.Instance.Use("ur");
            await Receipt("15-receipt-80mm-roll-urdu-window.png", 900);
            L.Instance.Use("en");
        });
    }

    /// <summary>The payroll shots' later steps: a paid run, tax and fund, certificates, the register and اردو.</summary>
    sealed partial class PayrollCapture
    {
        /// <summary>
        /// Renders the first run whose status is "paid", and does nothing when no paid run exists.
        /// </summary>
        internal async Threading.Task PaidRunAsync()
        {
            var run = (await api.PayrollAsync()).Runs.FirstOrDefault(r => r.Status == "paid");
            if (run is null) return;
            await OpenRunAsync(run.Id);
            await Render(window, dir, PayrollShots, "07-run-paid.png", true);
        }

        /// <summary>
        /// Captures the tax and fund page, then opens and closes forms on it. Each form is toggled
        /// open for its render and toggled again to close it, so the page is left as it was.
        /// </summary>
        internal async Threading.Task TaxAndFundAsync()
        {
            await shell.OpenAsync("taxfund");
            await Render(window, dir, PayrollShots, "08-tax-and-fund.png", true);
            if (shell.Page is not TaxFundViewModel tf) return;
            var due = tf.Months.FirstOrDefault(m => m.CanRecord);
            if (due is not null)
            {
                tf.ToggleMonthCommand.Execute(due);
                // The CPR number is typed into the month row so the deposit form shows a filled
                // field.
                due.CprNo = "IT20261110482910";
                await Render(window, dir, PayrollShots, "09-record-deposit-form.png", false);
                tf.ToggleMonthCommand.Execute(due);
            }
            // The loan form is opened for the first member that can borrow, if any.
            var member = tf.Members.FirstOrDefault(m => m.CanLend);
            if (member is not null)
            {
                tf.ToggleLendCommand.Execute(member);
                await Render(window, dir, PayrollShots, "10-fund-loan-form.png", true);
                tf.ToggleLendCommand.Execute(member);
            }
        }

        /// <summary>
        /// Needs the tax and fund page left open by TaxAndFundAsync with data loaded; otherwise it
        /// returns.
        /// </summary>
        internal async Threading.Task TaxYearAsync()
        {
            if (shell.Page is not TaxFundViewModel tf || tf.Data is not { } data) return;
            // The latest earlier year that has certificates, else the current one.
            for (var year = data.Current - 1; year >= Math.Max(2024, data.Current - 4); year--)
            {
                await tf.LoadYearAsync(year);
                if (tf.Certificates.Count > 0) break;
            }
            // Certificates reflect the last year loaded, so when every earlier year was empty the
            // current year is loaded again. Current is also loaded when the loop never runs, as
            // when Current is 2024.
            if (tf.Certificates.Count == 0) await tf.LoadYearAsync(data.Current);
            // The file name takes the year actually loaded, for example 11-tax-year-2025.png.
            await Render(window, dir, PayrollShots, $"11-tax-year-{tf.Data?.Year}.png", true);
            var first = tf.Certificates.FirstOrDefault();
            if (first is null) return;
            // Prints certificates for the selected year and the first certificate's staff member.
            var printed = await api.PrintTaxCertificatesAsync(tf.Data!.Year, first.C.Staff.Id);
            // A separate print window is opened for each of the two renders, which go to the
            // payroll folder and the documents folder at 1280 wide.
            await RenderPrintAsync(PayrollPrintWindow.OpenCertificates(window, api, printed), PayrollShots, "12-salary-tax-certificate-print.png", 1280);
            await RenderPrintAsync(PayrollPrintWindow.OpenCertificates(window, api, printed), DocShots, "08-salary-tax-certificate.png", 1280);
        }

        internal async Threading.Task StaffRegisterAsync()
        {
            // The invariant culture keeps the yyyy-MM month text independent of the current UI
            // language.
            var month = DateTime.Today.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            var register = await api.PrintStaffAttendanceAsync(month);
            await RenderPrintAsync(PayrollPrintWindow.OpenRegister(window, api, register), DocShots, "09-staff-attendance-register.png", 1440);
        }

        /// <summary>
        /// Renders the payroll pages in Urdu. The language toggle is undone in finally, so it is
        /// restored even if a render throws.
        /// </summary>
        internal async Threading.Task UrduAsync()
        {
            shell.ToggleLanguageCommand.Execute(null);
            try
            {
                await shell.OpenAsync("payroll");
                await Render(window, dir, PayrollShots, "13-payroll-urdu.png", true);
                // The run shot is taken only when draft holds a non-empty run id.
                if (draft?.RunId is { Length: > 0 } runId)
                {
                    await OpenRunAsync(runId);
                    await Render(window, dir, PayrollShots, "14-run-urdu.png", false);
                }
                await shell.OpenAsync("taxfund");
                await Render(window, dir, PayrollShots, "15-tax-and-fund-urdu.png", true);
            }
            finally
            {
                shell.ToggleLanguageCommand.Execute(null);
            }
        }
    }

    /// <summary>The services shots' state and step wrappers.</summary>
    sealed partial class ServiceCapture
    {
        /// <summary>
        /// These public fields start as null! and must be assigned before Step or InUrdu is called.
        /// </summary>
        public string dir = null!;
        public ShellViewModel shell = null!;
        public MainWindow window = null!;
        public string routeId = null!;
        public DraraRixApi api = null!;
        public App app = null!;

        /// <summary>
        /// Logs any exception with the "services" tag. It always closes the shell's drawer
        /// afterwards, so a drawer opened by one step never shows in the next.
        /// </summary>
        internal async Threading.Task Step(string name, Func<Threading.Task> run)
        {
            try
            {
                await run();
            }
            catch (Exception x)
            {
                await File.AppendAllTextAsync(Path.Combine(dir, "snapshot-errors.txt"),
                    $"[services: {name}] {x}{Environment.NewLine}");
            }
            finally
            {
                shell.CloseDrawer();
            }
        }

        /// <summary>
        /// Runs the given work with the language toggled and toggles it back in finally, even when
        /// the work throws.
        /// </summary>
        internal async Threading.Task InUrdu(Func<Threading.Task> run)
        {
            shell.ToggleLanguageCommand.Execute(null);
            try
            {
                await run();
            }
            finally
            {
                shell.ToggleLanguageCommand.Execute(null);
            }
        }
    }
}
