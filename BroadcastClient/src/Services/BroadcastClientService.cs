using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Avalonia.Threading;
using BroadcastClient.Models;
using BroadcastClient.Playback;

namespace BroadcastClient.Services;

/// <summary>
/// Keeps config.json, holds the device server's WebSocket (reconnecting 5 s after a failure or a
/// close), hands each message to VideoManager on the UI thread, loads the store's schedules and
/// plays each due one through LiveMediaService. Events may be raised off the UI thread.
/// </summary>
public sealed class BroadcastClientService : IDisposable
{
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    private static readonly JsonSerializerOptions ConfigJson = new() { WriteIndented = true };
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly LogDispatcher _log;
    private readonly VideoManager _videoManager;
    private readonly LiveMediaService _liveMedia;
    private readonly ClientConfig _config;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Holds the schedule occurrences already played in the current minute, so a schedule fires
    /// once even though the timer ticks about 60 times in that minute.
    /// </summary>
    private readonly HashSet<(int ScheduleId, DateTime Minute)> _fired = new();
    /// <summary>
    /// Not readonly: UpdateApiKey swaps in a fresh source each time it cancels the old one.
    /// </summary>
    private CancellationTokenSource _wake = new();
    private Timer? _scheduleTimer;
    private IReadOnlyList<BroadcastSchedule> _schedules = Array.Empty<BroadcastSchedule>();
    // The last DISPLAY_MODE, which switching maintenance mode off brings back; UI thread only.
    private (bool Video, bool Gui, bool FullScreen) _displayMode = (true, true, false);
    private bool _maintenance;

    public BroadcastClientService(LogDispatcher log, VideoManager videoManager)
    {
        _log = log;
        _videoManager = videoManager;
        _liveMedia = new LiveMediaService(log);
        // Loaded here rather than in Start, because the view model reads the credentials first.
        ConfigPath = Path.Combine(UpdateState.ResolveBaseDirectory(), "config.json");
        _config = LoadConfig();
        _videoManager.DownloadStatusChanged += OnDownloadStatusChanged;
    }

    public event Action<string>? StatusChanged;
    public event Action<IReadOnlyList<BroadcastSchedule>>? SchedulesUpdated;
    public event Action<bool>? CredentialsChanged;
    public event Action<DownloadStatus>? DownloadStatusChanged;

    public ClientConfig CurrentConfig => _config;
    public string ConfigPath { get; }
    public bool HasCredentials => _config.HasCredentials;

    public void Start()
    {
        _log.Info($"Service started: device {_config.DeviceId}, MAC {_config.MacAddress}, server {_config.Host}.");
        _ = Task.Run(RunSocketLoopAsync);
        // Ticks every second on the thread pool. A tick that runs long can overlap the next one,
        // so CheckSchedules locks.
        _scheduleTimer = new Timer(_ => CheckSchedules(DateTime.Now), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        _ = RefreshSchedulesAsync();
    }

    public async Task RefreshSchedulesAsync()
    {
        if (!HasCredentials)
        {
            return;
        }

        try
        {
            // The trailing slash is trimmed so a host ending in "/" does not give "//api".
            using var request = new HttpRequestMessage(HttpMethod.Get, _config.Host.TrimEnd('/') + "/api/schedules");
            foreach (var (name, value) in DeviceHeaders())
            {
                request.Headers.Add(name, value);
            }

            using var response = await Http.SendAsync(request, _stop.Token);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(_stop.Token));
            var schedules = doc.RootElement.EnumerateArray().Select(ParseSchedule).ToList();
            // The whole list is replaced at once, so the timer thread sees either the old list or
            // the new one.
            _schedules = schedules;
            _log.Info($"Loaded {schedules.Count} schedules.");
            SchedulesUpdated?.Invoke(schedules);
        }
        catch (Exception ex)
        {
            // The list already shown stays; the next refresh or SCHEDULES_CHANGED tries again.
            _log.Warn($"Schedule refresh failed: {ex.Message}");
        }
    }

    public void UpdateApiKey(string apiKey)
    {
        _config.ApiKey = apiKey.Trim();
        SaveConfig(_config);
        _log.Info("API key saved; reconnecting.");
        CredentialsChanged?.Invoke(HasCredentials);
        // Ends the current connection or wait at once, so the loop connects with the new key.
        Interlocked.Exchange(ref _wake, new CancellationTokenSource()).Cancel();
        _ = RefreshSchedulesAsync();
    }

    public void ToggleMaintenanceMode() => RunOnUi("Maintenance mode", () =>
    {
        _maintenance = !_maintenance;
        // Maintenance hides video and GUI but keeps the full-screen flag. Turning it off restores
        // the last DISPLAY_MODE.
        var (video, gui, fullScreen) = _maintenance ? (false, false, _displayMode.FullScreen) : _displayMode;
        _videoManager.SetDisplayMode(video, gui, fullScreen);
        _log.Info(_maintenance ? "Maintenance mode on: monitor windows hidden." : "Maintenance mode off: display mode restored.");
        StatusChanged?.Invoke(_maintenance ? "점검 모드: 모니터 화면 숨김" : "점검 모드 해제: 모니터 화면 복원");
    });

    private ClientConfig LoadConfig()
    {
        // A missing file means the defaults are written out below.
        var save = !File.Exists(ConfigPath);
        var config = new ClientConfig();
        if (save)
        {
            _log.Info($"No config at {ConfigPath}; writing defaults.");
        }
        else
        {
            try
            {
                // A file holding JSON null keeps the defaults.
                config = JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(ConfigPath)) ?? config;
            }
            catch (JsonException ex)
            {
                // A broken file is left for the user to mend rather than overwritten.
                _log.Error($"Config {ConfigPath} is unreadable ({ex.Message}); running with defaults.");
                // Returns before the MAC step, so an unreadable file is never rewritten.
                return config;
            }
        }

        // The MAC is filled in only while the config has none. It comes from the first interface
        // that is up, is not loopback and has a physical address.
        if (string.IsNullOrWhiteSpace(config.MacAddress) && ReadMacAddress() is { } mac)
        {
            config.MacAddress = mac;
            save = true;
            _log.Info($"MAC address {mac} saved to the config.");
        }

        if (save)
        {
            SaveConfig(config);
        }

        return config;
    }

    private void SaveConfig(ClientConfig config) => File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config, ConfigJson));

    private static string? ReadMacAddress()
    {
        var address = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(nic => nic.GetPhysicalAddress().GetAddressBytes())
            .FirstOrDefault(bytes => bytes.Length > 0);
        // For example, bytes 00 1A 2B 3C 4D 5E give "00:1A:2B:3C:4D:5E".
        return address is null ? null : string.Join(":", address.Select(b => b.ToString("X2")));
    }

    private (string Name, string Value)[] DeviceHeaders() =>
        [("X-Api-Key", _config.ApiKey), ("X-Mac-Address", _config.MacAddress), ("X-Device-Id", _config.DeviceId)];

    private async Task RunSocketLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            // A new linked source on each pass: a cancelled _wake ends only this pass, and a
            // replaced _wake is read on the next one.
            using var session = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, _wake.Token);
            try
            {
                if (!HasCredentials)
                {
                    // Without credentials, the loop waits until a new key or Dispose cancels the
                    // session.
                    await Task.Delay(Timeout.Infinite, session.Token);
                }

                await ConnectAndReceiveAsync(session.Token);
                // Reached only when the server sent a Close frame.
                _log.Warn("Server closed the connection.");
            }
            catch (Exception) when (session.IsCancellationRequested)
            {
                // A new API key or Dispose: the loop decides again at once.
                continue;
            }
            catch (Exception ex)
            {
                _log.Warn($"Server connection failed: {ex.Message}");
            }

            StatusChanged?.Invoke("서버 연결 끊김, 5초 후 재연결");
            try
            {
                // A cancelled delay is swallowed; the while condition decides whether _stop ended
                // the loop.
                await Task.Delay(ReconnectDelay, session.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private async Task ConnectAndReceiveAsync(CancellationToken token)
    {
        using var socket = new ClientWebSocket();
        foreach (var (name, value) in DeviceHeaders())
        {
            socket.Options.SetRequestHeader(name, value);
        }

        // http becomes ws and https becomes wss.
        var host = _config.Host.TrimEnd('/');
        // Only the first four characters are replaced, so "https" keeps its "s" and becomes "wss".
        // A host with no scheme is used as given.
        var uri = new Uri((host.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? "ws" + host[4..] : host) + "/ws");
        await socket.ConnectAsync(uri, token);
        _log.Info($"Connected to {uri}.");
        StatusChanged?.Invoke("서버 연결됨");

        // A message larger than 16 KiB arrives in parts, which are gathered in message until
        // EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer.AsMemory(), token);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return;
            }

            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                // Only the first Length bytes of GetBuffer are valid. Each message is handled
                // before the next receive, so messages are processed in arrival order.
                await HandleMessageAsync(socket, Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length), token);
                // Resets the stream for the next message and keeps its capacity.
                message.SetLength(0);
            }
        }
    }

    private async Task HandleMessageAsync(WebSocket socket, string text, CancellationToken token)
    {
        string? type;
        JsonElement data;
        try
        {
            using var doc = JsonDocument.Parse(text);
            type = JsonHelper.GetString(doc.RootElement, "type");
            // Cloned because doc is disposed when the try block ends. A missing "data" leaves an
            // undefined element, and the handlers then throw inside RunOnUi, where the failure is
            // logged.
            data = doc.RootElement.TryGetProperty("data", out var value) ? value.Clone() : default;
        }
        catch (JsonException ex)
        {
            _log.Warn($"Unreadable server message: {ex.Message}");
            return;
        }

        _log.Debug($"Server message {type} received.");
        if (type == "SCHEDULES_CHANGED")
        {
            // Not awaited; RefreshSchedulesAsync logs its own failures.
            _ = RefreshSchedulesAsync();
            return;
        }

        if (type == "STATUS_REQUEST")
        {
            // Read on the UI thread after the messages posted before it, then sent from this loop,
            // which is the only sender on the socket.
            var status = await Dispatcher.UIThread.InvokeAsync(() =>
                new { monitorCount = _videoManager.MonitorCount, players = _videoManager.GetPlaybackSnapshots() });
            var reply = JsonSerializer.SerializeToUtf8Bytes(new { type = "STATUS", data = status }, WebJson);
            await socket.SendAsync(reply, WebSocketMessageType.Text, true, token);
            _log.Info($"STATUS sent: {status.monitorCount} monitors, {status.players.Count} players.");
            return;
        }

        Action? apply = type switch
        {
            "DEVICE_CONFIG" => () => ApplyDeviceConfig(data),
            "PLAYLIST" => () => _videoManager.UpdatePlaylist(Items<PlaylistItem>(data), JsonHelper.GetBool(data, "repeat") ?? true),
            "PLAYLIST_VOLUME" => () => _videoManager.UpdatePlaylistVolumes(Items<PlaylistItem>(data)),
            "PLAYLIST_ORDER" => () => _videoManager.UpdatePlaylistOrder(Items<PlaylistItem>(data), JsonHelper.GetBool(data, "repeat") ?? true),
            "PLAY_MEDIA" => () => _videoManager.PlayMediaById(JsonHelper.GetInt(data, "mediaId") ?? throw new InvalidDataException("mediaId missing")),
            "STOP" => _videoManager.StopVideo,
            "GUI_UPDATE" => () => _videoManager.UpdateGuiImages(Items<GuiImageItem>(data)),
            "GUI_HTML" => () => ApplyGuiHtml(data),
            "DISPLAY_MODE" => () => ApplyDisplayMode(data),
            _ => null
        };
        if (apply is null)
        {
            _log.Warn($"Unknown server message type: {type}");
            return;
        }

        RunOnUi(type!, () =>
        {
            apply();
            _log.Info($"{type} handed to VideoManager.");
        });
    }

    /// <summary>
    /// A missing "items" property throws. A JSON null gives an empty list.
    /// </summary>
    private static List<T> Items<T>(JsonElement data) => data.GetProperty("items").Deserialize<List<T>>(WebJson) ?? new List<T>();

    private void ApplyDeviceConfig(JsonElement data)
    {
        var config = data.Deserialize<DeviceConfig>(WebJson) ?? new DeviceConfig();
        _videoManager.UpdateMonitorConfig(1, config.Monitor1);
        _videoManager.UpdateMonitorConfig(2, config.Monitor2);
        _videoManager.SetMaxVolume(JsonHelper.GetInt(data, "maxVolume"));
        // Run after SetMaxVolume so the media already playing takes the new cap.
        _videoManager.ReapplyPlaylistVolumes();
        if (!config.IsEnabled)
        {
            _videoManager.StopAll();
        }
        else if (config.Playmode == 1)
        {
            // Live stream mode: the playlist gives way to the stream.
            _videoManager.UpdatePlaylist(Array.Empty<PlaylistItem>());
            // A null stream URL is passed on as an empty string.
            _videoManager.PlayStream(config.StreamUrl ?? string.Empty);
        }
        else
        {
            _videoManager.StopStream();
        }
    }

    private void ApplyGuiHtml(JsonElement data)
    {
        var html = JsonHelper.GetString(data, "html") ?? string.Empty;
        // Without a "monitor" field, the HTML goes to the overload that takes no monitor.
        if (JsonHelper.GetInt(data, "monitor") is { } monitor)
        {
            _videoManager.UpdateGuiHtml(monitor, html);
        }
        else
        {
            _videoManager.UpdateGuiHtml(html);
        }
    }

    private void ApplyDisplayMode(JsonElement data)
    {
        // Missing fields mean video on, GUI on, not full screen.
        _displayMode = (JsonHelper.GetBool(data, "videoEnabled") ?? true,
            JsonHelper.GetBool(data, "guiEnabled") ?? true,
            JsonHelper.GetBool(data, "videoFullScreen") ?? false);
        // During maintenance the mode is only remembered; switching maintenance off applies it.
        if (!_maintenance)
        {
            _videoManager.SetDisplayMode(_displayMode.Video, _displayMode.Gui, _displayMode.FullScreen);
        }
    }

    /// <summary>
    /// VideoManager is not thread-safe and makes windows, so every call into it is posted to the UI
    /// thread; a failure is logged instead of reaching the dispatcher.
    /// </summary>
    private void RunOnUi(string what, Action action) => Dispatcher.UIThread.Post(() =>
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _log.Error($"{what} failed: {ex.Message}");
        }
    });

    private static BroadcastSchedule ParseSchedule(JsonElement item) => new()
    {
        ScheduleId = JsonHelper.GetInt(item, "scheduleId") ?? 0,
        ScheduleType = (byte)(JsonHelper.GetInt(item, "scheduleType") ?? 0),
        Title = JsonHelper.GetString(item, "title") ?? string.Empty,
        TtsContent = JsonHelper.GetString(item, "ttsContent") ?? string.Empty,
        VoiceType = JsonHelper.GetString(item, "voiceType") ?? string.Empty,
        Speed = JsonHelper.GetDecimal(item, "speed") ?? 1m,
        Pitch = JsonHelper.GetDecimal(item, "pitch") ?? 1m,
        Volume = JsonHelper.GetInt(item, "volume") ?? 80,
        ScheduledDate = DateTime.TryParseExact(JsonHelper.GetString(item, "scheduledDate"), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null,
        ScheduledTime = TimeSpan.TryParse(JsonHelper.GetString(item, "scheduledTime"), CultureInfo.InvariantCulture, out var time)
            ? time : TimeSpan.Zero,
        DaysOfWeekMask = JsonHelper.GetInt(item, "daysOfWeekMask") is { } mask ? (byte)mask : null
    };

    private void CheckSchedules(DateTime now)
    {
        // Cut to the minute, so 09:30:47 becomes 09:30:00. Every tick within that minute uses the
        // same key.
        var minute = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
        lock (_fired)
        {
            // Only this minute's occurrences could fire again, so older keys go.
            _fired.RemoveWhere(key => key.Minute != minute);
            foreach (var schedule in _schedules)
            {
                if (IsDue(schedule, minute) && _fired.Add((schedule.ScheduleId, minute)))
                {
                    _log.Info($"Schedule {schedule.ScheduleId} '{schedule.Title}' is due at {minute:yyyy-MM-dd HH:mm}.");
                    _ = _liveMedia.PlayAsync(schedule, _config.TtsUrl);
                }
            }
        }
    }

    /// <summary>
    /// ScheduleType 0 fires in the minute of ScheduledDate + ScheduledTime; any other type in the
    /// minute of ScheduledTime on each day set in DaysOfWeekMask (bit 0 Monday ... bit 6 Sunday).
    /// </summary>
    internal static bool IsDue(BroadcastSchedule schedule, DateTime minute)
    {
        if (schedule.ScheduledTime.Hours != minute.Hour || schedule.ScheduledTime.Minutes != minute.Minute)
        {
            return false;
        }

        if (schedule.ScheduleType == 0)
        {
            // A one-off schedule with no date never fires.
            return schedule.ScheduledDate?.Date == minute.Date;
        }

        // DayOfWeek counts from Sunday = 0, so Monday becomes bit 0 and Sunday bit 6.
        var bit = ((int)minute.DayOfWeek + 6) % 7;
        // A missing mask counts as 0, so the schedule never fires.
        return (schedule.DaysOfWeekMask.GetValueOrDefault() & (1 << bit)) != 0;
    }

    private void OnDownloadStatusChanged(DownloadStatus status) => DownloadStatusChanged?.Invoke(status);

    public void Dispose()
    {
        // Ends the socket loop and any delay it is in, because every session token is linked to
        // _stop.
        _stop.Cancel();
        _scheduleTimer?.Dispose();
        _videoManager.DownloadStatusChanged -= OnDownloadStatusChanged;
        _liveMedia.Dispose();
    }
}
