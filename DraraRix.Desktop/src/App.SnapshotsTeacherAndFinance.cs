/*
 * Walks the desktop client through a teacher's attendance screens and the finance screens,
 * rendering each prepared state to a PNG under a snapshot directory. The nested shot classes share
 * a shell view model, the main window, the output directory and the App through public fields.
 * Each capture method navigates with the shell or shows a view model, sets up sample state, then
 * calls Render with a folder and file name. Some captures depend on earlier ones:
 * CaptureUrduFinanceAsync reuses the statement id stored by CaptureBankReviewAsync. SafeAsync
 * appends an exception to snapshot-errors.txt instead of letting it escape, so a failing step does
 * not end the run.
 */
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.ViewModels;
using DraraRix.Desktop.Views;

namespace DraraRix.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Frames of a teacher's day: the register opened from the current period, the daily
    /// register, a correction to a locked register, and the corrections page.
    /// </summary>
    private sealed partial class TeacherAttendanceShots
    {
        /// <summary>
        /// Reads `day`, which CaptureDailyRegisterAsync assigns, and renders nothing if it or its
        /// data is missing. The row is picked in order of preference: the current period if it can
        /// be taken, else the first takeable period not yet taken, else any takeable period.
        /// </summary>
        internal async Task CaptureTakenRegisterAsync()
        {
            var data = day?.Data;
            if (data is null)
            {
                return;
            }
            var row = day!.Rows.FirstOrDefault(r => r.IsNow && r.CanTake)
                ?? day.Rows.FirstOrDefault(r => r.IsPeriod && r.CanTake && !r.Taken)
                ?? day.Rows.FirstOrDefault(r => r.IsPeriod && r.CanTake);
            var entry = row?.Item.EntryId;
            if (entry is null)
            {
                return;
            }
            var register = await OpenRegisterAsync(entry, null, AttendanceFormat.Date(data.Day.Date));
            // This frame is rendered before any marks, so it shows the register as it opened.
            await Render(window, dir, AttendanceShotsDir, "03-register-opened.png", false);
            // Sample marks go only on an open register; a closed one is still rendered as it is.
            if (register.Open)
            {
                MarkSampleAttendance(register);
            }
            await Render(window, dir, AttendanceShotsDir, "04-register-marked.png", true);
            shell.ToggleLanguageCommand.Execute(null);
            // After the language toggle the register is opened again and marks are applied again
            // to what OpenRegisterAsync returns, so the Urdu frame shows the same marked state.
            register = await OpenRegisterAsync(entry, null, AttendanceFormat.Date(data.Day.Date));
            if (register.Open)
            {
                MarkSampleAttendance(register);
            }
            await Render(window, dir, AttendanceShotsDir, "04-register-marked-urdu.png", false);
            // The second toggle restores the starting language, and returning to "today" leaves
            // the shell on the day page.
            shell.ToggleLanguageCommand.Execute(null);
            await shell.OpenAsync("today");
        }

        /// <summary>
        /// Reloads the day page, stores it in `day` and uses only the first class.
        /// </summary>
        internal async Task CaptureDailyRegisterAsync()
        {
            await shell.OpenAsync("today");
            day = shell.Page as TeacherDayViewModel;
            var data = day?.Data;
            var cls = data is null ? null : day!.Classes.FirstOrDefault();
            if (data is null || cls is null)
            {
                return;
            }
            var date = AttendanceFormat.Date(data.Day.Date);
            // A class that is already submitted skips marking and submission and goes straight to
            // the locked register.
            if (!cls.Submitted)
            {
                await day!.OpenDailyCommand.ExecuteAsync(cls);
                // If opening the daily register leaves no RegisterViewModel on the shell, nothing
                // more is captured.
                if (shell.Page is not RegisterViewModel register)
                {
                    return;
                }
                MarkSampleAttendance(register);
                await Render(window, dir, AttendanceShotsDir, "07-daily-register-marked.png", false);
                // Submitting is only real on a school day that is under way today.
                var submittable = date == DateOnly.FromDateTime(AttendanceFormat.Now)
                    && !data.Weekend
                    && data.Day.Status == "school_day"
                    && (data.Day.Phase is "in_school" or "after_school");
                // When submission is not possible the method stops here, so no correction frame is
                // taken.
                if (!submittable || !register.CanSubmit)
                {
                    return;
                }
                await register.SubmitCommand.ExecuteAsync(null);
                await Render(window, dir, AttendanceShotsDir, "08-register-submitted.png", false);
            }
            // Reopened by class id and date rather than entry id; the correction frame is taken
            // only if this register is locked.
            var locked = await OpenRegisterAsync(null, cls.Id, date);
            if (!locked.Locked)
            {
                return;
            }
            // Prefers an absent student and flips the mark so the frame shows a change: "absent"
            // becomes "late", and any other mark, such as "present", becomes "absent".
            var student = locked.Rows.FirstOrDefault(r => r.Mark == "absent") ?? locked.Rows.FirstOrDefault();
            if (student is not null)
            {
                student.Mark = student.Mark == "absent" ? "late" : "absent";
            }
            locked.Reason = "Arrived 8:20 with a note from the parent — late, not absent";
            await Render(window, dir, AttendanceShotsDir, "09-register-correction.png", false);
        }

        internal async Task CaptureCorrectionsAsync()
        {
            await shell.OpenAsync("corrections");
            await Render(window, dir, AttendanceShotsDir, "10-corrections-teacher.png", false);
        }

        /// <summary>
        /// Passes the `owner` value to the shared CaptureOwnerDayAsync.
        /// </summary>
        internal Task CaptureOwnerAsync() => CaptureOwnerDayAsync(owner);
    }

    /// <summary>
    /// Frames of the money screens: bank statements and their review, a recorded receipt,
    /// online payments and defaulters, then the same screens in Urdu.
    /// </summary>
    private sealed class FinanceShots
    {
        /// <summary>
        /// The null! initialisers mean these fields must be assigned before any capture runs.
        /// </summary>
        public string dir = null!;
        public ShellViewModel shell = null!;
        public MainWindow window = null!;
        public DraraRixApi api = null!;
        /// <summary>
        /// Set by CaptureBankReviewAsync; while it is null, CaptureUrduFinanceAsync skips the
        /// review frame.
        /// </summary>
        public string? statementId;
        public App app = null!;

        /// <summary>
        /// Awaits one capture and appends any exception, labelled with `what`, to
        /// snapshot-errors.txt in `dir`, so later captures still run.
        /// </summary>
        internal async Task SafeAsync(string what, Func<Task> run)
        {
            try
            {
                await run();
            }
            catch (Exception ex)
            {
                await File.AppendAllTextAsync(Path.Combine(dir, "snapshot-errors.txt"), what + ": " + ex + Environment.NewLine);
            }
        }

        internal async Task CaptureBankStatementsAsync()
        {
            await shell.OpenAsync("bank");
            await Render(window, dir, "13-bank-statements", "01-bank-statements.png", false);
        }

        internal async Task CaptureBankReviewAsync()
        {
            var statement = await api.PracticeStatementAsync();
            var accounts = (await api.BankAsync(null)).Accounts;
            // Uses the default account, else the first one; with no accounts the upload gets a
            // null account id.
            var account = accounts.FirstOrDefault(a => a.IsDefault) ?? accounts.FirstOrDefault();
            var uploaded = await api.UploadBankStatementAsync(
                "practice-bank-statement-" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv", statement, account?.Id);
            statementId = uploaded.Statement.Id;
            var review = app._services.GetRequiredService<BankReviewViewModel>();
            review.StatementId = statementId;
            await shell.ShowAsync(review);
            await Render(window, dir, "13-bank-statements", "02-review-matches.png", false);
            // Shows every line for one frame, then returns to the review tab to find a line that
            // can be assigned.
            review.ShowTabCommand.Execute("all");
            await Render(window, dir, "13-bank-statements", "03-every-line.png", true);
            review.ShowTabCommand.Execute("review");
            var unassigned = review.Lines.FirstOrDefault(l => l.ShowAssign);
            if (unassigned is not null)
            {
                // The challan entry state is set only for this frame and then cleared, so nothing
                // typed is kept when confirming.
                unassigned.Assigning = true;
                unassigned.ChallanInput = "SVG-C-";
                await Render(window, dir, "13-bank-statements", "08-enter-challan-number.png", false);
                unassigned.Assigning = false;
                unassigned.ChallanInput = "";
            }
            // Confirms only when lines are selected; the recorded-receipts frame is rendered
            // either way.
            if (review.SelectedCount > 0)
            {
                await review.ConfirmAsync();
            }
            await Render(window, dir, "13-bank-statements", "04-recorded-receipts.png", false);
            // A confirmed line with both a payment and a student id is needed to find the receipt
            // snapshot through that student's fee payments.
            var done = review.Lines.FirstOrDefault(l => l.Confirmed && l.Line.PaymentId != null && l.Line.StudentId != null);
            if (done is null)
            {
                return;
            }
            var profile = await api.StudentAsync(done.Line.StudentId);
            var snapshotId = profile.Fees?.Payments.FirstOrDefault(p => p.Id == done.Line.PaymentId)?.SnapshotId;
            // A missing snapshot is written to the error file and the receipt frame is skipped
            // rather than throwing.
            if (snapshotId is null)
            {
                await File.AppendAllTextAsync(Path.Combine(dir, "snapshot-errors.txt"),
                    "bank receipt: no snapshot for payment " + done.Line.PaymentId + Environment.NewLine);
                return;
            }
            var receipt = await DocumentWindow.OpenAsync(window, app._services.GetRequiredService<DocumentPrinter>(), snapshotId, null, null);
            // Off-screen, so the receipt renders without covering the console.
            receipt.WindowStartupLocation = WindowStartupLocation.Manual;
            // A left edge of -4000 keeps the window off-screen while its 1100 by 1000 size is
            // still rendered.
            receipt.Left = -4000;
            receipt.Top = 0;
            receipt.Width = 1100;
            receipt.Height = 1000;
            await Render(receipt, dir, "13-bank-statements", "09-recorded-receipt.png", false);
            receipt.Close();
        }

        internal async Task CaptureStatementHistoryAsync()
        {
            await shell.OpenAsync("bank");
            await Render(window, dir, "13-bank-statements", "05-statement-history.png", false);
        }

        internal async Task CaptureOnlinePaymentsAsync()
        {
            await shell.OpenAsync("online");
            await Render(window, dir, "12-online-payments", "01-received.png", false);
        }

        internal async Task CaptureDefaultersAsync()
        {
            var defaulters = app._services.GetRequiredService<DefaultersViewModel>();
            await shell.ShowAsync(defaulters);
            await Render(window, dir, "14-defaulters", "01-by-student.png", false);
            // Switching to family grouping is followed by an explicit reload before the frame is
            // rendered.
            defaulters.GroupCommand.Execute("family");
            await defaulters.LoadAsync();
            await Render(window, dir, "14-defaulters", "02-by-family.png", false);
        }

        internal async Task CaptureUrduFinanceAsync()
        {
            // The language is toggled once and restored in finally, so later captures start in the
            // original language even if a step throws.
            shell.ToggleLanguageCommand.Execute(null);
            try
            {
                await shell.OpenAsync("bank");
                await Render(window, dir, "13-bank-statements", "06-bank-statements-urdu.png", false);
                if (statementId != null)
                {
                    // A fresh review view model from the container is pointed at the statement
                    // uploaded earlier.
                    var review = app._services.GetRequiredService<BankReviewViewModel>();
                    review.StatementId = statementId;
                    await shell.ShowAsync(review);
                    await Render(window, dir, "13-bank-statements", "07-review-urdu.png", false);
                }
                await shell.OpenAsync("online");
                await Render(window, dir, "12-online-payments", "02-received-urdu.png", false);
                await shell.ShowAsync(app._services.GetRequiredService<DefaultersViewModel>());
                await Render(window, dir, "14-defaulters", "03-by-student-urdu.png", false);
            }
            finally
            {
                shell.ToggleLanguageCommand.Execute(null);
            }
        }
    }

    private sealed partial class ShotScope
    {
        public string dir = null!;
        public ShellViewModel shell = null!;
        public MainWindow window = null!;
        public App app = null!;

        /// <summary>
        /// Logs failures in the same way as FinanceShots.SafeAsync, to snapshot-errors.txt in this
        /// scope's `dir`.
        /// </summary>
        internal async Task SafeAsync(string what, Func<Task> run)
        {
            try
            {
                await run();
            }
            catch (Exception ex)
            {
                await File.AppendAllTextAsync(Path.Combine(dir, "snapshot-errors.txt"), what + ": " + ex + Environment.NewLine);
            }
        }
    }
}
