/*
 * Holds optional per-monitor layout hints. Every property is nullable, and null means that hint is
 * absent.
 */
namespace BroadcastClient.Models;

public sealed class MonitorConfig
{
    public string? Resolution { get; init; }

    public int? Orientation { get; init; }

    public int? VlcX { get; init; }

    public int? VlcY { get; init; }

    public int? VlcWidth { get; init; }

    public int? VlcHeight { get; init; }
}
