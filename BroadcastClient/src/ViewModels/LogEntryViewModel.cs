/*
 * Wraps a LogEntry with the fixed text shown in the log list: time as HH:mm:ss, then level and
 * message.
 */
using BroadcastClient.Services;

namespace BroadcastClient.ViewModels;

public sealed class LogEntryViewModel
{
    public LogEntryViewModel(LogEntry entry)
    {
        Entry = entry;
        Display = $"{entry.Timestamp:HH:mm:ss} [{entry.Level}] {entry.Message}";
    }

    public LogEntry Entry { get; }

    public string Display { get; }
}
