using System.Text.Json;

namespace BroadcastClient.Services;

/// <summary>
/// update.state.json in the base directory. The watchdog reads PendingVersion and LastCheckedAtUtc
/// by these exact names, so the default (PascalCase) naming must stay.
/// </summary>
public sealed class UpdateState
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    public string? PendingVersion { get; set; }
    public DateTimeOffset? LastCheckedAtUtc { get; set; }

    /// <summary>
    /// The watchdog holds restarts while this marker exists; it resolves the same path on its own.
    /// </summary>
    internal static string MarkerPath => Path.Combine(ResolveBaseDirectory(), "update.inprogress");

    private static string StatePath => Path.Combine(ResolveBaseDirectory(), "update.state.json");

    /// <summary>
    /// LocalApplicationData/BroadcastClient, created on each call so callers can write at once.
    /// </summary>
    public static string ResolveBaseDirectory()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "BroadcastClient");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A missing or unreadable file gives an empty state, so a damaged file cannot block updates.
    /// </summary>
    internal static UpdateState Load()
    {
        try
        {
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(StatePath)) ?? new UpdateState()
                : new UpdateState();
        }
        catch (JsonException)
        {
            return new UpdateState();
        }
    }

    internal void Save() => File.WriteAllText(StatePath, JsonSerializer.Serialize(this, WriteOptions));

    /// <summary>
    /// Ends the update hold: PendingVersion cleared (LastCheckedAtUtc kept) and the marker removed.
    /// </summary>
    internal static void ReleaseHold()
    {
        var state = Load();
        state.PendingVersion = null;
        state.Save();
        File.Delete(MarkerPath);
    }
}
