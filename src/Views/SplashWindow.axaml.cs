/*
 * Shows a splash window that closes itself after a 45-second countdown while its content scrolls
 * slowly downward. Two dispatcher timers start when the window opens and run on the UI thread. A
 * one-second timer updates the countdown text and progress bar and then closes the window, while a
 * 50 ms timer advances the scroll offset. The countdown end and the close button both check the
 * _isClosing flag before stopping the timers and calling Close. OnClosed stops both timers however
 * the window is closed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;

namespace VelroTia.Views
{
    public partial class SplashWindow : Window
    {
        private readonly DispatcherTimer _countdownTimer;
        private readonly DispatcherTimer _scrollTimer;
        /// <summary>
        /// The progress calculation divides by the literal 45, so changing this start value also
        /// needs that divisor changed.
        /// </summary>
        private int _secondsRemaining = 45;
        private bool _isClosing;
        /// <summary>
        /// Kept as a double so that steps smaller than a pixel add up across ticks.
        /// </summary>
        private double _scrollPosition;

        public SplashWindow()
        {
            InitializeComponent();

            // Countdown timer - ticks every second
            _countdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _countdownTimer.Tick += OnCountdownTick;

            // Scroll timer - smooth auto-scroll for content
            _scrollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            _scrollTimer.Tick += OnScrollTick;

            // Start timers when window opens
            Opened += (s, e) =>
            {
                _countdownTimer.Start();
                _scrollTimer.Start();
            };
        }

        private void OnScrollTick(object? sender, EventArgs e)
        {
            var scroller = this.FindControl<ScrollViewer>("ContentScroller");
            if (scroller != null)
            {
                var maxScroll = scroller.Extent.Height - scroller.Viewport.Height;
                if (maxScroll > 0)
                {
                    // Slow scroll - completes over most of the 45 seconds
                    var speed = maxScroll / 800.0; // 800 ticks * 50ms = 40s scroll time
                    // For example, a 200-pixel overflow gives a speed of 0.25, which is raised to
                    // 0.5, so the scroll takes 400 ticks, about 20 seconds.
                    if (speed < 0.5) speed = 0.5;

                    _scrollPosition += speed;
                    // Once the position passes maxScroll, the offset is no longer updated and
                    // stays at the last value set.
                    if (_scrollPosition <= maxScroll)
                    {
                        scroller.Offset = new Avalonia.Vector(0, _scrollPosition);
                    }
                }
            }
        }

        private void OnCountdownTick(object? sender, EventArgs e)
        {
            _secondsRemaining--;

            var countdownText = this.FindControl<TextBlock>("CountdownText");
            var countdownProgress = this.FindControl<ProgressBar>("CountdownProgress");

            if (countdownText != null)
            {
                countdownText.Text = _secondsRemaining > 0
                    ? $"Closing in {_secondsRemaining}s"
                    : "Starting...";
            }

            if (countdownProgress != null)
            {
                // Counting down from 45, the first tick gives 44 / 45 × 100 ≈ 97.8, and the last
                // tick gives 0.
                countdownProgress.Value = (_secondsRemaining / 45.0) * 100;
            }

            // The flag stops Close from running a second time if the close button was already
            // used.
            if (_secondsRemaining <= 0 && !_isClosing)
            {
                _isClosing = true;
                _countdownTimer.Stop();
                _scrollTimer.Stop();
                Close();
            }
        }

        private void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            if (!_isClosing)
            {
                _isClosing = true;
                _countdownTimer.Stop();
                _scrollTimer.Stop();
                Close();
            }
        }

        private void OnWebsiteLinkClick(object? sender, RoutedEventArgs e)
        {
            OpenUrl("https://www.brightlane.example");
        }

        private void OpenUrl(string url)
        {
            try
            {
                // Windows opens the URL through the shell's default handler. macOS uses the open
                // command and Linux uses xdg-open. Any other platform does nothing.
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    System.Diagnostics.Process.Start("open", url);
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    System.Diagnostics.Process.Start("xdg-open", url);
                }
            }
            catch (Exception ex)
            {
                // A launch failure is only written to the console, so the window stays open.
                Console.WriteLine($"Failed to open URL: {ex.Message}");
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _countdownTimer.Stop();
            _scrollTimer.Stop();
            base.OnClosed(e);
        }
    }
}
