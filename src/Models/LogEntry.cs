namespace VelroTia.Models;

/// <summary>
/// One line of the log viewer.
/// </summary>
public sealed record LogEntry(DateTime Timestamp, LogLevel Level, string Message, string? Source = null, string? Details = null);
