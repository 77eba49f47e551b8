/*
 * Defines eight stages, Idle to Completed or Failed, as an enum.
 */
namespace BroadcastClient.Models;

public enum UpdateStage
{
    Idle,
    Checking,
    Downloading,
    Extracting,
    Preparing,
    Launching,
    Completed,
    Failed
}
