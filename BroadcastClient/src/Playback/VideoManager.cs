/*
 * Keeps one MonitorPlayer per 1-based monitor index, created lazily by EnsurePlayer and seeded
 * from the stored display mode, volume cap, download status, monitor config and GUI HTML. Update
 * calls store the latest playlist, stream URL and GUI HTML even while video or GUI is off, so
 * SetDisplayMode can reapply them. Monitors are numbered over screens ordered primary first, then
 * by X, then by Y. BuildLayout turns each screen plus its MonitorConfig into the layout a player
 * gets. Off Linux, one shared LibVLC instance forwards warnings and errors to the log; on Linux,
 * players are told to use external VLC. One MediaCache serves all players.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform;
using BroadcastClient.Models;
using BroadcastClient.Services;
using LibVLCSharp.Shared;
using LogLevel = LibVLCSharp.Shared.LogLevel;

namespace BroadcastClient.Playback;

/// <summary>
/// Handles multi-monitor video playback using LibVLC and owns the display windows/players.
/// </summary>
public sealed class VideoManager : IDisposable
{
    /// <summary>
    /// Queried afresh on every GetOrderedScreens call, so monitor count and order follow the
    /// current screen set.
    /// </summary>
    private readonly Func<IReadOnlyList<Screen>> _screensProvider;
    /// <summary>
    /// Null on Linux, where _useExternalVlc is true; each new MonitorPlayer receives it as it is.
    /// </summary>
    private readonly LibVLC? _libVlc;
    private readonly bool _useExternalVlc;
    private readonly LogDispatcher _log;
    private readonly MediaCache _cache;

    /// <summary>
    /// Keyed by 1-based monitor index. Entries are added only by EnsurePlayer and removed only by
    /// Dispose.
    /// </summary>
    private readonly Dictionary<int, MonitorPlayer> _players = new();
    /// <summary>
    /// Written by UpdateMonitorConfig. A missing entry makes BuildLayout use an empty
    /// MonitorConfig.
    /// </summary>
    private readonly Dictionary<int, MonitorConfig> _configs = new();
    /// <summary>
    /// Only keys 1 and 2 are ever written; GetGuiHtml falls back to key 1 for any other monitor.
    /// </summary>
    private readonly Dictionary<int, string> _guiHtmlByMonitor = new();
    private string? _streamUrl;
    private bool _videoEnabled = true;
    private bool _guiEnabled = true;
    /// <summary>
    /// The last playlist received, kept even while video is off so SetDisplayMode can restart it.
    /// </summary>
    private IReadOnlyList<PlaylistItem> _lastPlaylist = Array.Empty<PlaylistItem>();
    private bool _playlistRepeat = true;
    private DownloadStatus? _lastDownloadStatus;
    private bool _videoFullScreen;
    /// <summary>
    /// Percent cap handed to every player. SetMaxVolume clamps it to 0..100 and uses 60 when given
    /// null.
    /// </summary>
    private int _maxVolume = 60;

    public VideoManager(Func<IReadOnlyList<Screen>> screensProvider, LogDispatcher log)
    {
        _screensProvider = screensProvider;
        _log = log;
        // Decided once at construction. It selects whether _libVlc exists and is passed to each
        // new MonitorPlayer.
        _useExternalVlc = OperatingSystem.IsLinux();
        if (!_useExternalVlc)
        {
            // Let LibVLC auto-discover plugins in the app base directory.
            _libVlc = new LibVLC();
            _libVlc.Log += (_, args) =>
            {
                // Anything below Warning is dropped, so only warnings and errors reach the log.
                if (args.Level < LogLevel.Warning)
                {
                    return;
                }

                // Trailing whitespace is trimmed. Null or blank messages pass through unchanged,
                // skip the filter below and are still logged.
                var message = string.IsNullOrWhiteSpace(args.Message) ? args.Message : args.Message.TrimEnd();
                if (!string.IsNullOrWhiteSpace(message))
                {
                    // Matching is case-insensitive. Any message containing one of these substrings
                    // is dropped, whether it is a warning or an error.
                    var normalized = message.ToLowerInvariant();
                    if (normalized.Contains("jamendo") ||
                        normalized.Contains("simplexml") ||
                        normalized.Contains("lua") ||
                        normalized.Contains("picture is too late to be displayed"))
                    {
                        return;
                    }
                }

                if (args.Level >= LogLevel.Error)
                {
                    _log.Error($"VLC[{args.Level}] {message}");
                    return;
                }

                _log.Warn($"VLC[{args.Level}] {message}");
            };
        }
        else
        {
            _log.Info("Linux detected; external VLC playback enabled.");
        }
        // The cache exists on every platform. Its handler records the latest status, so players
        // created later by EnsurePlayer start with it. It then pushes the status to existing
        // players and raises DownloadStatusChanged.
        _cache = new MediaCache(log);
        _cache.StatusChanged += status =>
        {
            _lastDownloadStatus = status;
            foreach (var player in _players.Values)
            {
                player.UpdateDownloadStatus(status);
            }
            DownloadStatusChanged?.Invoke(status);
        };
    }

    public event Action<DownloadStatus>? DownloadStatusChanged;

    /// <summary>
    /// Recomputes layouts against the current screen list for existing players only; it creates no
    /// player. A player whose index is now past the screen count keeps its old layout, because
    /// BuildLayout returns null.
    /// </summary>
    public void RefreshLayouts()
    {
        if (_players.Count == 0)
        {
            return;
        }

        foreach (var monitorIndex in _players.Keys.ToList())
        {
            var layout = BuildLayout(monitorIndex);
            if (layout is not null && _players.TryGetValue(monitorIndex, out var player))
            {
                player.ApplyLayout(layout);
            }
        }
    }

    /// <summary>
    /// Returns one snapshot per existing player, or an empty array when none exist.
    /// </summary>
    public IReadOnlyList<PlaybackSnapshot> GetPlaybackSnapshots()
    {
        if (_players.Count == 0)
        {
            return Array.Empty<PlaybackSnapshot>();
        }

        return _players.Values.Select(player => player.GetSnapshot()).ToList();
    }

    /// <summary>
    /// Does nothing when all three flags match the stored ones, so repeating the same mode does not
    /// restart the playlist or stream below.
    /// </summary>
    public void SetDisplayMode(bool videoEnabled, bool guiEnabled, bool videoFullScreen)
    {
        if (_videoEnabled == videoEnabled &&
            _guiEnabled == guiEnabled &&
            _videoFullScreen == videoFullScreen)
        {
            return;
        }

        _videoEnabled = videoEnabled;
        _guiEnabled = guiEnabled;
        _videoFullScreen = videoFullScreen;

        // Existing players get the new mode now; players created later read the stored flags in
        // EnsurePlayer.
        foreach (var player in _players.Values)
        {
            player.SetDisplayMode(videoEnabled, guiEnabled, videoFullScreen);
        }

        // Runs after any flag change while GUI is on. It creates a player and layout for every
        // current monitor and resends its stored HTML.
        if (_guiEnabled)
        {
            EnsureGuiWindows();
        }
        // Turning video back on restarts the stored playlist from item 0 on each monitor, or,
        // when no playlist is stored, replays the stored stream.
        if (_videoEnabled && _lastPlaylist.Count > 0)
        {
            ApplyPlaylist(_lastPlaylist, _playlistRepeat);
        }
        else if (_videoEnabled && !string.IsNullOrWhiteSpace(_streamUrl))
        {
            PlayStream(_streamUrl);
        }
    }

    /// <summary>
    /// Example: null gives 60, 150 gives 100 and -5 gives 0. Existing players get the clamped value
    /// now; new ones get it in EnsurePlayer.
    /// </summary>
    public void SetMaxVolume(int? maxVolume)
    {
        _maxVolume = Math.Clamp(maxVolume ?? 60, 0, 100);
        foreach (var player in _players.Values)
        {
            player.SetMaxVolume(_maxVolume);
        }
    }

    public void UpdateGuiImages(IReadOnlyList<GuiImageItem> items)
    {
        // The gate is _videoEnabled, not _guiEnabled. The items are not stored, so nothing is
        // replayed when video comes back on.
        if (!_videoEnabled)
        {
            return;
        }

        _log.Info($"GUI update received: {items.Count} items for {MonitorCount} monitors.");

        var monitorCount = MonitorCount;
        // Items are bucketed by monitor: an index of 0 or below, or one above the current screen
        // count, goes to monitor 1. With two screens, items for monitors 0, 2 and 3 land on 1, 2
        // and 1. Within a bucket, items sort by Order, then by Id.
        var normalized = items
            .GroupBy(item => item.Monitor <= 0
                ? 1
                : (monitorCount > 0 && item.Monitor > monitorCount ? 1 : item.Monitor))
            .ToDictionary(
                group => group.Key,
                group => group.OrderBy(entry => entry.Order).ThenBy(entry => entry.Id).ToList());

        // Broadcast behavior: every GUI_UPDATE update is the full intended set.
        // If no items are present for a monitor, clear that monitor GUI immediately.
        for (var monitor = 1; monitor <= MonitorCount; monitor++)
        {
            if (!normalized.TryGetValue(monitor, out var monitorItems))
            {
                monitorItems = new List<GuiImageItem>();
            }

            // EnsurePlayer creates the player on first use, and ApplyLayout sizes it to the
            // current screen before the images are set.
            var player = EnsurePlayer(monitor);
            ApplyLayout(monitor);
            player.SetGuiImages(monitorItems);
        }
    }

    /// <summary>
    /// Writes the same HTML for monitors 1 and 2, and returns early only when both already hold
    /// exactly this text under an ordinal compare. The text is stored even while GUI is off.
    /// EnsureGuiWindows then pushes it to every current monitor, with a third or later monitor
    /// taking monitor 1's text through GetGuiHtml.
    /// </summary>
    public void UpdateGuiHtml(string html)
    {
        var hadMonitor1 = _guiHtmlByMonitor.TryGetValue(1, out var previousMonitor1) &&
                          string.Equals(previousMonitor1, html, StringComparison.Ordinal);
        var hadMonitor2 = _guiHtmlByMonitor.TryGetValue(2, out var previousMonitor2) &&
                          string.Equals(previousMonitor2, html, StringComparison.Ordinal);

        if (hadMonitor1 && hadMonitor2)
        {
            return;
        }

        _guiHtmlByMonitor[1] = html;
        _guiHtmlByMonitor[2] = html;

        if (!_guiEnabled)
        {
            return;
        }

        EnsureGuiWindows();
    }

    public void UpdateGuiHtml(int monitorIndex, string html)
    {
        // Any index other than 2 is treated as monitor 1; for example, 0 and 3 both write key 1.
        var normalized = monitorIndex == 2 ? 2 : 1;
        if (_guiHtmlByMonitor.TryGetValue(normalized, out var previous) &&
            string.Equals(previous, html, StringComparison.Ordinal))
        {
            return;
        }

        _guiHtmlByMonitor[normalized] = html;

        if (!_guiEnabled)
        {
            return;
        }

        // The HTML stays stored for a monitor that is not present, such as monitor 2 with one
        // screen, and EnsurePlayer applies it if that player is created later.
        if (normalized > MonitorCount)
        {
            return;
        }

        var player = EnsurePlayer(normalized);
        ApplyLayout(normalized);
        player.SetGuiHtml(html);
    }

    /// <summary>
    /// Counted from the provider on each access. The loops here re-read it on every iteration.
    /// </summary>
    public int MonitorCount => GetOrderedScreens().Count;

    public void UpdateMonitorConfig(int monitorIndex, MonitorConfig config)
    {
        _configs[monitorIndex] = config;
        if (_players.TryGetValue(monitorIndex, out var player))
        {
            var layout = BuildLayout(monitorIndex);
            if (layout is not null)
            {
                player.ApplyLayout(layout);
            }

            // ParseResolution derives the size from Resolution and Orientation. It gives (null,
            // null) when Resolution is blank or not two integers.
            var (guiWidth, guiHeight) = ParseResolution(config.Resolution, config.Orientation);
            player.SetGuiReferenceSize(guiWidth, guiHeight);
        }
        // Players created later read the stored _configs[monitorIndex] in EnsurePlayer.
    }

    public void PlayStream(string url)
    {
        // The URL is stored before the checks, even when video is off or the URL is blank, so
        // SetDisplayMode can replay it when video comes back on.
        _streamUrl = url;
        if (!_videoEnabled)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(url))
        {
            _log.Warn("Stream URL is empty. Skipping stream playback.");
            return;
        }

        // Every current monitor plays the same URL, and missing players are created.
        for (var monitor = 1; monitor <= MonitorCount; monitor++)
        {
            var player = EnsurePlayer(monitor);
            ApplyLayout(monitor);
            player.PlayStream(url);
        }
    }

    public void StopStream()
    {
        // Leaving stream mode ends the stream and forgets it, as PrepareForUpdateAsync does, so no
        // later mode change replays it. A stored playlist is what plays then, and it goes on.
        if (_streamUrl is null)
        {
            return;
        }

        _streamUrl = null;
        if (_lastPlaylist.Count == 0)
        {
            StopVideo();
        }
    }

    /// <summary>
    /// A null or empty list clears the stored playlist and prunes the cache to nothing; video is
    /// stopped only while it is on. A non-empty list is copied and the cache is pruned to its
    /// MediaUrls. Playback then restarts through ApplyPlaylist, but only while video is on. The
    /// repeat flag is stored in either case for later SetDisplayMode restarts.
    /// </summary>
    public void UpdatePlaylist(IReadOnlyList<PlaylistItem> items, bool repeat = true)
    {
        _playlistRepeat = repeat;
        if (items is null || items.Count == 0)
        {
            _lastPlaylist = Array.Empty<PlaylistItem>();
            _cache.PruneCacheTo(Array.Empty<string>());
            if (_videoEnabled)
            {
                StopVideo();
            }
            return;
        }

        _lastPlaylist = items.ToList();
        _cache.PruneCacheTo(_lastPlaylist.Select(item => item.MediaUrl));
        if (!_videoEnabled)
        {
            return;
        }

        ApplyPlaylist(_lastPlaylist, repeat);
    }

    /// <summary>
    /// Replaces the stored playlist but, unlike UpdatePlaylist, neither prunes the cache nor
    /// restarts playback. Only existing players whose monitor has items are updated. A null list
    /// changes nothing, and an empty one clears the stored playlist without touching any player.
    /// </summary>
    public void UpdatePlaylistVolumes(IReadOnlyList<PlaylistItem> items)
    {
        if (items is null)
        {
            return;
        }

        _lastPlaylist = items.ToList();
        if (!_videoEnabled)
        {
            return;
        }

        // Monitor 0 or below maps to 1. Items for indexes above the screen count are grouped but
        // never reached by the loop, so they are skipped here.
        var grouped = items.GroupBy(i => i.Monitor <= 0 ? 1 : i.Monitor)
                           .ToDictionary(g => g.Key, g => g.ToList());

        for (var monitor = 1; monitor <= MonitorCount; monitor++)
        {
            if (!grouped.TryGetValue(monitor, out var monitorItems) || monitorItems.Count == 0)
            {
                continue;
            }

            if (_players.TryGetValue(monitor, out var player))
            {
                player.UpdatePlaylistVolumes(monitorItems);
            }
        }
    }

    /// <summary>
    /// Like UpdatePlaylistVolumes, it touches only existing players that have items. A null or
    /// empty list clears the stored playlist without stopping anything, and repeat is stored even
    /// then.
    /// </summary>
    public void UpdatePlaylistOrder(IReadOnlyList<PlaylistItem> items, bool repeat)
    {
        _playlistRepeat = repeat;
        if (items is null || items.Count == 0)
        {
            _lastPlaylist = Array.Empty<PlaylistItem>();
            return;
        }

        _lastPlaylist = items.ToList();
        if (!_videoEnabled)
        {
            return;
        }

        var grouped = items.GroupBy(i => i.Monitor <= 0 ? 1 : i.Monitor)
                           .ToDictionary(g => g.Key, g => g.ToList());

        for (var monitor = 1; monitor <= MonitorCount; monitor++)
        {
            if (!grouped.TryGetValue(monitor, out var monitorItems) || monitorItems.Count == 0)
            {
                continue;
            }

            if (_players.TryGetValue(monitor, out var player))
            {
                player.UpdatePlaylistOrder(monitorItems, repeat);
            }
        }
    }

    /// <summary>
    /// Called from UpdatePlaylist and SetDisplayMode. Each call restarts every monitor's list at
    /// index 0.
    /// </summary>
    private void ApplyPlaylist(IReadOnlyList<PlaylistItem> items, bool repeat)
    {
        if (items is null || items.Count == 0)
        {
            StopVideo();
            return;
        }

        _log.Info($"Playlist update received: {items.Count} items.");

        // The whole URL list goes to the cache twice, first through PrepareDownloads and then
        // through QueueDownloads, before any player gets its items.
        _cache.PrepareDownloads(items.Select(i => i.MediaUrl));
        _cache.QueueDownloads(items.Select(i => i.MediaUrl));

        // Same bucketing as the volume and order updates: monitor 0 or below goes to 1, and items
        // for monitors past the screen count are not played.
        var grouped = items.GroupBy(i => i.Monitor <= 0 ? 1 : i.Monitor)
                           .ToDictionary(g => g.Key, g => g.ToList());

        for (var monitor = 1; monitor <= MonitorCount; monitor++)
        {
            // A monitor with no items has its existing player's video stopped; no player is
            // created for it.
            if (!grouped.TryGetValue(monitor, out var monitorItems) || monitorItems.Count == 0)
            {
                if (_players.TryGetValue(monitor, out var emptyPlayer))
                {
                    emptyPlayer.StopVideo();
                }

                continue;
            }

            var player = EnsurePlayer(monitor);
            ApplyLayout(monitor);
            player.SetPlaylist(monitorItems, repeat, startIndex: 0);
        }
    }

    /// <summary>
    /// Forwarded to existing players only; this call creates none.
    /// </summary>
    public void PlayMediaById(int mediaId)
    {
        if (!_videoEnabled)
        {
            return;
        }

        foreach (var player in _players.Values)
        {
            player.PlayMediaById(mediaId);
        }
    }

    /// <summary>
    /// Stops each existing player's video but keeps _lastPlaylist and _streamUrl, so SetDisplayMode
    /// can still restart them.
    /// </summary>
    public void StopVideo()
    {
        foreach (var player in _players.Values)
        {
            player.StopVideo();
        }
    }

    /// <summary>
    /// Calls each player's Stop rather than StopVideo. Like StopVideo, it leaves all stored state
    /// untouched.
    /// </summary>
    public void StopAll()
    {
        foreach (var player in _players.Values)
        {
            player.Stop();
        }
    }

    /// <summary>
    /// Clears the stored playlist, stream and GUI HTML and hands the cache an empty list, then
    /// awaits each player in turn. Nothing stored is replayed afterwards, while display mode, the
    /// volume cap and monitor configs are kept.
    /// </summary>
    public async Task PrepareForUpdateAsync()
    {
        _lastPlaylist = Array.Empty<PlaylistItem>();
        _streamUrl = null;
        _guiHtmlByMonitor.Clear();
        _cache.PrepareDownloads(Array.Empty<string>());

        foreach (var player in _players.Values)
        {
            await player.PrepareForUpdateAsync();
        }
    }

    /// <summary>
    /// Skipped while video is off; otherwise each existing player reapplies its own media volume.
    /// </summary>
    public void ReapplyPlaylistVolumes()
    {
        if (!_videoEnabled)
        {
            return;
        }

        foreach (var player in _players.Values)
        {
            player.ReapplyMediaVolume();
        }
    }

    /// <summary>
    /// Creates the player if needed. When the index is past the screen count, the player exists but
    /// gets no new layout.
    /// </summary>
    private void ApplyLayout(int monitorIndex)
    {
        var player = EnsurePlayer(monitorIndex);
        var layout = BuildLayout(monitorIndex);
        if (layout is not null)
        {
            player.ApplyLayout(layout);
        }
    }

    /// <summary>
    /// Returns null for an index outside 1..screen count. Example: VlcWidth 1280 and VlcHeight 720
    /// with no VlcX or VlcY give a video region at (0,0) sized 1280x720. If either size is missing,
    /// there is no region. Scaling is copied from the screen.
    /// </summary>
    private MonitorLayout? BuildLayout(int monitorIndex)
    {
        var screens = GetOrderedScreens();
        if (monitorIndex < 1 || monitorIndex > screens.Count)
        {
            return null;
        }

        // The index is 1-based, so monitor 1 is screens[0], which is the primary screen when there
        // are several.
        var screen = screens[monitorIndex - 1];
        if (screen is null)
        {
            return null;
        }

        var config = _configs.TryGetValue(monitorIndex, out var existing) ? existing : new MonitorConfig();
        var bounds = ApplyResolutionHint(screen.Bounds, config);
        Rect? videoRegion = null;
        if (config.VlcWidth.HasValue && config.VlcHeight.HasValue)
        {
            videoRegion = new Rect(
                config.VlcX ?? 0,
                config.VlcY ?? 0,
                config.VlcWidth.Value,
                config.VlcHeight.Value);
        }

        return new MonitorLayout
        {
            Bounds = bounds,
            VideoRegion = videoRegion,
            Scaling = screen.Scaling
        };
    }

    /// <summary>
    /// Keeps the OS bounds unless the hint and the real screen disagree on portrait versus
    /// landscape. Example: bounds 1920x1080 with Resolution "1080x1920" and Orientation 90 give a
    /// portrait hint of 1080x1920 against a landscape screen, so the result is 1080x1920 at the
    /// screen's X and Y. The same hint on a 1080x1920 screen returns the bounds unchanged.
    /// </summary>
    private static PixelRect ApplyResolutionHint(PixelRect bounds, MonitorConfig config)
    {
        var (hintWidth, hintHeight) = ParseResolution(config.Resolution, config.Orientation);
        if (hintWidth is null || hintHeight is null)
        {
            return bounds;
        }

        var width = hintWidth.Value;
        var height = hintHeight.Value;
        // Zero or negative parsed sizes fall back to the OS bounds.
        if (width <= 0 || height <= 0)
        {
            return bounds;
        }

        var hintPortrait = height > width;
        var actualPortrait = bounds.Height > bounds.Width;
        if (hintPortrait == actualPortrait)
        {
            // Resolution is just a display hint. Trust the monitor's OS layout so
            // portrait screens extend to their real pixel height when orientation is stale/auto.
            return bounds;
        }

        return new PixelRect(bounds.X, bounds.Y, width, height);
    }

    /// <summary>
    /// Display mode, volume cap, last download status, GUI reference size and GUI HTML are all
    /// applied before the player is added to _players. A new player therefore starts from the
    /// manager's current stored state.
    /// </summary>
    private MonitorPlayer EnsurePlayer(int monitorIndex)
    {
        if (_players.TryGetValue(monitorIndex, out var player))
        {
            return player;
        }

        player = new MonitorPlayer(monitorIndex, _libVlc, _log, _cache, _useExternalVlc);
        player.SetDisplayMode(_videoEnabled, _guiEnabled, _videoFullScreen);
        player.SetMaxVolume(_maxVolume);
        if (_lastDownloadStatus is not null)
        {
            player.UpdateDownloadStatus(_lastDownloadStatus);
        }

        if (_configs.TryGetValue(monitorIndex, out var existingConfig))
        {
            var (initWidth, initHeight) = ParseResolution(existingConfig.Resolution, existingConfig.Orientation);
            player.SetGuiReferenceSize(initWidth, initHeight);
        }

        // GetGuiHtml returns null when neither this monitor nor monitor 1 has stored HTML.
        player.SetGuiHtml(GetGuiHtml(monitorIndex));
        _players[monitorIndex] = player;
        return player;
    }

    /// <summary>
    /// Creates a player for every current monitor and resends its HTML. Monitors without their own
    /// entry get monitor 1's text.
    /// </summary>
    private void EnsureGuiWindows()
    {
        for (var monitor = 1; monitor <= MonitorCount; monitor++)
        {
            var player = EnsurePlayer(monitor);
            ApplyLayout(monitor);
            player.SetGuiHtml(GetGuiHtml(monitor));
        }
    }

    /// <summary>
    /// Example: with only key 1 stored, monitor 3 gets monitor 1's HTML; with nothing stored, the
    /// result is null.
    /// </summary>
    private string? GetGuiHtml(int monitorIndex)
    {
        if (_guiHtmlByMonitor.TryGetValue(monitorIndex, out var html))
        {
            return html;
        }

        if (_guiHtmlByMonitor.TryGetValue(1, out var monitor1))
        {
            return monitor1;
        }

        return null;
    }

    /// <summary>
    /// Orders the primary screen first, since OrderByDescending puts true before false, then by
    /// left edge X, then by top edge Y. A list of one screen or none is returned as given, and a
    /// null from the provider becomes an empty array.
    /// </summary>
    private IReadOnlyList<Screen> GetOrderedScreens()
    {
        var screens = _screensProvider() ?? Array.Empty<Screen>();
        if (screens.Count <= 1)
        {
            return screens;
        }

        return screens
            .OrderByDescending(screen => screen.IsPrimary)
            .ThenBy(screen => screen.Bounds.X)
            .ThenBy(screen => screen.Bounds.Y)
            .ToList();
    }

    /// <summary>
    /// Splits on 'x' or 'X' into exactly two integers; anything else gives (null, null).
    /// Orientation 90 or 270 forces width ≤ height, while any other value, including null, forces
    /// width ≥ height. Example: "1920x1080" with 90 gives (1080, 1920), and "1080X1920" with null
    /// gives (1920, 1080).
    /// </summary>
    private static (int? Width, int? Height) ParseResolution(string? resolution, int? orientation)
    {
        if (string.IsNullOrWhiteSpace(resolution))
        {
            return (null, null);
        }

        var parts = resolution.Split(new[] { 'x', 'X' });
        if (parts.Length != 2)
        {
            return (null, null);
        }

        if (!int.TryParse(parts[0], out var width) || !int.TryParse(parts[1], out var height))
        {
            return (null, null);
        }

        var portrait = orientation is 90 or 270;
        if (portrait && width > height)
        {
            (width, height) = (height, width);
        }
        else if (!portrait && height > width)
        {
            (width, height) = (height, width);
        }

        return (width, height);
    }

    /// <summary>
    /// Disposes every player before the shared LibVLC, which is null on Linux.
    /// </summary>
    public void Dispose()
    {
        foreach (var player in _players.Values)
        {
            player.Dispose();
        }

        _players.Clear();
        _libVlc?.Dispose();
    }

}
