namespace BroadcastClient.Models;

/// <summary>
/// One step of an update, as the main window's update line and the update window show it.
/// </summary>
public sealed class UpdateStatus
{
    public UpdateStage Stage { get; init; }
    public string? Message { get; init; }
    /// <summary>A fraction from 0 to 1, or null when the step has no measurable progress.</summary>
    public double? Progress { get; init; }
    public bool IsBusy { get; init; }

    /// <summary>
    /// Busy in every stage but Idle, Completed and Failed, which end an attempt.
    /// </summary>
    internal static UpdateStatus Of(UpdateStage stage, string message, double? progress = null) => new()
    {
        Stage = stage,
        Message = message,
        Progress = progress,
        IsBusy = stage is not (UpdateStage.Idle or UpdateStage.Completed or UpdateStage.Failed)
    };
}
