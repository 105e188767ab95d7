/*
 * Captures the in-app help into the 39-help folder while signed in. It covers the guide opened
 * from home; help opened from the counter, monthly fees and licence pages; search results; several
 * guides in full; Urdu versions; and the integrity-locked sign-in screen. SnapshotHelpAsync runs
 * five steps in a fixed order, each wrapped so an exception is written to snapshot-errors.txt and
 * the next step still runs. Later steps reach the help page through Help(), which casts the
 * shell's current page, so they depend on the page an earlier step left open.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DraraRix.Client;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.ViewModels;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop;

public partial class App
{
    /// <summary>
    /// The help guides. Runs against the existing demo database (the password argument still signs in), so every screenshot is what a signed-in user sees. None of this changes recorded school data.
    /// </summary>
    private async Task SnapshotHelpAsync(string dir, string password)
    {
        // Appends the exception text to snapshot-errors.txt with a "help <what>:" prefix instead
        // of rethrowing. One broken capture then cannot stop the others.
        async Task Safely(string what, Func<Task> run)
        {
            try
            {
                await run();
            }
            catch (Exception ex)
            {
                await File.AppendAllTextAsync(Path.Combine(dir, "snapshot-errors.txt"),
                    "help " + what + ": " + ex + Environment.NewLine);
            }
        }

        await Safely("open", () => SnapshotOpenHelpAsync(dir));
        await Safely("from counter and monthly fees", () => SnapshotContextualHelpAsync(dir));
        // This step and the Urdu step assume the help page is still shown from the step before. If
        // that step failed, Help() may throw here and the failure is only logged.
        await Safely("search and the widest page", () => SnapshotHelpSearchAndWidthAsync(dir));
        await Safely("in Urdu", () => SnapshotHelpUrduAsync(dir));
        // The locked screen runs last because it signs out; it ends by signing back in.
        await Safely("locked sign-in", () => SnapshotIntegrityLockedAsync(dir, password));
    }

    /// <summary>
    /// A hard cast: it throws InvalidCastException when the shell is not on the help page, and the
    /// surrounding Safely wrapper records that.
    /// </summary>
    private HelpViewModel Help() => (HelpViewModel)_services!.GetRequiredService<ShellViewModel>().Page;

    private async Task SnapshotOpenHelpAsync(string dir)
    {
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;
        await shell.OpenAsync("home");
        await shell.OpenHelpAsync();
        await Render(window, dir, "39-help", "01-guides-install.png");
        await Render(window, dir, "39-help", "02-guides-install-full.png", full: true);
    }

    private async Task SnapshotContextualHelpAsync(string dir)
    {
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;

        // Help remembers the page we came from, so one button serves them all.
        await shell.OpenAsync("counter");
        await Render(window, dir, "39-help", "03-counter-with-help-button.png");
        await shell.OpenHelpAsync();
        await Render(window, dir, "39-help", "04-from-counter-collect-fees.png", full: true);

        await shell.OpenAsync("monthly");
        await shell.OpenHelpAsync();
        await Render(window, dir, "39-help", "05-from-monthly-fees.png", full: true);

        await shell.OpenAsync("licence");
        await shell.OpenHelpAsync();
        await Render(window, dir, "39-help", "06-from-licence-activate.png", full: true);
    }

    private async Task SnapshotHelpSearchAndWidthAsync(string dir)
    {
        var window = (MainWindow)MainWindow!;
        var help = Help()!;

        help.Query = "challan bank";
        await Render(window, dir, "39-help", "07-search-challan.png");
        // A query that should match no guide, for the empty-results picture.
        help.Query = "xyzzy";
        await Render(window, dir, "39-help", "08-search-nothing.png");
        // Clears the query so the guide captures below are not shown with a search still applied.
        help.Query = "";

        help.Show("exams-and-result-cards");
        await Render(window, dir, "39-help", "09-exams-and-result-cards.png", full: true);

        help.Show("take-attendance");
        await Render(window, dir, "39-help", "10-take-attendance.png", full: true);

        help.Show("staff-and-payroll");
        await Render(window, dir, "39-help", "11-staff-and-payroll.png", full: true);

        help.Show("software-updates");
        await Render(window, dir, "39-help", "12-software-updates.png", full: true);
    }

    private async Task SnapshotHelpUrduAsync(string dir)
    {
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;

        // The language toggle leaves the help page open, so Help() below still finds it.
        shell.ToggleLanguageCommand.Execute(null);
        var help = Help()!;
        help.Show("collect-fees");
        await Render(window, dir, "39-help", "13-collect-fees-urdu.png");
        await Render(window, dir, "39-help", "14-collect-fees-urdu-full.png", full: true);

        help.Show("admissions-and-students");
        await Render(window, dir, "39-help", "15-admissions-urdu.png", full: true);

        help.Query = "رسید";
        await Render(window, dir, "39-help", "16-search-urdu.png");
        help.Query = "";
        // Toggles back to the starting language before the locked-screen step runs.
        shell.ToggleLanguageCommand.Execute(null);
    }

    /// <summary>
    /// The screen a machine shows when files were changed or added outside an update, before anyone signs in.
    /// Then signs back in with the real password, so a following list still shows real data.
    /// </summary>
    private async Task SnapshotIntegrityLockedAsync(string dir, string password)
    {
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;

        string reason = "An DraraRix program file was changed, removed or added: changed: server/DraraRix.Core.dll.";

        // Signs out first so the locked message appears on the sign-in screen rather than over a
        // session.
        shell.SignOut();
        shell.ShowLocked(L.T(IntegrityLockedTemplate, ("reason", reason)));
        await Render(window, dir, "39-help", "17-integrity-locked-sign-in.png");

        // Switches the language directly. ShowLocked is then called again so the message is built
        // from the template in Urdu.
        L.Instance.Use("ur");
        shell.ShowLocked(L.T(IntegrityLockedTemplate, ("reason", reason)));
        await Render(window, dir, "39-help", "18-integrity-locked-sign-in-urdu.png");
        L.Instance.Use("en");

        // After ShowLocked the shell's page is the sign-in view model; the cast throws if it is
        // not.
        var signIn = (SignInViewModel)shell.Page;
        // Uses the --user argument when present, otherwise the demo owner login. Signing in with
        // the password argument lets later sections see real data again.
        signIn.Login = Arg(Environment.GetCommandLineArgs(), "--user") ?? "owner@sunrise.demo";
        await signIn.SignInCommand.ExecuteAsync(password);
    }
}
