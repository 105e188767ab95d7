using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Services.Printing;
using DraraRix.Desktop.ViewModels;
using DraraRix.Update;
using DraraRix.Update.Pipe;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop;

public partial class App : Application
{
    private sealed class PretendProvisioner : IRoleProvisioner
    {
        public IReadOnlyList<DraraRix.Update.Roles.ProvisionStatus> Plan { get; set; } = Array.Empty<DraraRix.Update.Roles.ProvisionStatus>();
        public TaskCompletionSource Reached { get; private set; } = new();
        public string LogDir => @"C:\ProgramData\DraraRix\logs";
        /// <summary>The computer the wizard is shown for.</summary>
        public ComputerRoleInfo Info { get; } = new PretendRoleStore().Read();
        private TaskCompletionSource<ProvisionOutcome> _end = new();

        public async Task<ProvisionOutcome> RunAsync(ProvisionRequest request, IProgress<DraraRix.Update.Roles.ProvisionStatus> progress, CancellationToken ct = default)
        {
            // A fresh completion source for each run means Finish only settles the run in
            // progress. A Finish call made before RunAsync starts is discarded here.
            _end = new();
            foreach (var step in Plan) progress.Report(step);
            // Hold the step list on screen long enough to be read.
            await Task.Delay(150, CancellationToken.None);
            // Tell the caller the list is up, then wait for the wizard's verdict.
            var reached = Reached;
            Reached = new();
            reached.TrySetResult();
            // This waits until Finish is called. The cancellation token is not observed, so
            // nothing else ends the wait.
            return await _end.Task;
        }

        /// <summary>Builds the same list the real run reports, up to the step in question.</summary>
        public static IReadOnlyList<DraraRix.Update.Roles.ProvisionStatus> Progress(string upTo, int? port = null, string? detail = null)
        {
            // This order must match the real run, because the list is cut at upTo. If upTo is not
            // one of these names, all seven steps come back and none carries a message.
            var steps = new[] { "check", "database", "settings", "migrate", "service", "network", "role" };
            var result = new List<DraraRix.Update.Roles.ProvisionStatus>();
            foreach (var step in steps)
            {
                result.Add(new DraraRix.Update.Roles.ProvisionStatus
                {
                    RunId = "snapshot",
                    Step = step,
                    HttpPort = step is "check" or "database" ? null : port,
                    Message = step == upTo ? detail : null,
                });
                // The step named by upTo is included, and it is the only one that gets the detail
                // text.
                if (step == upTo) break;
            }
            return result;
        }

        public void Finish(ProvisionOutcome outcome) => _end.TrySetResult(outcome);
    }

    private sealed class PretendSchoolNetwork : DraraRix.Client.Discovery.IHelloProbe
    {
        public async Task<CampusHello?> HelloAsync(string address, int port, CancellationToken ct)
        {
            // A short delay for addresses ending in .5, a longer one for the rest.
            await Task.Delay(address.EndsWith(".5", StringComparison.Ordinal) ? 300 : 900, ct);

            // Any other address or port pair gets null, as an unreachable computer would.
            return (address, port) switch
            {
                ("192.168.10.5", 8100) or ("OFFICE-PC", 8100) =>
                    new CampusHello("DraraRix", "campus_host", "1.0.0", "1.0.0", "OFFICE-PC", "ok", "2026-11-26T08:00:00+05:00", NeedsSetup: false, "2.0.1", "Sunrise Valley School & College", "Main Campus"),
                ("192.168.10.40", 8100) =>
                    new CampusHello("DraraRix", "campus_host", "1.0.0", "1.0.0", "LAB-PC-04", "ok", "2026-11-26T08:00:00+05:00", NeedsSetup: true, "2.0.1"),
                _ => null,
            };
        }
    }

    /// <summary>A computer that has settled into its role, for the screenshots.</summary>
    private sealed class PretendRoleStore : IComputerRoleStore
    {
        public ComputerRoleInfo Read() => new(
            DraraRix.Update.Roles.ComputerRole.Client,
            DraraRix.Update.Roles.RoleSource.Manual,
            HostAddress: null,
            DraraRix.Update.Roles.ComputerRole.Client,
            @"C:\Program Files\DraraRix");
    }

    /// <summary>A campus host that has been set up.</summary>
    private sealed class SnapshotHostRoleStore : IComputerRoleStore
    {
        public ComputerRoleInfo Read() => new(
            DraraRix.Update.Roles.ComputerRole.Host,
            DraraRix.Update.Roles.RoleSource.Setup,
            HostAddress: null,
            DraraRix.Update.Roles.ComputerRole.Host,
            @"C:\Program Files\DraraRix");
    }

    /// <summary>Marks the whole register present, then one row absent and one late,
    /// so a screenshot shows each kind of mark.</summary>
    internal static void MarkSampleAttendance(DraraRix.Desktop.ViewModels.RegisterViewModel reg)
    {
        reg.AllPresentCommand.Execute(null);
        // Index 1 is the second row and index 4 is the fifth. With fewer rows, those marks are
        // skipped and everything stays present.
        if (reg.Rows.Count > 1) reg.Rows[1].Mark = "absent";
        if (reg.Rows.Count > 4) reg.Rows[4].Mark = "late";
    }

    internal static void PlaceOffScreen(Window w, double width, double height)
    {
        // Left and Top are only honoured when the startup location is Manual.
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.Left = -4000;
        w.Top = 0;
        w.Width = width;
        w.Height = height;
    }

    private static async Task Render(Window window, string dir, string category, string name, bool full = false,
        bool settle = false, bool captureProcess = false, bool highlight = false)
    {
        // The page's own menu entry, marked as the active one, is scrolled into view, so the shot
        // shows where the page lives.
        if (highlight && window is MainWindow main
            && Find<FrameworkElement>(main.NavList, e => e.DataContext is NavItem { Active: true }) is { } entry)
            entry.BringIntoView();
        // The window is already open; give the route and its images a moment to settle.
        await Dispatcher.CurrentDispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        await Task.Delay(350);
        // A page still loading what its command started gets a second, longer wait.
        if (settle)
        {
            await Task.Delay(650);
            await Dispatcher.CurrentDispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        }
        // A step of a longer process is drawn the whole way down, as a full page is.
        full |= captureProcess;

        FrameworkElement root;
        if (full && window is MainWindow mw && mw.PageScroller.Content is FrameworkElement scrolled)
        {
            // The page, not the window: measure and arrange it at its own height and
            // draw it on a surface the whole way down, then release the scroller.
            var width = scrolled.ActualWidth;
            // An infinite height lets the page report its full content height instead of the
            // scroller's viewport.
            scrolled.Measure(new System.Windows.Size(width, double.PositiveInfinity));
            var height = scrolled.DesiredSize.Height;
            scrolled.Arrange(new Rect(0, 0, width, height));
            scrolled.UpdateLayout();

            var totalWidth = width + scrolled.Margin.Left + scrolled.Margin.Right;
            var totalHeight = height + scrolled.Margin.Top + scrolled.Margin.Bottom;
            // The casts truncate, so a fractional size loses up to one pixel.
            var surface = new RenderTargetBitmap((int)totalWidth, (int)totalHeight, 96, 96, PixelFormats.Pbgra32);
            var drawVisual = new DrawingVisual();
            using (var context = drawVisual.RenderOpen())
            {
                // Without this fill, areas the page leaves transparent would encode as transparent
                // in the PNG.
                context.DrawRectangle(Brushes.White, null, new Rect(0, 0, totalWidth, totalHeight));
            }
            surface.Render(drawVisual);
            surface.Render(scrolled);
            // Render the RTL layout as RTL.
            BitmapSource output = window.FlowDirection == FlowDirection.RightToLeft
                ? new TransformedBitmap(surface, new ScaleTransform(-1, 1))
                : surface;

            var bigEncoder = new PngBitmapEncoder();
            bigEncoder.Frames.Add(BitmapFrame.Create(output));
            Directory.CreateDirectory(Path.Combine(dir, category));
            await using (var stream = File.Create(Path.Combine(dir, category, name)))
            {
                bigEncoder.Save(stream);
            }
            // The manual Arrange left the page at its full height. This makes the scroller lay it
            // out again inside the window.
            mw.PageScroller.InvalidateMeasure();
            return;
        }
        else
        {
            // The cast throws if the window's content is not a FrameworkElement.
            root = (FrameworkElement)((System.Windows.Controls.ContentControl)window).Content;
            root.UpdateLayout();
        }

        var bitmap = new RenderTargetBitmap(
            (int)root.ActualWidth, (int)root.ActualHeight,
            96, 96, PixelFormats.Pbgra32);

        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(window.Background ?? Brushes.White, null,
                new Rect(0, 0, root.ActualWidth, root.ActualHeight));
        }
        bitmap.Render(visual);
        bitmap.Render(root);

        BitmapSource output2 = window.FlowDirection == FlowDirection.RightToLeft
            ? new TransformedBitmap(bitmap, new ScaleTransform(-1, 1))
            : bitmap;

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(output2));

        Directory.CreateDirectory(Path.Combine(dir, category));
        await using var stream2 = File.Create(Path.Combine(dir, category, name));
        encoder.Save(stream2);
    }

    internal static async Task SearchAndWaitAsync(object page, string text)
    {
        var q = page.GetType().GetProperty("Query");
        if (q is not null && q.CanWrite) q.SetValue(page, text);
        // If the page has no writable Query property, the text is not applied, but the delays
        // still run.
        await Task.Delay(150); // let the search debounce run
        var pager = page.GetType().GetProperty("Pager")?.GetValue(page);
        if (pager is DraraRix.Desktop.Support.ListPager p)
            for (var i = 0; i < 40 && p.Busy; i++) await Task.Delay(100);
    }

    /// <summary>
    /// The modulo binds before the addition, so this is 7 + ((i * 7) % 19), which ranges from 7 to
    /// 25. For example, i = 2 gives 7 + 14 = 21 and i = 3 gives 7 + (21 % 19) = 9. Indexes 1 and 9
    /// show "A" instead of a number.
    /// </summary>
    internal static string SampleMark(int i)
        => i == 1 || i == 9 ? "A" : (7 + i * 7 % 19).ToString(CultureInfo.InvariantCulture);

    internal static AvailableUpdate SampleUpdate(string state,
        bool required = false, long received = 104857600, string when = "closed-or-tonight")
        => new()
        {
            Version = "2.1.0",
            Notes = "Faster student search at the fee counter.\nReceipts print on 80 mm thermal printers.\nMonthly challans show the late fee on the bank copy.",
            Required = required,
            State = state,
            Received = received,
            Size = 104857600,
            InstallWhen = when
        };

    /// <summary>
    /// A secret the harness provides in the environment. If the variable names an
    /// existing file, its trimmed contents are returned; otherwise the variable itself,
    /// or an empty string when it is not set.
    /// </summary>
    internal static string ReadSecret(string name)
    {
        var filePath = Environment.GetEnvironmentVariable(name);
        // If the variable names an existing file, the file's trimmed contents are returned.
        // Otherwise the variable's own value is returned as is.
        if (filePath is not null && File.Exists(filePath)) return File.ReadAllText(filePath).Trim();
        return Environment.GetEnvironmentVariable(name) ?? "";
    }

    private static DraraRix.Desktop.ViewModels.MenuEditItem FindMenuItem(string id, IEnumerable<DraraRix.Desktop.ViewModels.MenuEditGroup> groups)
        => groups.SelectMany(g => g.Items).First(i => i.Id == id);

    private static DraraRix.Desktop.ViewModels.MenuEditGroup FindMenuGroup(string key, IEnumerable<DraraRix.Desktop.ViewModels.MenuEditGroup> groups)
        => groups.First(g => g.Key == key);
}
