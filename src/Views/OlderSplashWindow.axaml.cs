/*
 * Shows a splash window that closes itself after a 45-second countdown while slowly auto-scrolling
 * its content. Two dispatcher timers drive it once the window opens: a one-second timer updates a
 * countdown label and progress bar, and a 50 ms timer moves the ScrollViewer offset. The countdown
 * and the close button share the _isClosing flag, so whichever comes first stops both timers and
 * closes the window.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace VelroTia.Views;

public partial class OlderSplashWindow : Window
{
    private readonly DispatcherTimer _countdownTimer;
    private readonly DispatcherTimer _scrollTimer;
    /// <summary>
    /// The progress calculation also divides by 45, so change both values together.
    /// </summary>
    private int _secondsRemaining = 45;
    private bool _isClosing;
    private double _scrollPosition;

    public OlderSplashWindow()
    {
        InitializeComponent();
        
        _countdownTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _countdownTimer.Tick += OnCountdownTick;
        
        _scrollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _scrollTimer.Tick += OnScrollTick;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        _countdownTimer.Start();
        _scrollTimer.Start();
    }

    private void OnScrollTick(object? sender, EventArgs e)
    {
        var scroller = this.FindControl<ScrollViewer>("ContentScroller");
        if (scroller != null)
        {
            var maxScroll = scroller.Extent.Height - scroller.Viewport.Height;
            if (maxScroll > 0)
            {
                // The step is 1/800 of the scrollable range, with a minimum of 0.5. For example, a
                // maxScroll of 200 gives 0.25, which is raised to 0.5, so reaching the bottom
                // takes 400 ticks, about 20 s.
                var delta = maxScroll / 800.0;
                if (delta < 0.5)
                    delta = 0.5;
                    
                _scrollPosition += delta;
                // Once the position passes maxScroll, the offset stops changing, while
                // _scrollPosition keeps growing and is never reset.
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
            // The bar falls linearly. With 30 s left it shows about 66.7, and it reaches 0 on the
            // final tick.
            countdownProgress.Value = (_secondsRemaining / 45.0) * 100;
        }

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
        OpenUrl("https://www.belnotro.example");
    }

    private void OpenUrl(string url)
    {
        try
        {
            // Windows opens the URL through the shell. macOS and Linux hand it to their opener
            // commands, and other platforms do nothing.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) 
                { 
                    UseShellExecute = true 
                });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                System.Diagnostics.Process.Start("open", url);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                System.Diagnostics.Process.Start("xdg-open", url);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to open URL: {ex.Message}");
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timers here also covers a close that bypasses the two handlers above.
        _countdownTimer.Stop();
        _scrollTimer.Stop();
        base.OnClosed(e);
    }
}
