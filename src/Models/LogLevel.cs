namespace VelroTia.Models;

/// <summary>
/// Represents the severity level of a log entry.
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// Debug-level messages for diagnostic purposes.
    /// </summary>
    Debug,

    /// <summary>
    /// Informational messages about normal operations.
    /// </summary>
    Info,

    /// <summary>
    /// Warning messages about potential issues.
    /// </summary>
    Warning,

    /// <summary>
    /// Error messages about failures and exceptions.
    /// </summary>
    Error,
}
