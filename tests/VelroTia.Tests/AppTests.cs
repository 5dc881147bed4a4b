/*
 * Headless Avalonia tests that drive the real MainWindow and MainView the way a user would: find
 * controls by name, command binding or type, click them through Ui, then check visibility, text,
 * style classes, the view model and the application theme. LoggingService.Instance and
 * Application.Current are shared by every test in the process, so assertions on them compare
 * against live values rather than fixed totals.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Projektanker.Icons.Avalonia;
using VelroTia.Services;
using VelroTia.ViewModels;
using VelroTia.Views;
using Xunit;

namespace VelroTia.Tests;

public class AppTests
{
    [AvaloniaFact]
    public async Task Start_shows_the_welcome_window_over_the_main_view_until_Get_started()
    {
        var window = new MainWindow();
        window.Show();

        var view = Assert.IsType<MainView>(window.Content);
        Assert.IsType<MainViewModel>(window.DataContext);
        Assert.Same(view.DataContext, window.DataContext);
        // The splash is an owned window of the main one; Assert.Single fails if none is shown or
        // more than one is.
        var splash = Assert.Single(window.OwnedWindows.OfType<SplashWindow>());
        Assert.True(splash.IsVisible);

        // After this 1.3 s wait the countdown text must read exactly 44s, so the check depends on
        // the timer having ticked by then.
        await Task.Delay(1300);
        Assert.Equal("Closing in 44s", splash.FindControl<TextBlock>("CountdownText")!.Text);

        // Recording starts before the click so that the address opened by the Website button is
        // captured.
        var opened = Ui.RecordOpenedUrls();
        Ui.Click(splash.FindControl<Button>("WebsiteButton")!);
        Assert.Contains("https://www.brightlane.example", await Ui.WaitForTextAsync(opened));

        Ui.Click(splash.FindControl<Button>("CloseButton")!);
        Assert.False(splash.IsVisible);
        // Closing must remove the splash from OwnedWindows entirely, not just hide it.
        Assert.Empty(window.OwnedWindows);
    }

    [AvaloniaFact]
    public void Logs_button_shows_the_log_viewer_and_Scanner_brings_the_scanner_back()
    {
        var (_, view, _) = Ui.OpenApp();
        var scanner = view.FindControl<Control>("ScannerPanel")!;
        var logs = view.FindControl<LogViewerView>("LogsPanel")!;
        var scannerButton = view.FindControl<Button>("ScannerNavButton")!;
        var logsButton = view.FindControl<Button>("LogsNavButton")!;
        Assert.True(scanner.IsVisible);
        Assert.False(logs.IsVisible);

        Ui.Click(logsButton);
        Assert.True(logs.IsVisible);
        Assert.False(scanner.IsVisible);
        // The "active" class marks the current navigation button and has to move with each click.
        Assert.Contains("active", logsButton.Classes);
        Assert.DoesNotContain("active", scannerButton.Classes);

        Ui.Click(scannerButton);
        Assert.True(scanner.IsVisible);
        Assert.False(logs.IsVisible);
        Assert.Contains("active", scannerButton.Classes);
    }

    [AvaloniaFact]
    public void Log_viewer_lists_and_counts_entries_and_Clear_leaves_its_own_entry()
    {
        var (window, view, _) = Ui.OpenApp();
        Ui.Click(view.FindControl<Button>("LogsNavButton")!);
        var viewer = view.FindControl<LogViewerView>("LogsPanel")!;
        var service = LoggingService.Instance;

        service.LogError("Probe entry", "Tests", "the details");
        // UpdateLayout realizes the new log row, so the visual-tree search below can find its text
        // blocks.
        window.UpdateLayout();
        var count = viewer.FindControl<TextBlock>("LogCountText")!;
        // Compared with the live count because the shared log may already hold entries from other
        // tests.
        Assert.Equal($"{service.Logs.Count} log entries", count.Text);
        var texts = viewer.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Probe entry", texts);
        Assert.Contains("Error", texts);
        Assert.Contains("Tests", texts);

        Ui.Click(viewer.FindControl<Button>("ClearLogsButton")!);
        // Clear empties the log and then logs its own message, so exactly one entry remains.
        Assert.Equal("Logs cleared by user", Assert.Single(service.Logs).Message);
        // With one entry the count text uses the singular "entry".
        Assert.Equal("1 log entry", count.Text);
    }

    [AvaloniaFact]
    public void Dark_mode_button_switches_the_theme_and_its_icon()
    {
        var (window, view, vm) = Ui.OpenApp();
        window.UpdateLayout();
        // Single fails if no button, or more than one, is bound to the toggle command.
        var button = view.GetVisualDescendants().OfType<Button>().Single(b => b.Command == vm.ToggleDarkModeCommand);
        var icon = button.GetVisualDescendants().OfType<Icon>().Single();
        // The app starts in dark mode.
        Assert.True(vm.IsDarkMode);
        var darkIcon = icon.Data;

        Ui.Click(button);
        Assert.False(vm.IsDarkMode);
        Assert.Equal(ThemeVariant.Light, Application.Current!.ActualThemeVariant);
        Assert.NotNull(icon.Data);
        // The two icons are compared by geometry bounds, which must differ between the dark and
        // light icons.
        Assert.NotEqual(darkIcon!.Bounds, icon.Data!.Bounds);

        Ui.Click(button);
        Assert.Equal(ThemeVariant.Dark, Application.Current.ActualThemeVariant);
        // The second click restores the dark theme and an icon with the same bounds as at the
        // start.
        Assert.Equal(darkIcon.Bounds, icon.Data!.Bounds);
    }
}
