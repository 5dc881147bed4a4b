using System.Collections.ObjectModel;
using Avalonia.Threading;
using VelroTia.Models;

namespace VelroTia.Services;

/// <summary>
/// The app's one log. The log viewer lists <see cref="Logs"/>; everything else writes to it.
/// </summary>
public sealed class LoggingService
{
    public static LoggingService Instance { get; } = new();

    public ObservableCollection<LogEntry> Logs { get; } = new();

    public void LogInfo(string message, string? source = null, string? details = null) =>
        Add(LogLevel.Info, message, source, details);

    public void LogWarning(string message, string? source = null, string? details = null) =>
        Add(LogLevel.Warning, message, source, details);

    public void LogError(string message, string? source = null, string? details = null) =>
        Add(LogLevel.Error, message, source, details);

    public void Clear() => OnUiThread(Logs.Clear);

    private void Add(LogLevel level, string message, string? source, string? details)
    {
        var entry = new LogEntry(DateTime.Now, level, message, source, details);
        OnUiThread(() => Logs.Add(entry));
    }

    /// <summary>
    /// Scans report from socket threads, and the collection feeds a view, so it only changes on
    /// the UI thread.
    /// </summary>
    private static void OnUiThread(Action change)
    {
        if (Dispatcher.UIThread.CheckAccess())
            change();
        else
            Dispatcher.UIThread.Post(change);
    }
}
