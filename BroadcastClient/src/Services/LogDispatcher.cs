namespace BroadcastClient.Services;

/// <summary>
/// One entry of the application log.
/// </summary>
public sealed record LogEntry(DateTime Timestamp, LogLevel Level, string Message);

/// <summary>
/// Application log: every entry is raised through EntryAdded for the main window and appended to
/// the log file through BootstrapLogger.
/// </summary>
public sealed class LogDispatcher
{
    public event Action<LogEntry>? EntryAdded;

    public void Debug(string message) => Write(LogLevel.Debug, message);

    public void Info(string message) => Write(LogLevel.Info, message);

    public void Warn(string message) => Write(LogLevel.Warning, message);

    public void Error(string message) => Write(LogLevel.Error, message);

    private void Write(LogLevel level, string message)
    {
        var entry = new LogEntry(DateTime.Now, level, message);
        BootstrapLogger.Write($"[{level}] {message}");
        EntryAdded?.Invoke(entry);
    }
}
