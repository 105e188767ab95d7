/*
 * Drives the shown main window through scripted sign-in and page flows and saves a PNG of each
 * state into named subfolders of dir, with the command-line arguments choosing the flow. After the
 * window is placed off-screen, one of four paths runs: role shots only, a first-run sequence, a
 * comma-separated --only subset, or the full tour. The full tour signs in as a cashier to post a
 * payment and count the drawer, then signs out and visits every distinct menu item as the owner in
 * English and Urdu, then runs a fixed list of feature sets. The steps depend on shell.Page holding
 * the view model of the page just opened, so each cast assumes the preceding command navigated
 * there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop;

public partial class App : Application
{
    private async Task CaptureScreenshotsAsync(string[] args, MainWindow window, ShellViewModel shell, string dir)
    {
        // Creating the folder first lets every Render call write into it, and the call does
        // nothing if the folder already exists.
        Directory.CreateDirectory(dir);
        // Manual placement makes WPF keep the Left and Top values below instead of centring the
        // window, so the window renders at a full size while sitting off the visible desktop.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = -4000;
        window.Top = 0;
        window.Width = 1440;
        // Falls back to a height of 1000 when the --height value is missing or is not an integer.
        window.Height = int.TryParse(Arg(args, "--height"), out var height) ? height : 1000;
        // Showing the window without activating it keeps it from taking focus while it renders.
        window.ShowActivated = false;
        window.Show();
        // This one password is used for the --only, cashier and owner sign-ins below.
        var password = Arg(args, "--password") ?? "demo1234";

        // The role-window path returns before the role store is replaced and before any server
        // connection is made.
        if (args.Contains("--role-window"))
        {
            await RoleShotsAsync(window, shell, dir);
            return;
        }

        _services.GetRequiredService<RoleEnvironment>().Store = new SnapshotHostRoleStore();
        await shell.StartAsync();
        // StartAsync can land on another page, so the connect page is forced so that the cast on
        // the next line holds.
        if (shell.Page is not ConnectViewModel) shell.ShowConnect();
        var connect = (ConnectViewModel)shell.Page;
        connect.Address = Arg(args, "--server") ?? "http://localhost:8100";
        await Render(window, dir, "01-sign-in", "01-connect-to-campus-server.png", false);
        // The splash and Urdu connect shots are skipped for first-run and --only runs.
        if (!args.Contains("--first-run") && Arg(args, "--only") == null)
        {
            await SplashShotAsync(dir);
            await ConnectUrduShotAsync(window, dir);
        }
        // The later casts to SignInViewModel expect a successful connection test to leave the
        // shell on the sign-in page; any other page there makes those casts throw.
        await connect.TestCommand.ExecuteAsync(null);

        if (args.Contains("--first-run"))
        {
            await FirstRunShotsAsync(window, shell, dir);
            return;
        }

        var only = Arg(args, "--only");
        if (only != null)
        {
            var signIn = (SignInViewModel)shell.Page;
            signIn.Login = Arg(args, "--user") ?? "owner@sunrise.demo";
            // Entries are trimmed, so "sign-in, exams" still matches "sign-in".
            if (only.Split(',', StringSplitOptions.TrimEntries).Contains("sign-in"))
            {
                await Render(window, dir, "01-sign-in", "02-sign-in.png", false);
                await SignInShotsAsync(window, signIn, dir);
            }
            // Sign-in happens whether or not "sign-in" was requested, because every set needs a
            // signed-in session.
            await signIn.SignInCommand.ExecuteAsync(password);
            // If the language is Urdu after sign-in, it is toggled back so the sets start in
            // English.
            if (L.Instance.IsUrdu) shell.ToggleLanguageCommand.Execute(null);

            // Keys with no entry here, such as "sign-in" or a typo, are skipped by the TryGetValue
            // check below.
            var sets = new Dictionary<string, Func<Task>>
            {
                ["admissions"] = () => AdmissionsShotsAsync(window, shell, dir),
                ["documents"] = () => DocumentShotsAsync(window, shell, dir),
                ["monthly"] = () => MonthlyShotsAsync(window, shell, dir),
                ["bank"] = () => BankShotsAsync(window, shell, dir),
                ["attendance"] = () => AttendanceShotsAsync(window, shell, dir),
                ["timetable"] = () => TimetableShotsAsync(window, shell, dir),
                ["academics"] = () => AcademicsShotsAsync(window, shell, dir),
                ["exams"] = () => ExamsShotsAsync(window, shell, dir),
                ["examdocs"] = () => ExamDocsShotsAsync(window, shell, dir),
                ["staff"] = () => StaffShotsAsync(window, shell, dir),
                ["payroll"] = () => PayrollShotsAsync(window, shell, dir),
                ["accounts"] = () => AccountsShotsAsync(window, shell, dir),
                ["services"] = () => ServicesShotsAsync(window, shell, dir),
                ["home"] = () => HomeShotsAsync(window, shell, dir),
                ["reports"] = () => ReportsShotsAsync(window, shell, dir),
                ["ops"] = () => OpsShotsAsync(window, shell, dir),
                ["settings"] = () => SettingsShotsAsync(window, shell, dir),
                ["licence"] = () => LicenceShotsAsync(window, shell, dir),
                ["updates"] = () => UpdateShotsAsync(window, shell, dir),
                ["printers"] = () => PrintersShotsAsync(window, shell, dir),
                ["help"] = () => HelpShotsAsync(window, shell, dir),
                ["menu"] = () => MenuShotsAsync(window, shell, dir),
                ["lists"] = () => ListShotsAsync(window, shell, dir),
            };
            // Sets run in the order given, and a repeated key runs its set again; for example
            // "--only exams,home" runs the exam shots and then the home shots.
            foreach (var key in only.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (sets.TryGetValue(key, out var run)) await run();
            }
            // A set may leave Urdu active, so the language is reset before returning.
            if (L.Instance.IsUrdu) shell.ToggleLanguageCommand.Execute(null);
            return;
        }

        // Cashier: sign in, take a payment, print, then count the drawer.
        var cashier = (SignInViewModel)shell.Page;
        cashier.Login = Arg(args, "--cashier") ?? "0333-1112233";
        await Render(window, dir, "01-sign-in", "02-sign-in.png", false);
        await SignInShotsAsync(window, cashier, dir);
        await cashier.SignInCommand.ExecuteAsync(password);
        if (L.Instance.IsUrdu) shell.ToggleLanguageCommand.Execute(null);

        await shell.OpenCounterAsync();
        var counter = (CounterViewModel)shell.Page;
        await Render(window, dir, "02-fee-counter", "01-counter-ready.png", false);
        counter.Query = Arg(args, "--query") ?? "A-00013";
        // Polls every 100 ms up to 100 times, about ten seconds, for the query lookup to fill
        // Account, then renders whether or not it arrived.
        for (var i = 0; i < 100 && counter.Account == null; i++)
            await Task.Delay(100);
        await Render(window, dir, "02-fee-counter", "02-student-account.png", false);
        counter.Amount = Arg(args, "--amount") ?? "1000";
        counter.Review();
        await Render(window, dir, "02-fee-counter", "03-review-before-post.png", false);
        await counter.PostCommand.ExecuteAsync(null);
        await Render(window, dir, "02-fee-counter", "04-payment-saved.png", false);

        var printer = _services.GetRequiredService<DocumentPrinter>();
        // Posted is null-checked, so a failed post skips the receipt shot instead of throwing.
        var receipt = counter.Posted?.SnapshotId;
        if (receipt != null)
            await RenderDocument(window, printer, receipt, dir, "01-receipt-two-copies.png");
        // Only the first challan that has a snapshot id is rendered.
        var challan = counter.Extras?.Challans?.FirstOrDefault(c => c.SnapshotId != null)?.SnapshotId;
        if (challan != null)
            await RenderDocument(window, printer, challan, dir, "02-bank-challan-three-copies.png");

        await shell.OpenAsync("drawer");
        await Render(window, dir, "03-cash-drawer", "01-drawer-live.png", false);
        // The pattern match skips the counting shot when the drawer page did not open or has no
        // live drawer.
        if (shell.Page is DrawerViewModel drawer && drawer.Drawer is { } live)
        {
            // Splits the expected cash less 50 across the notes in list order, taking as many of
            // each as fit; with an expected 1550 and notes 1000, 500, 100, 50, the remaining 1500
            // gives one 1000, one 500 and nothing else. The 50 held back matches the note set
            // below. The cast drops any fraction of Expected.
            var remaining = (int)live.Expected - 50;
            foreach (var note in drawer.Denominations)
            {
                var count = remaining / note.Value;
                // Notes with a count of zero are left blank.
                if (count > 0) note.Count = count.ToString(CultureInfo.InvariantCulture);
                remaining -= count * note.Value;
            }
            drawer.Notes = "Rs 50 given as change from personal float";
            // The second handover entry is chosen, and the choice is skipped when there is only
            // one entry.
            if (drawer.Handover.Count > 1) drawer.HandTo = drawer.Handover[1];
            await Render(window, dir, "03-cash-drawer", "02-drawer-counting.png", false);
        }

        // Owner: every page in the menu, in both languages.
        shell.SignOut();
        var owner = (SignInViewModel)shell.Page;
        // SignOut is expected to leave the sign-in page active, which the cast above relies on.
        owner.Login = Arg(args, "--user") ?? "owner.demo";
        await owner.SignInCommand.ExecuteAsync(password);
        if (L.Instance.IsUrdu) shell.ToggleLanguageCommand.Execute(null);

        // Maps each menu key to an output folder, with several keys sharing a folder; keys not
        // listed fall back to "99-other" when rendering.
        var folders = new Dictionary<string, string>
        {
            ["counter"] = "02-fee-counter",
            ["drawer"] = "03-cash-drawer",
            ["charges"] = "04-extra-charges",
            ["students"] = "06-students",
            ["messages"] = MessageShots,
            ["notifications"] = MessageShots,
            ["sync"] = SyncShots,
            ["backups"] = SyncShots,
            ["settings"] = "34-settings",
            ["users"] = "34-settings",
            ["fees-settings"] = "34-settings",
            ["online-settings"] = "34-settings",
            ["biometric"] = "34-settings",
            ["documents"] = "34-settings",
            ["support"] = "34-settings",
            ["subscription"] = "34-settings",
            ["licence"] = "36-licence",
            ["home"] = HomeShots,
            ["setup"] = HomeShots,
            ["reports"] = ReportShots,
            ["metrics"] = ReportShots,
            ["accounts"] = AccountsShots,
            ["accounts-book"] = AccountsShots,
            ["accounts-statement"] = AccountsShots,
            ["budget"] = AccountsShots,
            ["assets"] = AccountsShots,
            ["inquiries"] = "24-inquiries",
            ["transport"] = "25-transport",
            ["library"] = "26-library",
            ["store"] = "27-store",
            ["hostel"] = "28-hostel",
            ["board"] = "29-board",
            ["staff"] = StaffShotsDir,
            ["staff-attendance"] = StaffShotsDir,
            ["staff-leave"] = StaffShotsDir,
            ["payroll"] = PayrollShots,
            ["taxfund"] = PayrollShots,
            ["exams"] = ExamShots,
            ["attendance-today"] = AttendanceShotsDir,
            ["today"] = AttendanceShotsDir,
            ["corrections"] = AttendanceShotsDir,
            ["leave"] = AttendanceShotsDir,
            ["timetable"] = TimetableShots,
            ["substitutions"] = TimetableShots,
            ["diary"] = DiaryShots,
            ["notices"] = DiaryShots,
            ["promotion"] = PromotionShots,
            ["classes"] = ClassesShots,
            ["monthly"] = MonthlyShots,
            ["concessions"] = ConcessionShots,
            ["online"] = "12-online-payments",
            ["bank"] = "13-bank-statements",
            ["admissions"] = AdmissionsShots,
            ["import"] = AdmissionsShots,
            ["id-cards"] = "08-id-cards",
            ["certificates"] = "09-certificates",
        };

        // The language is toggled once, at the start of the Urdu pass, which relies on the reset
        // above having left English active.
        foreach (var lang in new[] { "en", "ur" })
        {
            if (lang == "ur") shell.ToggleLanguageCommand.Execute(null);
            var suffix = lang == "ur" ? "-urdu" : "";
            // DistinctBy drops a key that appears in more than one menu section, and ToList fixes
            // the list before navigation begins.
            foreach (var item in shell.Nav.SelectMany(s => s.Items).DistinctBy(i => i.Key).ToList())
            {
                await shell.GoAsync(item);
                // Opening the first batch makes the charges capture show its details.
                if (shell.Page is ChargesViewModel charges && charges.Batches.Count > 0)
                    charges.Batches[0].Expanded = true;
                await Render(window, dir, folders.GetValueOrDefault(item.Key, "99-other"), $"owner-{item.Key}{suffix}.png", false);

                // The drill-down into a student runs only on the students page, and only when it
                // has rows.
                if (shell.Page is not StudentsViewModel students || students.Rows.Count <= 0) continue;
                students.Owes = true;
                // Pauses after setting Owes before the rows are read.
                await Task.Delay(600);
                var row = students.Rows.FirstOrDefault() ?? students.Rows[0];
                await students.OpenCommand.ExecuteAsync(row.Id);
                await Render(window, dir, "06-students", $"student-360{suffix}.png", true);

                // The edit and guardian shots are taken only in the English pass, so they have no
                // Urdu variant.
                if (lang != "en" || shell.Page is not StudentViewModel student) continue;
                student.EditCommand.Execute("details");
                await Render(window, dir, "06-students", "edit-details.png", false);
                // Each tab is selected on the edit drawer opened above and captured in turn.
                foreach (var tab in new[] { "section", "leave" })
                {
                    ((StudentEditViewModel)shell.Drawer).ShowTabCommand.Execute(tab);
                    await Render(window, dir, "06-students", $"edit-{tab}.png", false);
                }
                // The drawer is closed before the guardian actions so that they act on the student
                // page.
                shell.CloseDrawer();
                student.Guardians.FirstOrDefault()?.ToggleCommand.Execute("rights");
                student.StartAddingCommand.Execute(null);
                await Render(window, dir, "06-students", "guardian-add.png", false);
                // Cancelling the add form leaves the student page as it was before the next menu
                // item is opened.
                student.CancelAddingCommand.Execute(null);
            }
        }
        // Returns to English after the Urdu pass.
        shell.ToggleLanguageCommand.Execute(null);

        // Runs 17 of the 23 sets that --only can name, in a fixed order; licence, updates,
        // printers, help, menu and lists are reachable only through --only.
        await AdmissionsShotsAsync(window, shell, dir);
        await DocumentShotsAsync(window, shell, dir);
        await MonthlyShotsAsync(window, shell, dir);
        await BankShotsAsync(window, shell, dir);
        await AttendanceShotsAsync(window, shell, dir);
        await TimetableShotsAsync(window, shell, dir);
        await AcademicsShotsAsync(window, shell, dir);
        await ExamsShotsAsync(window, shell, dir);
        await ExamDocsShotsAsync(window, shell, dir);
        await StaffShotsAsync(window, shell, dir);
        await PayrollShotsAsync(window, shell, dir);
        await AccountsShotsAsync(window, shell, dir);
        await ServicesShotsAsync(window, shell, dir);
        await HomeShotsAsync(window, shell, dir);
        await ReportsShotsAsync(window, shell, dir);
        await OpsShotsAsync(window, shell, dir);
        await SettingsShotsAsync(window, shell, dir);
        // Waits 300 ms after the last set before the method returns.
        await Task.Delay(300);
    }
}
