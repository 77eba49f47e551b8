/*
 * Carries one device's init-only settings: an enabled flag, a play mode, an optional stream URL
 * and a layout for each of two monitors.
 */
namespace BroadcastClient.Models;

public sealed class DeviceConfig
{
    public string DeviceIdentifier { get; init; } = string.Empty;

    public bool IsEnabled { get; init; } = true;

    public int Playmode { get; init; }

    public string? StreamUrl { get; init; }

    public MonitorConfig Monitor1 { get; init; } = new();

    public MonitorConfig Monitor2 { get; init; } = new();
}
