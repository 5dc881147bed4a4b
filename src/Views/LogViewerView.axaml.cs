/*
 * A log panel backed by the shared logging service: its Logs collection feeds the list directly, a
 * half-second timer scrolls to the bottom while auto-scroll is ticked, and a count label is
 * refreshed on every collection change. Clearing empties the service and then logs that action,
 * and export writes a header plus every entry to a file the user picks.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using VelroTia.Models;
using VelroTia.Services;

namespace VelroTia.Views;

public partial class LogViewerView : UserControl
{
    /// <summary>
    /// Singleton instance; the view binds to its Logs collection rather than keeping its own copy.
    /// </summary>
    private readonly LoggingService _loggingService;
    private readonly DispatcherTimer _autoScrollTimer;

    public LogViewerView()
    {
        InitializeComponent();
        _loggingService = LoggingService.Instance;

        LogsItemsControl.ItemsSource = _loggingService.Logs;

        // Polling scrolls at most twice a second however fast entries arrive.
        _autoScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _autoScrollTimer.Tick += OnAutoScrollTimerTick;
        _autoScrollTimer.Start();

        _loggingService.Logs.CollectionChanged += (_, _) => UpdateLogCount();
        // Sets the label for entries that already existed before the subscription.
        UpdateLogCount();

        _loggingService.LogInfo("Log viewer initialized", "LogViewerView");
    }

    private void OnAutoScrollTimerTick(object? sender, EventArgs e)
    {
        // IsChecked is a nullable bool, so a null (indeterminate) state counts as off.
        if (AutoScrollCheckBox?.IsChecked == true && LogScrollViewer != null)
        {
            LogScrollViewer.ScrollToEnd();
        }
    }

    private void UpdateLogCount()
    {
        // For example, 1 gives "1 log entry", while 0 or 3 use "entries".
        if (LogCountText != null)
            LogCountText.Text = $"{_loggingService.Logs.Count} log {(_loggingService.Logs.Count == 1 ? "entry" : "entries")}";
    }

    private void OnClearLogsClick(object? sender, RoutedEventArgs e)
    {
        _loggingService.Clear();
        // Logged after Clear so the emptied list starts with this entry; reversing the order would
        // erase it.
        _loggingService.LogInfo("Logs cleared by user", "LogViewerView");
    }

    private async void OnExportLogsClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            // Without an attached top level there is no storage provider, so export quietly does
            // nothing.
            if (topLevel == null) return;

            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export Logs",
                DefaultExtension = "txt",
                FileTypeChoices = new List<FilePickerFileType>
                {
                    new("Text Files") { Patterns = new[] { "*.txt" } },
                    new("Log Files") { Patterns = new[] { "*.log" } }
                },
                SuggestedFileName = $"camera_finder_logs_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
            });

            // Null when the user cancels the picker.
            if (file != null)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"WINK LAN Camera Finder - System Logs");
                sb.AppendLine($"Exported: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine(new string('=', 80));
                sb.AppendLine();

                foreach (var log in _loggingService.Logs)
                {
                    // The level is left-aligned to 7 characters so that messages line up, e.g.
                    // "[Info   ]".
                    sb.AppendLine($"[{log.Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{log.Level,-7}] {log.Message}");
                    if (!string.IsNullOrEmpty(log.Source))
                        sb.AppendLine($"  Source: {log.Source}");
                    if (!string.IsNullOrEmpty(log.Details))
                        sb.AppendLine($"  Details: {log.Details}");
                }

                await File.WriteAllTextAsync(file.Path.LocalPath, sb.ToString());
                _loggingService.LogInfo($"Logs exported to: {file.Name}", "LogViewerView");
            }
        }
        catch (Exception ex)
        {
            // Picker and write failures land in the same log instead of a dialog.
            _loggingService.LogError($"Failed to export logs: {ex.Message}", "LogViewerView", ex.ToString());
        }
    }
}
