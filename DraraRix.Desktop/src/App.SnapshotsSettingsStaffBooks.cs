using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.ViewModels;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop;

public partial class App : Application
{
    private sealed partial class SettingsShots
    {
        /// <summary>
        /// Opens the online fee payment settings page and renders it once, into the same
        /// "34-settings" folder that every method of this class writes to.
        /// </summary>
        internal async System.Threading.Tasks.Task OnlineSettingsAsync()
        {
            await shell.OpenAsync("online-settings");
            await Render(window, dir, "34-settings", "16-online-fee-payment.png");
        }

        /// <summary>
        /// The trailing true is the same flag that StaffScreens.ShotAsync passes on to Render as
        /// its full argument.
        /// </summary>
        internal async System.Threading.Tasks.Task BiometricAsync()
        {
            await shell.OpenAsync("biometric");
            await Render(window, dir, "34-settings", "17-biometric-machines.png", true);
        }

        /// <summary>
        /// Takes the documents page first, then switches it to three document kinds and renders
        /// each one. If the page is not a DocumentsBrandingViewModel, only the first shot is taken.
        /// A receipt draft is also saved and then discarded, so the page ends where it started.
        /// </summary>
        internal async System.Threading.Tasks.Task DocumentsAsync()
        {
            await shell.OpenAsync("documents");
            await Render(window, dir, "34-settings", "18-documents-branding.png");
            var docs = shell.Page as DocumentsBrandingViewModel;
            if (docs is null) return;
            await docs.ShowKindAsync("bank_challan");
            await Render(window, dir, "34-settings", "19-challan-designer.png", true);
            await docs.ShowKindAsync("result_card");
            await Render(window, dir, "34-settings", "20-result-card-designer.png", true);
            await docs.ShowKindAsync("cash_receipt");
            await Render(window, dir, "34-settings", "21-receipt-designer.png", true);

            // Draft: toggle a component, save the draft, then discard it.
            if (docs.DesignStatus != "draft")
            {
                // The draft block runs only when the design is not already in draft status, so an
                // existing draft is never saved over or discarded here. It also needs a
                // "balance_after" entry in Show; without one, both draft shots are skipped.
                var show = docs.Show.FirstOrDefault(o => o.Key == "balance_after");
                if (show is not null)
                {
                    // Turning this component off gives SaveDraftAsync an edit to store, so the
                    // next shot shows a draft that differs from the saved design.
                    show.On = false;
                    await docs.SaveDraftAsync();
                    await Render(window, dir, "34-settings", "22-receipt-draft-preview.png", true);
                    // Discarding straight after the draft shot undoes the toggle, so the run does
                    // not leave a changed receipt design behind. Shot 23 records the state that
                    // follows.
                    await docs.DiscardAsync();
                    await Render(window, dir, "34-settings", "23-receipt-draft-discarded.png");
                }
            }
        }

        /// <summary>
        /// Walks the document designer through a series of layout picks, rendering after each one.
        /// Picks build up on the current kind: portrait chosen for the challan still holds when
        /// per_sheet later changes to 1. The method also writes an ID card sheet built from the
        /// API's card data, then repeats two designer shots in Urdu.
        /// </summary>
        internal async System.Threading.Tasks.Task DocumentLayoutsAsync()
        {
            await shell.OpenAsync("documents");
            if (shell.Page is not DocumentsBrandingViewModel docs) return;

            // Calls RedrawNow before each render, so every shot is taken after an explicit redraw
            // that follows the picks just above it.
            async System.Threading.Tasks.Task Next(string name)
            {
                docs.RedrawNow();
                await Render(window, dir, "34-settings", name, true);
            }

            // 3-up A4 landscape cut-slip.
            await docs.ShowKindAsync("bank_challan");
            // No picks have been made yet, so this shot shows the challan with whatever layout
            // ShowKindAsync loads.
            await Next("40-challan-3-up-landscape.png");

            // Portrait 2-up.
            docs.Pick("orientation", "portrait");
            // Orientation and sheet count are picked as two separate steps. The next shot shows
            // both changes together.
            docs.Pick("per_sheet", "2");
            await Next("41-challan-2-up-portrait.png");
            // Only per_sheet and header change here; portrait from the picks above stays in effect
            // for this shot.
            docs.Pick("per_sheet", "1");
            docs.Pick("header", "centred");
            // The footer is set directly on the property rather than through Pick.
            docs.FooterText = "Fee once paid is not refundable. Keep this copy for your record.";
            await Next("42-challan-1-per-page-centred-footer.png");

            // Receipt cut-slips.
            await docs.ShowKindAsync("cash_receipt");
            // The receipt is rendered before any pick is made on this kind.
            await Next("43-receipts-2-per-a4.png");
            docs.Pick("orientation", "landscape");
            docs.Pick("per_sheet", "4");
            await Next("44-receipts-4-per-a4-landscape.png");
            // Paper is picked on top of the landscape and 4-per-sheet picks above, so this shot
            // carries all three choices.
            docs.Pick("paper", "80mm");
            await Next("45-receipt-80mm-roll.png");

            // Admit card — 4 per A4 landscape.
            await docs.ShowKindAsync("admit_card");
            // Orientation and count are set again for admit_card rather than relying on the picks
            // made for the receipt.
            docs.Pick("orientation", "landscape");
            docs.Pick("per_sheet", "4");
            await Next("46-roll-number-slips-4-per-a4.png");

            // Payslip.
            await docs.ShowKindAsync("payslip");
            // The payslip is rendered with no picks of its own.
            await Next("47-salary-slips-2-per-a4.png");

            // Branding without a logo.
            await docs.ShowKindAsync("branding");
            // RemoveLogo is true only for the branding shot that follows.
            docs.RemoveLogo = true;
            await Render(window, dir, "34-settings", "48-branding-no-logo-drararix-symbol.png");
            // Resetting the flag stops the logo-free setting from staying on the view model after
            // this shot.
            docs.RemoveLogo = false;

            // Card data comes straight from the DraraRixApi service. The ! asserts that _services
            // has already been built.
            var cards = await app._services!.GetRequiredService<DraraRixApi>().CardDesignerAsync();
            // Picks the first preset whose layout has the string "landscape" under "orientation".
            // If no preset matches, the current design's layout is used. TryGetProperty throws if
            // a preset's layout is not a JSON object.
            var landscape = cards.Presets.FirstOrDefault(p =>
                    p.Layout.TryGetProperty("orientation", out var o) && o.GetString() == "landscape")
                ?.Layout ?? cards.Design.Layout;
            // 8 per A4 landscape.
            var grid = System.Text.Json.Nodes.JsonNode.Parse(landscape.GetRawText())!.AsObject();
            // A JsonElement cannot be edited, so the raw layout text is parsed into a JsonObject
            // above. Setting per_sheet here adds the key or replaces it with the number 8, and the
            // preset itself is left unchanged.
            grid["per_sheet"] = 8;
            // Enumerable.Repeat puts the same CardFace instance in all eight slots, so every card
            // on the sheet shows the one sample. SavePage writes the result to dir/34-settings.
            SavePage(CardRenderer.Sheets(Enumerable.Repeat(
                    new CardRenderer.CardFace(
                        System.Text.Json.JsonSerializer.SerializeToElement(grid),
                        System.Text.Json.JsonSerializer.SerializeToElement(cards.Sample),
                        cards.Branding, cards.SampleVerifyUrl), 8).ToList(), false),
                Path.Combine(dir, "34-settings", "49-id-cards-8-per-a4.png"));

            // Urdu shell: the toggle re-opens the page.
            shell.ToggleLanguageCommand.Execute(null);
            // A fresh OpenAsync and a new type test are used, because the page in shell.Page after
            // the toggle is not assumed to be the docs instance above.
            await shell.OpenAsync("documents");
            if (shell.Page is DocumentsBrandingViewModel udocs)
            {
                await udocs.ShowKindAsync("bank_challan");
                udocs.RedrawNow();
                await Render(window, dir, "34-settings", "50-challan-designer-urdu.png", true);
                await udocs.ShowKindAsync("cash_receipt");
                udocs.RedrawNow();
                await Render(window, dir, "34-settings", "51-receipt-designer-urdu.png", true);
            }
            // The second toggle flips the language back, so later methods start in the language
            // they began with.
            shell.ToggleLanguageCommand.Execute(null);
        }

        /// <summary>
        /// With an empty suffix, this runs the full English set: the list, a filled new ticket, an
        /// open thread and a resolved thread. Any other suffix takes only the list and the
        /// open-thread shots, under 34-/35- names. For example, "-urdu" gives
        /// "34-help-support-urdu.png".
        /// </summary>
        internal async System.Threading.Tasks.Task SupportAsync(string suffix)
        {
            await shell.OpenAsync("support");
            await Render(window, dir, "34-settings", (suffix == "" ? "24-help-support" : "34-help-support" + suffix) + ".png");
            if (shell.Page is not SupportViewModel support) return;
            if (suffix == "")
            {
                // Fills the new-ticket form only for the English run, so the filled-form shot
                // exists in one language.
                support.Fill("billing", "Invoice shows the wrong number of campuses",
                    "We have two campuses but the latest invoice lists one. What we did: opened Settings → Subscription. Expected: 2 campuses.", true);
                await Render(window, dir, "34-settings", "30-new-ticket-filled.png");
                // Refills the form with empty subject and body, so the form does not stay filled
                // while the ticket shots below are taken.
                support.Fill("technical", "", "", false);
            }
            // Uses the first ticket whose status is anything other than "resolved". If every
            // ticket is resolved, or there are none, the thread shot is skipped.
            var open = support.Tickets.FirstOrDefault(t => t.T.Status != "resolved");
            if (open is not null)
            {
                await support.ShowTicketAsync(open.T.Id);
                await Render(window, dir, "34-settings", (suffix == "" ? "31-ticket-thread" : "35-ticket-thread" + suffix) + ".png");
            }
            if (suffix == "")
            {
                // Uses the first resolved ticket. This shot is English only.
                var done = support.Tickets.FirstOrDefault(t => t.T.Status == "resolved");
                if (done is not null)
                {
                    await support.ShowTicketAsync(done.T.Id);
                    await Render(window, dir, "34-settings", "32-ticket-resolved.png");
                }
            }
        }

        /// <summary>
        /// Refreshes the licence before the shot, then clears LicenceBanner so a banner set by the
        /// refresh is kept out of the image. Names: offline gives "37-subscription-offline"+suffix;
        /// online with "" gives "25-subscription.png"; online with "-urdu" gives
        /// "36-subscription-urdu.png".
        /// </summary>
        internal async System.Threading.Tasks.Task SubscriptionAsync(string suffix)
        {
            await shell.OpenAsync("subscription");
            await shell.RefreshLicenceAsync();
            shell.LicenceBanner = null;
            var offline = shell.Page is SubscriptionViewModel page && page.Offline;
            await Render(window, dir, "34-settings",
                (offline ? "37-subscription-offline" : suffix == "" ? "25-subscription" : "36-subscription") + suffix + ".png");
            // The change-plan shot is taken only for the online English run.
            if (offline || suffix != "") return;
            if (shell.Page is not SubscriptionViewModel sub) return;
            // Fills the plan choice with its four values, as arguments to Choose, before the shot.
            sub.Choose("network", "monthly", "ADMISSIONS25", "We open a third campus in April.");
            await Render(window, dir, "34-settings", "33-change-plan-monthly.png");
        }

        /// <summary>
        /// English run: the empty suffix selects the 24- and 30- to 32- file names.
        /// </summary>
        internal System.Threading.Tasks.Task SupportEnglishAsync()
            => SupportAsync("");

        /// <summary>
        /// English run: the empty suffix selects "25-subscription.png" and allows the plan-change
        /// shot.
        /// </summary>
        internal System.Threading.Tasks.Task SubscriptionEnglishAsync()
            => SubscriptionAsync("");

        /// <summary>
        /// Both pages are shot in Urdu under one toggle. The finally block flips the language back
        /// even if either method throws.
        /// </summary>
        internal async System.Threading.Tasks.Task SupportSubscriptionUrduAsync()
        {
            shell.ToggleLanguageCommand.Execute(null);
            try
            {
                await SupportAsync("-urdu");
                await SubscriptionAsync("-urdu");
            }
            finally
            {
                shell.ToggleLanguageCommand.Execute(null);
            }
        }

        /// <summary>
        /// Four settings pages are shot in Urdu. The roles shot needs the users page to be a
        /// UsersRolesViewModel, and the toggle is undone in finally.
        /// </summary>
        internal async System.Threading.Tasks.Task SettingsUrduAsync()
        {
            shell.ToggleLanguageCommand.Execute(null);
            try
            {
                await shell.OpenAsync("settings");
                await Render(window, dir, "34-settings", "26-settings-hub-urdu.png", true);
                await shell.OpenAsync("users");
                await Render(window, dir, "34-settings", "27-users-urdu.png");
                if (shell.Page is UsersRolesViewModel users)
                {
                    await users.ShowRolesAsync();
                    await Render(window, dir, "34-settings", "28-roles-urdu.png");
                }
                await shell.OpenAsync("fees-settings");
                await Render(window, dir, "34-settings", "29-fees-banks-urdu.png", true);
            }
            finally
            {
                shell.ToggleLanguageCommand.Execute(null);
            }
        }
    }

    /// <summary>
    /// The caller must set the fields before any step runs; null! only silences nullability checks.
    /// Steps depend on what earlier steps leave behind. StaffFormsAsync needs the staff page from
    /// DirectoryAsync, and MyLeaveNotLinkedAsync needs the leave page from LeaveDeskAsync. The
    /// attendance steps read att, which only AttendanceTodayAsync sets.
    /// </summary>
    private sealed class StaffScreens
    {
        /// <summary>
        /// Root output folder. It also holds snapshot-errors.txt.
        /// </summary>
        public string dir = null!;
        public MainWindow window = null!;
        public ShellViewModel shell = null!;
        /// <summary>
        /// Given to SignInCommand as its parameter by SignInAsAsync.
        /// </summary>
        public string password = null!;
        /// <summary>
        /// Shared between the attendance steps. It stays null until AttendanceTodayAsync runs, or
        /// when that page is of another type, and each step that reads it then returns early.
        /// </summary>
        public StaffAttendanceViewModel? att;
        public App app = null!;
        /// <summary>
        /// Login that SignInOwnerAsync signs back in with.
        /// </summary>
        public string owner = null!;

        /// <summary>
        /// Runs one step and appends any exception to snapshot-errors.txt under a "[staff: name]"
        /// tag, so a failing step does not stop the steps after it. AppendAllText creates the file
        /// when it is missing.
        /// </summary>
        internal async System.Threading.Tasks.Task TryAsync(string name, System.Func<System.Threading.Tasks.Task> run)
        {
            try { await run(); }
            catch (System.Exception ex)
            {
                File.AppendAllText(Path.Combine(dir, "snapshot-errors.txt"),
                    $"[staff: {name}] {ex}{Environment.NewLine}");
            }
        }

        /// <summary>
        /// Staff shots all go to StaffShotsDir. The full flag is passed through to Render as given.
        /// </summary>
        internal System.Threading.Tasks.Task ShotAsync(string name, bool full = false)
            => Render(window, dir, StaffShotsDir, name, full);

        /// <summary>
        /// After SignOut, shell.Page must be the sign-in view model; the hard cast throws
        /// otherwise. If the app is in Urdu after sign-in, it is toggled back so staff shots start
        /// in English.
        /// </summary>
        internal async System.Threading.Tasks.Task SignInAsAsync(string login)
        {
            shell.SignOut();
            var signIn = (SignInViewModel)shell.Page;
            signIn.Login = login;
            await signIn.SignInCommand.ExecuteAsync(password);
            if (Support.L.Instance.IsUrdu)
                shell.ToggleLanguageCommand.Execute(null);
        }

        internal async System.Threading.Tasks.Task DirectoryAsync()
        {
            // ── Staff directory ────────────────────────────────────────
            await shell.OpenAsync("staff");
            await ShotAsync("01-staff-directory.png", true);
        }

        /// <summary>
        /// Works on the page left current by DirectoryAsync and returns if that is not the staff
        /// page.
        /// </summary>
        internal async System.Threading.Tasks.Task StaffFormsAsync()
        {
            if (shell.Page is not StaffViewModel staff) return;

            // ── Add-staff sheet with several allowance lines ───────────
            staff.Add();
            if (staff.Form is { } form)
            {
                form.FullName = "Sadia Parveen";
                form.Designation = "Teacher";
                form.Department = "Science";
                form.Phone = "0300-1234567";
                form.BankName = "Meezan Bank";
                form.AccountNo = "01000040990011";
                form.BasicSalary = "42000";
                // Only an allowance line that already exists gets an amount; with none, this line
                // is skipped.
                if (form.Allowances.Count > 0)
                    form.Allowances[0].Amount = "8400";
                // [^1] indexes from the end, which is the newly added line when the command
                // appends one.
                form.AddAllowanceCommand.Execute(null);
                form.Allowances[^1].Name = "Conveyance";
                form.Allowances[^1].Amount = "3000";
            }
            await ShotAsync("02-add-staff.png", true);
            // Clearing Form lets the edit step below start without the add sheet.
            staff.Form = null;

            // ── Edit sheet + payroll advance sheet ─────────────────────
            var row = staff.Rows.FirstOrDefault(r => r.AdvanceText.Length > 0) ?? staff.Rows.FirstOrDefault();
            if (row is not null)
            {
                staff.Edit(row);
                await ShotAsync("03-edit-staff.png", true);
                staff.Form = null;

                staff.Advance(row);
                staff.AdvanceAmount = "20000";
                staff.AdvanceMonthly = "5000";
                staff.AdvanceNote = "Medical emergency";
                await ShotAsync("04-salary-advance.png");
                // Clearing AdvanceFor stops the advance sheet from carrying into later shots.
                staff.AdvanceFor = null;
            }
        }

        internal async System.Threading.Tasks.Task AttendanceTodayAsync()
        {
            // ── Today's sheet ──────────────────────────────────────────
            await shell.OpenAsync("staff-attendance");
            // Stores the page for the attendance steps that follow. A page of another type leaves
            // att null.
            att = shell.Page as StaffAttendanceViewModel;
            await ShotAsync("05-attendance-today.png", true);
        }

        /// <summary>
        /// Returns when there is no sheet, the sheet is not editable, or no row has a status yet.
        /// The assignment inside the condition picks the first marked row.
        /// </summary>
        internal async System.Threading.Tasks.Task AttendanceSavedAsync()
        {
            StaffSheetRow? mark;
            if (att is null || !att.Editable
                || (mark = att.Rows.FirstOrDefault(r => r.Status.Length > 0)) is null) return;
            // Time & note on a marked row.
            mark.CheckOut = "14:00";
            mark.Note = "Bank errand for salaries, 1–2 pm";
            // The rest-present command runs only when CanRest allows it. The save on the next line
            // runs either way.
            if (att.CanRest)
                await att.RestPresentCommand.ExecuteAsync(null);
            await att.SaveCommand.ExecuteAsync(null);
            await ShotAsync("06-attendance-saved.png", true);
        }

        internal async System.Threading.Tasks.Task MonthlyRegisterAsync()
        {
            // ── Monthly register ───────────────────────────────────────
            if (att is null) return;
            // Builds the first day of the month that AttendanceFormat.Now falls in. For example,
            // month 7 of a year becomes DateOnly(year, 7, 1).
            await att.ShowMonthAsync(new DateOnly(AttendanceFormat.Now.Year, AttendanceFormat.Now.Month, 1));
            await ShotAsync("07-monthly-register.png", true);
        }

        internal async System.Threading.Tasks.Task RegisterPrintAsync()
        {
            // ── Print register sheet (off-screen, closed) ──────────────
            if (att is null) return;
            // A null result means no print window opened, and the shot is skipped.
            var reg = await att.PrintRegisterAsync();
            if (reg is null) return;
            // Manual startup is needed for Left and Top to take effect. Left = -4000 puts the
            // window far left of the primary screen while it renders, and it is closed afterwards.
            reg.WindowStartupLocation = WindowStartupLocation.Manual;
            reg.Left = -4000;
            reg.Top = 0;
            reg.Width = 1280;
            reg.Height = 1000;
            await Render(reg, dir, StaffShotsDir, "08-register-print.png");
            reg.Close();
        }

        internal async System.Threading.Tasks.Task BiometricAsync()
        {
            if (att is null) return;
            // Uses the same att page as the earlier steps.
            await att.ShowBiometricAsync();
            await ShotAsync("09-biometric-machines.png", true);
        }

        internal async System.Threading.Tasks.Task LeaveDeskAsync()
        {
            // ── Staff leave desk ───────────────────────────────────────
            await shell.OpenAsync("staff-leave");
            await ShotAsync("10-staff-leave.png", true);
            // The return-note shot needs at least one pending request. Only the first pending
            // request is changed.
            if (shell.Page is StaffLeaveViewModel leave
                && leave.Pending.FirstOrDefault() is { } first)
            {
                first.ToggleReturnCommand.Execute(null);
                first.Note = "Monthly tests that week — please choose other days";
                await ShotAsync("11-leave-return-note.png", true);
            }
        }

        internal async System.Threading.Tasks.Task MyLeaveNotLinkedAsync()
        {
            // Relies on the leave page opened by LeaveDeskAsync.
            if (shell.Page is not StaffLeaveViewModel leave) return;
            await leave.ShowAsync("mine");
            await ShotAsync("12-my-leave-not-linked.png");
        }

        internal async System.Threading.Tasks.Task UrduAsync()
        {
            // ── Urdu: the staff screens flip with the shell toggle ─────
            shell.ToggleLanguageCommand.Execute(null);
            // The finally block restores the language even if one of the Urdu shots throws.
            try
            {
                await shell.OpenAsync("staff");
                await ShotAsync("01-staff-directory-urdu.png", true);
                await shell.OpenAsync("staff-attendance");
                await ShotAsync("05-attendance-today-urdu.png", true);
                // The month and biometric shots run only when the page is an attendance view
                // model.
                if (shell.Page is StaffAttendanceViewModel urAtt)
                {
                    await urAtt.ShowMonthAsync(new DateOnly(AttendanceFormat.Now.Year, AttendanceFormat.Now.Month, 1));
                    await ShotAsync("07-monthly-register-urdu.png", true);
                    await urAtt.ShowBiometricAsync();
                    await ShotAsync("09-biometric-machines-urdu.png", true);
                }
                await shell.OpenAsync("staff-leave");
                await ShotAsync("10-staff-leave-urdu.png", true);
            }
            finally
            {
                shell.ToggleLanguageCommand.Execute(null);
            }
        }

        /// <summary>
        /// Signs in with the teacher login, using the shared password.
        /// </summary>
        internal System.Threading.Tasks.Task SignInTeacherAsync()
            => SignInAsAsync("teacher.demo");

        internal async System.Threading.Tasks.Task MyLeaveAsync()
        {
            // The view model is resolved from the service provider and given its mode before
            // ShowAsync, rather than being opened through OpenAsync by name.
            var mine = app._services.GetRequiredService<StaffLeaveViewModel>();
            mine.Mode = "mine";
            await shell.ShowAsync(mine);
            mine.MyReason = "Brother’s nikah in Multan";
            await ShotAsync("13-my-leave.png", true);

            shell.ToggleLanguageCommand.Execute(null);
            try
            {
                // A second instance is resolved after the toggle rather than reusing mine. The
                // finally block flips the language back.
                var mineUr = app._services.GetRequiredService<StaffLeaveViewModel>();
                mineUr.Mode = "mine";
                await shell.ShowAsync(mineUr);
                await ShotAsync("13-my-leave-urdu.png", true);
            }
            finally
            {
                shell.ToggleLanguageCommand.Execute(null);
            }
        }

        /// <summary>
        /// Signs back in as the owner after the teacher steps.
        /// </summary>
        internal System.Threading.Tasks.Task SignInOwnerAsync()
            => SignInAsAsync(owner);
    }

    private sealed partial class BooksShots
    {
        /// <summary>
        /// Root output folder. It also holds snapshot-errors.txt for the accounts steps.
        /// </summary>
        public string dir = null!;
        public ShellViewModel shell = null!;
        public MainWindow window = null!;

        /// <summary>
        /// Runs one step and appends any exception to snapshot-errors.txt under an "[accounts:
        /// name]" tag, so later steps still run.
        /// </summary>
        internal async System.Threading.Tasks.Task TryAsync(string name, System.Func<System.Threading.Tasks.Task> run)
        {
            try { await run(); }
            catch (System.Exception ex)
            {
                File.AppendAllText(Path.Combine(dir, "snapshot-errors.txt"),
                    $"[accounts: {name}] {ex}{Environment.NewLine}");
            }
        }

        /// <summary>
        /// A null window throws with the shot name, so TryAsync logs which document failed. The
        /// window is placed off screen at the given width and 1000 high, rendered, and then closed.
        /// </summary>
        internal async System.Threading.Tasks.Task SheetAsync(Window? sheet, string category, string name, int width = 1280)
        {
            if (sheet is null)
                throw new System.InvalidOperationException("The document did not open: " + name);
            sheet.WindowStartupLocation = WindowStartupLocation.Manual;
            sheet.Left = -4000; // off screen — captured, never seen
            sheet.Top = 0;
            sheet.Width = width;
            sheet.Height = 1000;
            await Render(sheet, dir, category, name);
            sheet.Close();
        }

        internal async System.Threading.Tasks.Task IncomeExpensesAsync()
        {
            await shell.OpenAsync("accounts");
            // Later accounts methods need this page to be current.
            await Render(window, dir, AccountsShots, "01-income-expenses.png", true);
        }

        /// <summary>
        /// Returns unless the accounts page is current and CanRecord is true.
        /// </summary>
        internal async System.Threading.Tasks.Task RecordExpenseAsync()
        {
            // ── Expense entry + preview + saved strip ──────────────────
            if (shell.Page is not AccountsViewModel acc || !acc.CanRecord) return;
            acc.TabKind = "expense";
            // Picks the first head whose name contains "Stationery", ignoring case. If none
            // matches, it takes the first head, and with no heads the value is null.
            acc.ExpenseHead = acc.ExpenseHeads
                .FirstOrDefault(h => h.Name.Contains("Stationery", StringComparison.OrdinalIgnoreCase))?.Id
                ?? acc.ExpenseHeads.FirstOrDefault()?.Id;
            acc.Amount = "750";
            acc.EntryDate = DateTime.Today;
            acc.Method = "cash";
            acc.Party = "Rehman Book Depot";
            acc.Reference = "INV-5531";
            acc.Note = "Chalk and whiteboard markers";
            // The file name comes from Reference, giving "bill-INV-5531.png".
            acc.AttachBill(BillPhoto(), $"bill-{acc.Reference}.png");
            await Render(window, dir, AccountsShots, "02-record-expense.png");

            // A voucher already saved today with these details is reused
            // instead of saving a duplicate.
            var today = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var existing = acc.Vouchers.FirstOrDefault(v => !v.IsVoid
                && v.V.EntryDate.StartsWith(today, StringComparison.Ordinal) && v.V.Amount == 750
                && v.V.Party == "Rehman Book Depot" && v.V.Note == "Chalk and whiteboard markers");
            // Reuses a matching voucher id. Otherwise it records a new one, and a null result
            // throws with acc.Error or a fixed message.
            var id = existing?.V.Id
                ?? (await acc.RecordAsync())?.Voucher.Id
                ?? throw new System.InvalidOperationException(acc.Error ?? "The expense was not saved.");
            // When a saved voucher is reused, the chained assignment blanks all four fields, so
            // the saved shot does not show a filled form.
            if (existing is not null)
                acc.Amount = acc.Party = acc.Reference = acc.Note = "";
            await Render(window, dir, AccountsShots, "03-expense-saved.png", true);
            // The voucher is printed and rendered into DocShots. SheetAsync closes that window
            // afterwards.
            await SheetAsync(await acc.PrintVoucherAsync(id), DocShots, "10-voucher.png");

            // ── Payment voucher ────────────────────────────────────────
            var payment = await acc.PrintVoucherAsync(id);
            await SheetAsync(payment, AccountsShots, "04-payment-voucher.png");
        }

        /// <summary>
        /// Returns unless the accounts page is current. The void shot needs a voucher with CanVoid,
        /// and the transfer shot needs CanRecord.
        /// </summary>
        internal async System.Threading.Tasks.Task VoidAndTransferAsync()
        {
            if (shell.Page is not AccountsViewModel acc) return;

            // Void reason — toggles the reason editor open on the first voidable voucher.
            var target = acc.Vouchers.FirstOrDefault(b => b.CanVoid);
            if (target is not null)
            {
                // The first toggle opens the reason editor and the second, after the shot, closes
                // it again.
                acc.ToggleVoidCommand.Execute(target);
                target.Reason = "Entered twice";
                await Render(window, dir, AccountsShots, "05-void-reason.png");
                acc.ToggleVoidCommand.Execute(target);
            }

            if (acc.CanRecord)
            {
                acc.TabKind = "transfer";
                acc.Amount = "50000";
                await Render(window, dir, AccountsShots, "06-transfer-form.png");
                // Puts the tab back to expense and clears the amount, so later steps do not see
                // the transfer form.
                acc.TabKind = "expense";
                acc.Amount = "";
            }
        }

        internal async System.Threading.Tasks.Task HeadsAsync()
        {
            // ── Account heads sheet ────────────────────────────────────
            if (shell.Page is not AccountsViewModel acc) return;
            // The heads view is opened on the current accounts page, then rendered.
            await acc.OpenHeadsAsync();
            await Render(window, dir, AccountsShots, "07-account-heads.png", true);
        }

        internal async System.Threading.Tasks.Task BooksAsync()
        {
            // ── Cash & bank books ──────────────────────────────────────
            await shell.OpenAsync("accounts-book");
            await Render(window, dir, AccountsShots, "08-cash-book.png", true);
            if (shell.Page is not AccountsBookViewModel book) return;
            // A print window that does not open makes SheetAsync throw, so the bank book shot
            // below is not reached.
            var print = await book.PrintBookAsync();
            await SheetAsync(print, DocShots, "11-cash-book.png");
            // Setting Book alone is followed by an explicit LoadAsync, so the bank book shot is
            // taken after the page has reloaded.
            book.Book = "bank";
            await book.LoadAsync();
            await Render(window, dir, AccountsShots, "09-bank-book.png", true);
        }
    }
}
