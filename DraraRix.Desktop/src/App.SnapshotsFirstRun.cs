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
    /// The first-run window for a machine with no data: the two options, the
    /// sign-in with the school's branches, the new-school sign-up, the create
    /// form and its two ways out, the Join path, and the running school that
    /// asks whoever sits at the computer to sign in.
    /// </summary>
    private async Task SnapshotFirstRunAsync(string dir)
    {
        var shell = _services!.GetRequiredService<ShellViewModel>();
        var window = (MainWindow)MainWindow!;
        // Puts the shell on the first-run page so the cast below holds; every capture after this
        // shares that one view model.
        shell.ShowFirstRun();
        var first = (FirstRunViewModel)shell.Page;

        // Each first-run capture runs on its own, so one failure cannot stop the rest.
        async Task SafelyFirstRun(string name, Func<Task> run)
        {
            try
            {
                await run();
            }
            catch (Exception ex)
            {
                File.AppendAllText(Path.Combine(dir, "snapshot-errors.txt"),
                    $"[first-run: {name}] {ex}{Environment.NewLine}");
            }
        }

        // The same sample school fills the create form for both the filled and the created
        // captures.
        void FillFirstRun()
        {
            first.SchoolName = "Green Valley Academy";
            first.CampusName = "Main Campus";
            first.City = "Multan";
            first.Preset = "primary";
            first.MonthlyTuition = "1800";
            first.OwnerName = "Sara Malik";
            first.Email = "owner@greenvalley.example";
            first.Phone = "0300-1234567";
        }

        await SafelyFirstRun("choice", () => Render(window, dir, "01-sign-in", "03-first-run-choice.png"));

        // Signing in with an online account: the school's branches, moving a
        // main computer, the set-up wait, a new school and its approval.
        await SafelyFirstRun("sign in", async () =>
        {
            first.ShowCommand.Execute("signin");
            first.Login = "owner@crescent-academy.example";
            await Render(window, dir, "01-sign-in", "40-first-run-sign-in.png");

            // Seven minutes back, so the branch shows a main computer moved a short while ago.
            var moved = DateTimeOffset.Now.AddMinutes(-7);
            var ready = new SetupSchool("s1", "Crescent Grammar Academy", "cloud", "ready", null,
                [
                    new SetupBranch("b1", "Main Campus", "MAIN", true, null),
                    new SetupBranch("b2", "Model Town Branch", "MT", true, new SetupMainComputer(moved)),
                    new SetupBranch("b3", "Gulberg Branch", "GB", false, null),
                ], false);
            // Accept is handed made-up schools and branches, so the branch list is drawn without a
            // server; b2 has a main computer and b3 is inactive.
            first.Accept(new SetupSignedIn("ticket", new SetupPerson("Omar Farooq"), [ready]));
            await Render(window, dir, "01-sign-in", "41-first-run-branches.png");

            // Picks Model Town, the branch that already has a main computer, to show the move
            // prompt; clearing it afterwards stops the prompt reaching later pictures.
            first.MoveCandidate = first.Schools[0].Branches[1];
            await Render(window, dir, "01-sign-in", "42-first-run-move-main-computer.png");
            first.MoveCandidate = null;

            // Sets the working state by hand, so the set-up wait is painted without a real
            // download.
            first.Mode = "working";
            first.WorkingTitle = L.T("Setting up the main computer of :branch", ("branch", "Main Campus"));
            first.WorkingText = L.Instance.Get("Downloading the school to this computer. A large school can take a few minutes; keep this window open.");
            await Render(window, dir, "01-sign-in", "43-first-run-setting-up.png");

            // Made-up editions and plans fill the sign-up form, so it is drawn without fetching
            // them online.
            first.Choices = new SignUpChoices(
                [
                    new SignUpEdition("cloud", "DraraRix Cloud", "", [], ["monthly", "yearly"], "standard", "yearly",
                        [
                            new SignUpPlan("basic", "Basic", null, false, new SignUpLimits(1, 200, 2), []),
                            new SignUpPlan("standard", "Standard", null, true, new SignUpLimits(1, 600, 5), []),
                            new SignUpPlan("network", "Network", null, false, new SignUpLimits(3, 1500, 15), []),
                        ]),
                    new SignUpEdition("offline", "DraraRix Offline", "", [], ["lifetime"], "standard", "lifetime",
                        [
                            new SignUpPlan("basic", "Basic", null, false, new SignUpLimits(1, 200, 2), []),
                            new SignUpPlan("standard", "Standard", null, true, new SignUpLimits(1, 600, 5), []),
                        ]),
                ], 7, []);
            first.ShowCommand.Execute("signup");
            first.SchoolName = "Green Valley Academy";
            first.City = "Multan";
            first.OwnerName = "Sara Malik";
            first.Email = "owner@greenvalley.example";
            first.Phone = "0300-1234567";
            await Render(window, dir, "01-sign-in", "44-first-run-new-school.png");

            // The phone number is already masked, as the verify step shows it.
            first.Pending = new PendingSignUp("p1", "+92 3•• ••• ••67", 0);
            first.ShowCommand.Execute("verify");
            await Render(window, dir, "01-sign-in", "45-first-run-whatsapp-code.png");

            first.Accept(new SetupSignedIn("ticket", new SetupPerson("Sara Malik"),
                [
                    new SetupSchool("s2", "Green Valley Academy", "cloud", "waiting",
                        "Your school is waiting for approval by Fenrelia. We will tell you on WhatsApp; this screen updates by itself.",
                        [new SetupBranch("b9", "Main Campus", "MAIN", true, null)], false),
                ]));
            await Render(window, dir, "01-sign-in", "46-first-run-waiting-approval.png");

            // Urdu is switched off again and the choice page restored at the end, so the blocks
            // that follow start in English on the choice screen.
            first.LanguageCommand.Execute("ur");
            first.Accept(new SetupSignedIn("ticket", new SetupPerson("Omar Farooq"), [ready]));
            await Render(window, dir, "01-sign-in", "47-first-run-branches-urdu.png");
            first.LanguageCommand.Execute("en");
            first.ShowCommand.Execute("choice");
        });

        // The create form, empty, filled and with a mistake. The password
        // entries are painted by hand.
        await SafelyFirstRun("offline", async () =>
        {
            first.ShowCommand.Execute("offline");
            await Render(window, dir, "01-sign-in", "04-first-run-offline-empty.png");

            FillFirstRun();
            // The password boxes are filled through the view, since the view model is not given
            // the passwords here.
            Find<FirstRunView>(window)?.TypePasswords("long-password", "long-password");
            await Render(window, dir, "01-sign-in", "05-first-run-offline-filled.png");

            // The boxes show the mismatch, and CreateAsync gets the same two differing values, so
            // the error matches what is on screen.
            Find<FirstRunView>(window)?.TypePasswords("long-password", "long-passwrd");
            await first.CreateAsync("long-password", "long-passwrd");
            await Render(window, dir, "01-sign-in", "06-first-run-offline-error.png");
        });

        // The Join path, over a connection that is refused — screenshots run
        // offline. The wait once the key is accepted is shown by hand because
        // the real download needs a server.
        await SafelyFirstRun("join", async () =>
        {
            first.ShowCommand.Execute("join");
            await Render(window, dir, "01-sign-in", "07-first-run-join-empty.png");

            // Port 9 on loopback is refused at once, giving the join error without a server.
            first.CloudUrl = "http://127.0.0.1:9";
            first.Key = "eb_PLACEHOLDER_JOIN_KEY";
            await first.JoinCommand.ExecuteAsync(null);
            await Render(window, dir, "01-sign-in", "08-first-run-join-error.png");

            first.CloudUrl = "https://school-cloud.example";
            // Clears the join error and sets Busy by hand, so the downloading state is drawn on
            // its own; Busy is reset afterwards.
            first.Error = null;
            first.Busy = true;
            await Render(window, dir, "01-sign-in", "09-first-run-join-downloading.png");
            first.Busy = false;
        });

        // Urdu through the language toggle.
        await SafelyFirstRun("urdu shots", async () =>
        {
            first.LanguageCommand.Execute("ur");

            first.ShowCommand.Execute("choice");
            await Render(window, dir, "01-sign-in", "10-first-run-choice-urdu.png");

            first.ShowCommand.Execute("offline");
            // A mismatching create puts the form's error in Urdu on the page.
            await first.CreateAsync("long-password", "long-passwrd");
            await Render(window, dir, "01-sign-in", "11-first-run-offline-urdu.png");

            first.ShowCommand.Execute("join");
            await Render(window, dir, "01-sign-in", "12-first-run-join-urdu.png");

            // Back to English for the captures that follow.
            first.LanguageCommand.Execute("en");
        });

        // After the download the machine signs in. Painted by hand: the real
        // sign-in after a join needs a live server.
        await SafelyFirstRun("sign-in after join", async () =>
        {
            shell.ShowSignIn(L.T("This computer now runs :school · :campus. Sign in with your DraraRix online email or mobile number and password.",
                ("school", "Crescent Grammar Academy"), ("campus", "Main Campus")));
            await Render(window, dir, "01-sign-in", "13-sign-in-after-join.png");

            // Back to the first-run flow the remaining screenshots expect.
            shell.ShowFirstRun();
        });

        // The same Create button, this time with matching passwords.
        await SafelyFirstRun("created setup checklist", async () =>
        {
            // ShowFirstRun gave a new view model, so the page is read again and `first` updated
            // for FillFirstRun.
            var firstRun = (FirstRunViewModel)shell.Page;
            firstRun.ShowCommand.Execute("offline");
            first = firstRun;
            FillFirstRun();
            // Matching passwords, so the create goes through and the checklist appears.
            await firstRun.CreateAsync("long-password", "long-password");
            await Render(window, dir, "01-sign-in", "14-first-run-created-setup-checklist.png");
        });
    }
}
