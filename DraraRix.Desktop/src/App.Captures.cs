/*
 * Shared helpers for the screenshot run. Shot runs one capture only if its name passes the filter,
 * and it logs any exception instead of rethrowing. ShotSheet renders a separate window and then
 * closes it. OpenRun resolves a payroll run view model, points it at a run id and shows it in the
 * shell.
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
using WpfWindow = System.Windows.Window;

namespace DraraRix.Desktop;

public partial class App
{
    // One independent screen: log a failure and keep recording, so a dead
    // shot never costs the gallery every photo taken after it.
    async Task Shot(string[] only, string dir, string name, Func<Task> run)
    {
        // An empty filter runs every shot, and a non-empty one runs only listed names: with only =
        // {"sync"}, a shot named "classes" returns here.
        if (only.Length > 0 && !only.Contains(name))
            return;
        try
        {
            await run();
        }
        catch (Exception e)
        {
            File.AppendAllText(
                Path.Combine(dir, "snapshot-errors.txt"),
                $"[ops: {name}] {e}{Environment.NewLine}");
        }
    }

    async Task ShotSheet(string dir, WpfWindow sheet, string category, string name, int width = 1280)
    {
        sheet.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
        // A left edge of -4000 places the sheet outside the visible desktop while it renders, with
        // a fixed 1000 height and the caller's width.
        sheet.Left = -4000;
        sheet.Top = 0;
        sheet.Width = width;
        sheet.Height = 1000;
        await Render(sheet, dir, category, name, false);
        sheet.Close();
    }

    async Task<PayrollRunViewModel> OpenRun(
        IServiceProvider services,
        ShellViewModel shell,
        string runId)
    {
        var run = services.GetRequiredService<PayrollRunViewModel>();
        // RunId is set before ShowAsync so the page is shown for that run.
        run.RunId = runId;
        await shell.ShowAsync(run);
        return run;
    }
}
