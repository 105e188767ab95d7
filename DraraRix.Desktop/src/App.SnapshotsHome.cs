/*
 * Renders the owner home, the compact icon menu, the setup checklist and their Urdu versions into
 * the HomeShots folder. Each entry method hands its work to SafelyHome, which logs any exception
 * to snapshot-errors.txt under a home tag instead of letting it stop the run. After each licence
 * refresh the licence banner is cleared, so the pictures show no trial day count taken from the
 * clock.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DraraRix.Client;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.ViewModels;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop;

public partial class App
{
    /// <summary>
    /// Static, and writes synchronously with AppendAllText. Each line is tagged "[home: name]" so
    /// failures can be told apart in the shared error file.
    /// </summary>
    private static async Task SafelyHome(string dir, string name, Func<Task> run)
    {
        try
        {
            await run();
        }
        catch (Exception ex)
        {
            File.AppendAllText(Path.Combine(dir, "snapshot-errors.txt"), $"[home: {name}] {ex}{Environment.NewLine}");
        }
    }

    /// <summary>
    /// The owner home beside the menu as icons.
    /// </summary>
    private async Task SnapshotHomeMenuAsync(string dir)
    {
        // The two captures are wrapped separately, so a failure on the home page still lets the
        // icon-menu shot run.
        await SafelyHome(dir, "home", () => SnapshotHomeMenuCoreAsync(dir));
        await SafelyHome(dir, "menu as icons", () => SnapshotMenuAsIconsAsync(dir));
    }

    private async Task SnapshotHomeMenuCoreAsync(string dir)
    {
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;

        await shell.OpenAsync("home");
        // The refresh can set the banner, so the banner is cleared after it, not before.
        await shell.RefreshLicenceAsync();
        shell.LicenceBanner = null;                       // trial days change with the machine's clock
        await Render(window, dir, HomeShots, "01-owner-home.png");
        await Render(window, dir, HomeShots, "02-owner-home-full.png", full: true);
    }

    private async Task SnapshotMenuAsIconsAsync(string dir)
    {
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;

        // The header toggle, set back once the picture is taken.
        shell.MenuCompact = true;
        // The finally block restores the full menu even when rendering throws, so later shots show
        // the normal layout.
        try { await Render(window, dir, HomeShots, "06-menu-as-icons.png"); }
        finally { shell.MenuCompact = false; }
    }

    /// <summary>
    /// The setup checklist of a ready school.
    /// </summary>
    private async Task SnapshotSetupChecklistAsync(string dir)
    {
        await SafelyHome(dir, "setup checklist", () => SnapshotSetupChecklistCoreAsync(dir));
    }

    private async Task SnapshotSetupChecklistCoreAsync(string dir)
    {
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;
        await shell.OpenAsync("setup");
        await Render(window, dir, HomeShots, "03-setup-checklist.png", full: true);
    }

    private async Task SnapshotHomeMenuUrduAsync(string dir)
    {
        await SafelyHome(dir, "home and menu in Urdu", () => SnapshotHomeMenuUrduCoreAsync(dir));
    }

    private async Task SnapshotHomeMenuUrduCoreAsync(string dir)
    {
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;

        // The trial banner shows days from the viewing machine's clock, so
        // drop it here as well.
        shell.ToggleLanguageCommand.Execute(null);
        // Opening home after the toggle redraws the page in Urdu. The refresh-then-clear order
        // matches the English capture.
        await shell.OpenAsync("home");
        await shell.RefreshLicenceAsync();
        shell.LicenceBanner = null;
        await Render(window, dir, HomeShots, "04-owner-home-urdu.png", full: true);
        // Taken without the full flag, so only the visible window with the menu is captured.
        await Render(window, dir, HomeShots, "07-menu-urdu.png");

        await shell.OpenAsync("setup");
        await Render(window, dir, HomeShots, "05-setup-checklist-urdu.png", full: true);
    }
}
