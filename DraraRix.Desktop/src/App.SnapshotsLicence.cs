/*
 * Captures the licence page and the screens that depend on licence state into the 36-licence
 * folder: not activated, the request-code panel, the restricted banner, an imported offline code,
 * counter pairing and the trial-ending banner, in English and Urdu. SnapshotLicenceAsync runs six
 * steps in order, each wrapped so a failure is appended to snapshot-errors.txt and the rest
 * continue. The order matters because the steps change shared state. The unactivated shots come
 * before any code is imported, the two imports run one after the other, and the pairing step signs
 * out last. Codes come from ReadSecret.
 */
using System;
using System.IO;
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
    /// The DraraRix Service page: trial, an offline code arriving through the page's own button, pairing a counter, the restricted shell banner and
    /// the trial-ending warning. Ends signed out so the next argument signs in
    /// with the real password again.
    /// </summary>
    private async Task SnapshotLicenceAsync(string dir)
    {
        // Logs the exception under a "licence <what>:" prefix and swallows it, so the steps after
        // a failed one still run.
        async Task Safely(string what, Func<Task> run)
        {
            try
            {
                await run();
            }
            catch (Exception ex)
            {
                await File.AppendAllTextAsync(Path.Combine(dir, "snapshot-errors.txt"),
                    "licence " + what + ": " + ex + Environment.NewLine);
            }
        }

        // Both not-activated steps run before any import, while the machine still has no licence.
        await Safely("not activated", () => SnapshotLicenceNotActivatedAsync(dir));
        await Safely("restricted banner", () => SnapshotLicenceRestrictedAsync(dir));
        await Safely("in Urdu", () => SnapshotLicenceUrduAsync(dir));
        await Safely("activated", () => SnapshotLicenceActivatedAsync(dir));
        await Safely("trial ending", () => SnapshotLicenceTrialEndingAsync(dir));
        // Runs last because it signs out; the next argument must sign in again.
        await Safely("counter pairing", () => SnapshotCounterPairingAsync(dir));
    }

    /// <summary>
    /// Uses "as", so it returns null instead of throwing when the shell is on another page. Callers
    /// check for that.
    /// </summary>
    private LicenceViewModel? Licence() => _services!.GetRequiredService<ShellViewModel>().Page as LicenceViewModel;

    private async Task SnapshotLicenceNotActivatedAsync(string dir)
    {
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;

        await shell.OpenAsync("licence");
        await Render(window, dir, "36-licence", "01-not-activated.png", full: true);

        // The same button the licensee's own machine offers: ask for a code.
        if (Licence() is { } licence)
        {
            // Opens the offline panel, where a code can be requested and pasted.
            await licence.ToggleOfflineCommand.ExecuteAsync(null);
            await Render(window, dir, "36-licence", "02-request-code.png", full: true);
        }
    }

    private async Task SnapshotLicenceRestrictedAsync(string dir)
    {
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;

        await shell.OpenAsync("students");
        // Gives the students page 400 ms to settle so the restricted banner is on screen when it
        // is rendered.
        await Task.Delay(400);
        await Render(window, dir, "36-licence", "03-restricted-banner.png");
    }

    private async Task SnapshotLicenceUrduAsync(string dir)
    {
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;

        shell.ToggleLanguageCommand.Execute(null);
        await shell.OpenAsync("licence");
        if (Licence() is { } licence)
        {
            // Opens the offline panel in Urdu too, so the Urdu shot matches the English
            // request-code picture.
            await licence.ToggleOfflineCommand.ExecuteAsync(null);
        }
        await Render(window, dir, "36-licence", "04-not-activated-urdu.png", full: true);

        await shell.OpenAsync("students");
        await Task.Delay(400);
        await Render(window, dir, "36-licence", "05-restricted-banner-urdu.png");
        // Restores the starting language for the activation step that follows.
        shell.ToggleLanguageCommand.Execute(null);
    }

    private async Task SnapshotLicenceActivatedAsync(string dir)
    {
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;

        await shell.OpenAsync("licence");
        var licence = Licence();
        // Nothing is captured if the shell did not land on the licence page.
        if (licence is null) return;

        await licence.ToggleOfflineCommand.ExecuteAsync(null);
        // The code comes through ReadSecret; the import below relies on it being valid.
        licence.OfflineCode = ReadSecret("EB_LICENCE_CODE_A");
        await Render(window, dir, "36-licence", "06-offline-code-pasted.png", full: true);

        // Import, then pairing: the pairing shot follows activation, after the trial state is
        // shown.
        await licence.ImportOfflineCommand.ExecuteAsync(null);
        await Render(window, dir, "36-licence", "07-activated-trialing.png", full: true);

        await licence.PairCommand.ExecuteAsync(null);
        await Render(window, dir, "36-licence", "08-pair-a-counter.png", full: true);

        // The activated page is captured in Urdu and then the language is switched back.
        shell.ToggleLanguageCommand.Execute(null);
        await Render(window, dir, "36-licence", "09-activated-urdu.png", full: true);
        shell.ToggleLanguageCommand.Execute(null);
    }

    /// <summary>The banner the owner sees a few days before the restricted shell replaces the screens.</summary>
    private async Task SnapshotLicenceTrialEndingAsync(string dir)
    {
        var code = ReadSecret("EB_LICENCE_CODE_B");
        // Returns without logging when the secret is null or empty, so this step is simply
        // skipped.
        if (code is not { Length: > 0 }) return;

        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;

        await shell.OpenAsync("licence");
        var licence = Licence();
        if (licence is null) return;

        await licence.ToggleOfflineCommand.ExecuteAsync(null);
        licence.OfflineCode = code;
        // Imports the second code over the current licence state, then opens students so the
        // banner shows there.
        await licence.ImportOfflineCommand.ExecuteAsync(null);
        await shell.OpenAsync("students");
        await Task.Delay(400);
        await Render(window, dir, "36-licence", "10-trial-ending-banner.png");
    }

    /// <summary>
    /// What a licensed school's own counter shows until it is added to the licence: the sign-in box catching the "not added" rejection and turning into the six-digit pairing entry — in English and Urdu.
    /// </summary>
    private async Task SnapshotCounterPairingAsync(string dir)
    {
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;

        shell.SignOut();
        // If signing out does not leave the sign-in page, no pairing shot is taken.
        if (shell.Page is SignInViewModel signIn)
        {
            signIn.Error = L.Instance.Get("This computer is not added to the school’s licence yet. On the campus host open Settings → Licence → Pair a counter, then enter the 6-digit code here.");
            // NeedsPairing switches the sign-in box to the six-digit entry, and PairingCode fills
            // it with a sample code for the picture.
            signIn.NeedsPairing = true;
            signIn.PairingCode = "482 913";
            await Render(window, dir, "36-licence", "11-counter-pairing-entry.png");

            // Get returns text in the current language, so the error is fetched again after
            // switching to Urdu. The language then goes back to English.
            L.Instance.Use("ur");
            signIn.Error = L.Instance.Get("This computer is not added to the school’s licence yet. On the campus host open Settings → Licence → Pair a counter, then enter the 6-digit code here.");
            await Render(window, dir, "36-licence", "12-counter-pairing-entry-urdu.png");
            L.Instance.Use("en");
        }
    }
}
