using System;

namespace BroadcastClient.Models;

/// <summary>
/// Represents a pending broadcast schedule that has been loaded from the server
/// and is waiting to be played at the scheduled time.
/// </summary>
public sealed class BroadcastSchedule
{
    public int ScheduleId { get; init; }
    /// <summary>
    /// Kept as a raw code; the values are not defined here.
    /// </summary>
    public byte ScheduleType { get; init; }
    public string Title { get; init; } = string.Empty;
    public string TtsContent { get; init; } = string.Empty;
    public string VoiceType { get; init; } = string.Empty;
    public decimal Speed { get; init; } = 1m;
    public decimal Pitch { get; init; } = 1m;
    public int Volume { get; init; } = 80;

    public DateTime? ScheduledDate { get; init; }
    /// <summary>
    /// Time of day to play; with ScheduledDate it gives a one-off time, and DaysOfWeekMask may set
    /// repeating days.
    /// </summary>
    public TimeSpan ScheduledTime { get; init; }
    public byte? DaysOfWeekMask { get; init; }
}
