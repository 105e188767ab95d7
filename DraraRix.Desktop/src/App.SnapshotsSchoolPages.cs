/*
 * Drives the classes, messages, notifications, sync, backup and Urdu screens of the running app
 * and renders each reached state into the screenshot gallery. Each method opens a page through the
 * shell, checks the type of the page's view model, then sets properties or runs commands before
 * rendering the main window. Editors and prompts are closed or cancelled after their shot so the
 * next state starts from the plain page. Missing data such as no section, batch or backup just
 * skips that shot, and language toggles are undone in finally blocks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.ViewModels;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;
using WpfApplication = System.Windows.Application;

namespace DraraRix.Desktop;

public partial class App : WpfApplication
{
    async Task CaptureClasses(
        ShellViewModel shell,
        MainWindow window,
        string dir)
    {
        await shell.OpenAsync("classes");
        await Render(window, dir, ClassesShots, "01-classes-sections.png", true);

        if (shell.Page is ClassesSettingsViewModel classes)
        {
            // The null-conditional chain yields null both when no class is running and when the
            // first running class has no sections, and either case skips the edit shot.
            var firstSection = classes.Running
                .FirstOrDefault()
                ?.Sections
                .FirstOrDefault();
            if (firstSection is not null)
            {
                classes.EditSection(firstSection);
                await Render(
                    window,
                    dir,
                    ClassesShots,
                    "02-section-edit.png",
                    false);
                classes.CloseSection();
            }

            var notRunning = classes.NotRunning.FirstOrDefault();
            if (notRunning is not null)
            {
                // The new-section form is opened for the first class not running and given the
                // name "A" so the shot shows a filled-in form.
                classes.AddSection(notRunning);
                classes.SectionName = "A";
                await Render(
                    window,
                    dir,
                    ClassesShots,
                    "03-section-new.png",
                    false);
                classes.CloseSection();
            }

            var running = classes.Running
                .FirstOrDefault()
                ?.Class;
            if (running is not null)
            {
                classes.EditClass(running);
                await Render(
                    window,
                    dir,
                    ClassesShots,
                    "04-class-edit.png",
                    false);
                classes.CancelClass();
            }
        }
    }

    async Task CaptureMessages(
        ShellViewModel shell,
        MainWindow window,
        string dir)
    {
        await shell.OpenAsync("messages");
        await Render(window, dir, MessageShots, "01-messages.png", true);

        if (shell.Page is MessagesViewModel messages)
        {
            // Targets the sections audience and ticks only the first section before estimating, so
            // the compose shot shows an estimate for a concrete audience.
            messages.Audience = "sections";
            var section = messages.Sections.FirstOrDefault();
            if (section is not null)
                section.On = true;
            messages.MessageTitle = "Science fair";
            messages.Text =
                "Class 5 science fair on Thursday at 10 am. " +
                "Parents are welcome.";
            await messages.EstimateNowAsync();
            await Render(
                window,
                dir,
                MessageShots,
                "02-compose-estimate.png",
                false);

            var account = messages.Data?.Account;
            // A real send happens only with an active sandbox account, a positive balance and
            // CanSend true; otherwise the sent shot is skipped.
            if (account is { Active: true, Account.Sandbox: true } &&
                account.Balance > 0 &&
                messages.CanSend)
            {
                await messages.SendAsync();
                // Polls at most 30 times at 2 seconds apart, about 60 seconds, until no outbox
                // message is "queued" or "sending". Null Data also ends the loop, and the shot is
                // rendered whether or not the loop timed out.
                for (var i = 0; i < 30; i += 1)
                {
                    if (!(messages.Data?.Outbox.Messages.Any(
                            m => m.Status is "queued" or "sending") ?? false))
                        break;
                    await Task.Delay(2000);
                    await messages.LoadAsync();
                }
                await Render(
                    window,
                    dir,
                    MessageShots,
                    "03-notice-sent.png",
                    true);
            }

            // Reuses the compose form for the dues audience with a new title and estimates again
            // for the reminder shot.
            messages.Audience = "dues";
            messages.MessageTitle = "November fee reminder";
            await messages.EstimateNowAsync();
            await Render(
                window,
                dir,
                MessageShots,
                "04-fee-reminder.png",
                false);

            var batch = messages.Batches.FirstOrDefault();
            if (batch is not null)
            {
                // Opens the first listed batch for the batch shot; with no batches this shot is
                // skipped.
                await messages.OpenBatchAsync(batch);
                await Render(
                    window,
                    dir,
                    MessageShots,
                    "05-batch-messages.png",
                    true);
            }
        }
    }

    async Task CaptureNotifications(
        ShellViewModel shell,
        MainWindow window,
        string dir)
    {
        await shell.OpenAsync("notifications");
        await Render(
            window,
            dir,
            MessageShots,
            "06-notifications.png",
            true);
        if (shell.Page is NotificationSettingsViewModel p)
        {
            var first = p.Rules.FirstOrDefault();
            if (first is not null)
            {
                // Setting Open expands the first rule for the words shot, and nothing here
                // collapses it again.
                first.Open = true;
                await Render(
                    window,
                    dir,
                    MessageShots,
                    "07-notification-words.png",
                    false);
            }
        }
    }

    async Task CaptureSync(
        ShellViewModel shell,
        MainWindow window,
        string dir)
    {
        await shell.OpenAsync("sync");
        if (shell.Page is not SyncStatusViewModel page)
            return;

        // The cloud URL and sync key come from the environment; if either is blank, or the page is
        // already linked, the connect step is skipped.
        var cloud = Environment.GetEnvironmentVariable(
            "EB_CAPTURE_CLOUD_URL");
        var key = Environment.GetEnvironmentVariable("EB_CAPTURE_SYNC_KEY");

        // The unlinked status shot is taken only when the page is not yet linked on arrival.
        if (!page.Linked)
            await Render(window, dir, SyncShots, "01-sync-status.png", true);

        if (page.NotLinked &&
            !string.IsNullOrWhiteSpace(cloud) &&
            !string.IsNullOrWhiteSpace(key))
        {
            page.CloudUrl = cloud;
            page.SyncKey = key;
            await page.ConnectCommand.ExecuteAsync(null);
            // A connect error ends this capture by throwing, before the linked shot is rendered.
            if (page.Error is { } cErr)
                throw new InvalidOperationException(
                    "Connect refused: " + cErr);
            await Render(window, dir, SyncShots, "02-sync-linked.png", true);
        }

        // From here the page must be linked, either before this run or by the connect above.
        if (!page.Linked)
            return;

        await page.SyncNowAsync();
        await Render(window, dir, SyncShots, "02-sync-now.png", true);

        shell.ToggleLanguageCommand.Execute(null);
        try
        {
            // The page is reopened after the language toggle, and the new view model is used for
            // the second sync.
            await shell.OpenAsync("sync");
            if (shell.Page is SyncStatusViewModel up)
            {
                await Render(
                    window,
                    dir,
                    SyncShots,
                    "08-sync-linked-urdu.png",
                    true);
                await up.SyncNowAsync();
                await Render(
                    window,
                    dir,
                    SyncShots,
                    "09-sync-now-urdu.png",
                    true);
            }
        }
        finally
        {
            shell.ToggleLanguageCommand.Execute(null);
        }

        // Disconnects only when the variable is exactly "1". The ask command runs before the
        // disconnect command, and a page still linked afterwards is treated as an error.
        var unlink = Environment.GetEnvironmentVariable(
            "EB_CAPTURE_SYNC_DISCONNECT") == "1";
        if (unlink)
        {
            await shell.OpenAsync("sync");
            if (shell.Page is SyncStatusViewModel { Linked: true } sync2)
            {
                sync2.AskDisconnectCommand.Execute(null);
                await sync2.DisconnectCommand.ExecuteAsync(null);
                if (sync2.Linked)
                    throw new InvalidOperationException(
                        "Still linked after Disconnect: " + sync2.Error);
            }
        }
    }

    async Task CaptureBackups(
        ShellViewModel shell,
        MainWindow window,
        string dir)
    {
        await shell.OpenAsync("backups");
        await Render(window, dir, SyncShots, "03-backups.png", true);

        if (shell.Page is not BackupsViewModel page)
            return;

        // When PgFound is false no backup is made, so only the backups list shot exists.
        if (!page.PgFound)
            return;

        await page.BackUpNowAsync();
        await Render(
            window,
            dir,
            SyncShots,
            "04-backup-made.png",
            true);
        var first = page.Backups.FirstOrDefault();
        if (first is not null)
        {
            // The restore check runs on the first listed backup.
            await page.CheckBackupAsync(first);
            await Render(
                window,
                dir,
                SyncShots,
                "05-restore-check.png",
                true);
        }
    }

    async Task CaptureUrdu(
        ShellViewModel shell,
        MainWindow window,
        string dir)
    {
        // Repeats earlier states in Urdu by expanding the first rule and checking the first backup
        // before each render; the finally toggle restores the language even if a step throws.
        shell.ToggleLanguageCommand.Execute(null);
        try
        {
            await shell.OpenAsync("messages");
            await Render(window, dir, MessageShots, "08-messages-urdu.png", true);
            await shell.OpenAsync("notifications");
            if (shell.Page is NotificationSettingsViewModel n)
            {
                var firstR = n.Rules.FirstOrDefault();
                if (firstR is not null)
                    firstR.Open = true;
            }
            await Render(
                window,
                dir,
                MessageShots,
                "09-notifications-urdu.png",
                true);
            await shell.OpenAsync("sync");
            await Render(
                window,
                dir,
                SyncShots,
                "06-sync-status-urdu.png",
                true);
            await shell.OpenAsync("backups");
            if (shell.Page is BackupsViewModel b)
            {
                var first = b.Backups.FirstOrDefault();
                if (first is not null)
                    await b.CheckBackupAsync(first);
            }
            await Render(
                window,
                dir,
                SyncShots,
                "07-backups-urdu.png",
                true);
        }
        finally
        {
            shell.ToggleLanguageCommand.Execute(null);
        }
    }
}
