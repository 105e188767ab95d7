/*
 * Shows a splash picture sized 720 by 405, centred on the primary screen, or parked off-screen
 * without activation or a taskbar entry when offscreen is true. Version and status text are set
 * through L.Instance.Get. HoldProgressAt stops the runner's animation and pins its X offset.
 * FadeOutAsync fades opacity to zero over 320 ms, then closes the window and completes its task.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views
{
    public partial class SplashWindow : Window
    {
        private const double PictureWidth = 720;
        private const double PictureHeight = 405;

        public SplashWindow(bool offscreen = false)
        {
            InitializeComponent();
            VersionText.Text = L.Instance.Get("Version") + " " + ShellViewModel.AppVersion;
            Width = PictureWidth;
            Height = PictureHeight;
            if (offscreen)
            {
                // A large negative left keeps it off the primary screen, and the early return
                // skips centring and the DPI refit.
                Left = -4000;
                Top = 0;
                ShowActivated = false;
                ShowInTaskbar = false;
                return;
            }
            Left = (SystemParameters.PrimaryScreenWidth - Width) / 2;
            Top = (SystemParameters.PrimaryScreenHeight - Height) / 2;
            // Re-fit to the screen's true DPI once the window has a real HWND.
            SourceInitialized += (_, _) =>
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                // Dividing by the DPI scale keeps the picture at 720 by 405 device pixels, for
                // example 480 by 270 units at scale 1.5.
                Width = PictureWidth / dpi.DpiScaleX;
                Height = PictureHeight / dpi.DpiScaleY;
                Left = (SystemParameters.PrimaryScreenWidth - Width) / 2;
                Top = (SystemParameters.PrimaryScreenHeight - Height) / 2;
            };
        }

        public string Status { set => StatusText.Text = L.Instance.Get(value); }

        internal void HoldProgressAt(double x)
        {
            // Passing null removes the running animation, which would otherwise override the X
            // value set below.
            RunnerX.BeginAnimation(TranslateTransform.XProperty, null);
            RunnerX.X = x;
        }

        public Task FadeOutAsync()
        {
            var done = new TaskCompletionSource();
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(320))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
            };
            fade.Completed += (_, _) =>
            {
                // The window closes before the task completes, so awaiting callers resume with it
                // already gone.
                Close();
                done.TrySetResult();
            };
            BeginAnimation(OpacityProperty, fade);
            return done.Task;
        }
    }
}
