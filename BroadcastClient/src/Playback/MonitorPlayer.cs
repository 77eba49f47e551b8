using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Web;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using BroadcastClient.Models;
using BroadcastClient.Services;
using BroadcastClient.Stubs;
using LibVLCSharp.Shared;

namespace BroadcastClient.Playback;

/// <summary>
/// One monitor's output: a GUI window over the layout bounds (HTML, overlay images, download
/// line) and a borderless video window above it, played by LibVLC or by an external VLC drawing
/// into it. Public members run on the UI thread; events from VLC and downloads are posted there.
/// </summary>
public sealed class MonitorPlayer : IDisposable
{
    private static readonly HttpClient Http = new();
    private static readonly TimeSpan QuickExit = TimeSpan.FromSeconds(3);
    private readonly int _monitorIndex;
    private readonly LibVLC? _libVlc;
    private readonly LogDispatcher _log;
    private readonly MediaCache _cache;
    private readonly bool _useExternalVlc;
    private readonly string _rcSocket;
    private readonly Canvas _imageCanvas = new();
    private readonly HtmlView _htmlView = new();
    private readonly TextBlock _downloadLine = new()
    {
        IsVisible = false,
        VerticalAlignment = VerticalAlignment.Bottom,
        Padding = new Thickness(12, 6),
        Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
        Foreground = Brushes.White
    };
    private MonitorLayout? _layout;
    private bool _videoEnabled = true;
    private bool _guiEnabled = true;
    private bool _videoFullScreen;
    private int _maxVolume = 100;
    private List<PlaylistItem> _items = new();
    private bool _repeat;
    // Position of _current in _items (-1 when it is not there); the next item follows it.
    private int _index = -1;
    private PlaylistItem? _current;
    private string? _streamUrl;
    private bool _isPlaying;
    // Raised by every stop, so end and exit events of an earlier start are ignored.
    private int _generation;
    private int? _refWidth;
    private int? _refHeight;
    private ExternalVlcArgsProfile _profile;
    private Process? _vlcProcess;
    private Task _vlcExit = Task.CompletedTask;
    private MediaPlayer? _mediaPlayer;
    private HikRealPlaySession? _hik;
    // Items in a row that ended within 3 s of their start.
    private int _quickExits;

    public MonitorPlayer(int monitorIndex, LibVLC? libVlc, LogDispatcher log, MediaCache cache, bool useExternalVlc)
    {
        _monitorIndex = monitorIndex;
        _libVlc = libVlc;
        _log = log;
        _cache = cache;
        _useExternalVlc = useExternalVlc;
        _rcSocket = Path.Combine(Path.GetTempPath(), $"bc-vlc-{Environment.ProcessId}-{monitorIndex}.sock");
    }

    internal Window? GuiWindow { get; private set; }

    internal Window? VideoWindow { get; private set; }

    private int EffectiveVolume => Math.Clamp(Math.Min(_current?.Volume ?? 100, _maxVolume), 0, 100);

    public void ApplyLayout(MonitorLayout layout)
    {
        _layout = layout;
        if (GuiWindow is null || VideoWindow is null)
        {
            GuiWindow = CreateWindow(new Panel { Children = { _htmlView, _imageCanvas, _downloadLine } });
            VideoWindow = CreateWindow(null);
        }

        PlaceWindows();
        PositionImages();
        UpdateVisibility();
    }

    public PlaybackSnapshot GetSnapshot() => new()
    {
        Monitor = _monitorIndex,
        MediaId = _current?.MediaId,
        MediaUrl = _current?.MediaUrl ?? _streamUrl,
        IsPlaying = _isPlaying,
        Volume = EffectiveVolume
    };

    public void SetDisplayMode(bool videoEnabled, bool guiEnabled, bool videoFullScreen)
    {
        _videoEnabled = videoEnabled;
        _guiEnabled = guiEnabled;
        _videoFullScreen = videoFullScreen;
        // VideoManager replays the playlist or stream when video comes back on.
        if (!videoEnabled)
        {
            StopVideo();
        }

        PlaceWindows();
        UpdateVisibility();
    }

    public void SetMaxVolume(int maxVolume) => _maxVolume = maxVolume;

    public void ReapplyMediaVolume() => ApplyVolume();

    public void SetGuiImages(IReadOnlyList<GuiImageItem> items)
    {
        _imageCanvas.Children.Clear();
        foreach (var item in items)
        {
            var image = new Image { Tag = item, Stretch = Stretch.Fill };
            _imageCanvas.Children.Add(image);
            _ = LoadImageAsync(image, item.ImageUrl);
        }

        PositionImages();
    }

    public void SetGuiHtml(string? html) => _htmlView.Html = html;

    public void SetGuiReferenceSize(int? width, int? height)
    {
        var valid = width > 0 && height > 0;
        _refWidth = valid ? width : null;
        _refHeight = valid ? height : null;
        PositionImages();
    }

    public void UpdateDownloadStatus(DownloadStatus status)
    {
        _downloadLine.IsVisible = status.IsDownloading || status.RemainingFiles > 0;
        _downloadLine.Text = $"미디어 다운로드 중: 남은 파일 {status.RemainingFiles}/{Math.Max(status.TotalFiles, status.RemainingFiles)}";
    }

    public void PlayStream(string url)
    {
        StopVideo();
        _streamUrl = url;
        if (!url.StartsWith("hik://", StringComparison.OrdinalIgnoreCase))
        {
            StartSource(url);
            return;
        }

        // hik://user:password@host:port/camera?channels=N goes to the Hik SDK, which draws into
        // the video window itself.
        UpdateVisibility();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            _log.Warn($"Monitor {_monitorIndex}: invalid Hik stream URL.");
            return;
        }

        var user = uri.UserInfo.Split(':', 2);
        _hik ??= new HikRealPlaySession(_log);
        _isPlaying = _hik.Start(
            uri.Host,
            uri.Port,
            Uri.UnescapeDataString(user[0]),
            user.Length > 1 ? Uri.UnescapeDataString(user[1]) : string.Empty,
            int.TryParse(uri.AbsolutePath.Trim('/'), out var camera) ? camera : 0,
            int.TryParse(HttpUtility.ParseQueryString(uri.Query)["channels"], out var channels) ? channels : null,
            VideoHandle());
    }

    public void SetPlaylist(IReadOnlyList<PlaylistItem> items, bool repeat, int startIndex)
    {
        StopVideo();
        _items = items.ToList();
        _repeat = repeat;
        PlayIndex(startIndex);
    }

    public void UpdatePlaylistVolumes(IReadOnlyList<PlaylistItem> items)
    {
        var volumes = new Dictionary<int, int>();
        foreach (var item in items)
        {
            volumes[item.MediaId] = item.Volume;
        }

        _items = _items.Select(item => volumes.TryGetValue(item.MediaId, out var volume) ? WithVolume(item, volume) : item).ToList();
        if (_current is not null && volumes.TryGetValue(_current.MediaId, out var currentVolume))
        {
            _current = WithVolume(_current, currentVolume);
            ApplyVolume();
        }
    }

    /// <summary>
    /// The playing item goes on; the item after it in the new order plays next.
    /// </summary>
    public void UpdatePlaylistOrder(IReadOnlyList<PlaylistItem> items, bool repeat)
    {
        _items = items.ToList();
        _repeat = repeat;
        _index = _current is null ? -1 : _items.FindIndex(item => item.MediaId == _current.MediaId);
    }

    public void PlayMediaById(int mediaId)
    {
        var index = _items.FindIndex(item => item.MediaId == mediaId);
        if (index >= 0)
        {
            PlayIndex(index);
        }
    }

    public void StopVideo()
    {
        StopPlayback();
        _current = null;
        _index = -1;
        _streamUrl = null;
        UpdateVisibility();
    }

    public void Stop()
    {
        StopVideo();
        SetGuiImages(Array.Empty<GuiImageItem>());
        SetGuiHtml(null);
    }

    public async Task PrepareForUpdateAsync()
    {
        var exit = _vlcExit;
        StopVideo();
        await exit;
    }

    public void Dispose()
    {
        StopVideo();
        _hik?.Dispose();
        _mediaPlayer?.Dispose();
        GuiWindow?.Close();
        VideoWindow?.Close();
    }

    /// <summary>
    /// Moves on after the playing item ended: the next item, the first again while repeat, or a
    /// stop. An ended stream just stops playing.
    /// </summary>
    internal void PlayNext()
    {
        _isPlaying = false;
        if (_current is null || _streamUrl is not null)
        {
            return;
        }

        var next = _index + 1;
        if (next >= _items.Count)
        {
            if (!_repeat)
            {
                StopVideo();
                return;
            }

            next = 0;
        }

        PlayIndex(next);
    }

    /// <summary>
    /// The profile to retry with after VLC exited, or null: only an error exit within 3 s of the
    /// start moves on, and Minimal is the last one.
    /// </summary>
    internal static ExternalVlcArgsProfile? NextProfile(int exitCode, TimeSpan elapsed, ExternalVlcArgsProfile profile) =>
        exitCode != 0 && elapsed < QuickExit && profile < ExternalVlcArgsProfile.Minimal ? profile + 1 : null;

    private void PlayIndex(int index)
    {
        if (index < 0 || index >= _items.Count)
        {
            StopVideo();
            return;
        }

        StopPlayback();
        _index = index;
        _current = _items[index];
        StartSource(_cache.TryGetCachedPath(_current.MediaUrl) ?? _current.MediaUrl);
    }

    private void StartSource(string source)
    {
        UpdateVisibility();
        var handle = VideoHandle();
        if (handle == IntPtr.Zero)
        {
            _log.Warn($"Monitor {_monitorIndex}: the video window has no native handle; {source} is not played.");
            return;
        }

        if (_useExternalVlc)
        {
            StartExternal(source, handle, _generation);
        }
        else
        {
            StartLibVlc(source, handle);
        }
    }

    private void StartExternal(string source, IntPtr handle, int generation)
    {
        var kind = ExternalVlc.Kind;
        if (kind == ExternalVlcKind.None)
        {
            _log.Error("Neither cvlc nor vlc is on PATH; video cannot be played.");
            return;
        }

        // --play-and-exit ends the process with the item, which moves the playlist on; the rc
        // socket takes the live volume.
        File.Delete(_rcSocket);
        var args = new List<string>
        {
            $"--drawable-xid={handle.ToInt64()}", "--play-and-exit", "--no-video-title-show",
            "--extraintf", "oldrc", "--rc-unix", _rcSocket, "--rc-fake-tty"
        };
        args.AddRange(ProfileArgs(_profile));
        args.Add(source);
        var profile = _profile;
        var clock = Stopwatch.StartNew();
        var exited = new TaskCompletionSource();
        var process = new Process { StartInfo = ExternalVlc.CreateStartInfo(kind, args), EnableRaisingEvents = true };
        process.Exited += (_, _) =>
        {
            var code = process.ExitCode;
            var elapsed = clock.Elapsed;
            exited.TrySetResult();
            Dispatcher.UIThread.Post(() => OnExternalExited(generation, code, elapsed, profile, source));
        };
        try
        {
            process.Start();
        }
        catch (Win32Exception ex)
        {
            _log.Error($"External VLC could not start: {ex.Message}");
            return;
        }

        _vlcProcess = process;
        _vlcExit = exited.Task;
        _isPlaying = true;
        _log.Info($"Monitor {_monitorIndex}: external VLC ({profile}) plays {source}");
        ApplyVolume();
    }

    private void OnExternalExited(int generation, int code, TimeSpan elapsed, ExternalVlcArgsProfile profile, string source)
    {
        if (generation != _generation)
        {
            return;
        }

        _vlcProcess = null;
        _isPlaying = false;
        if (NextProfile(code, elapsed, profile) is { } next)
        {
            // The profile that plays is kept for the later starts.
            _log.Warn($"External VLC exited with code {code} within 3 s ({profile}); retrying with {next}.");
            _profile = next;
            StartSource(source);
            return;
        }

        if (code != 0 && elapsed < QuickExit)
        {
            _log.Error($"External VLC could not play {source} (exit code {code}).");
            return;
        }

        // VLC also exits with 0 when it cannot open the input: once every item in a row ended that
        // quickly, the next start waits, so a broken playlist does not restart VLC many times a second.
        _quickExits = elapsed < QuickExit ? _quickExits + 1 : 0;
        if (_quickExits >= _items.Count)
        {
            _quickExits = 0;
            DispatcherTimer.RunOnce(() => { if (generation == _generation) PlayNext(); }, QuickExit);
            return;
        }

        PlayNext();
    }

    private static string[] ProfileArgs(ExternalVlcArgsProfile profile) => profile switch
    {
        // Hardware decoding and short caches, so items change quickly.
        ExternalVlcArgsProfile.Optimized =>
            ["--avcodec-hw=any", "--file-caching=300", "--network-caching=1000", "--no-osd", "--no-mouse-events", "--no-keyboard-events"],
        // Software decoding into plain X11 output, for machines where the above fails.
        ExternalVlcArgsProfile.Compatible => ["--avcodec-hw=none", "--vout=xcb_x11", "--no-osd"],
        _ => []
    };

    private void StartLibVlc(string source, IntPtr handle)
    {
        if (_libVlc is null)
        {
            _log.Error("LibVLC is not available; video cannot be played.");
            return;
        }

        if (_mediaPlayer is null)
        {
            // LibVLC raises these on its own thread, from which it must not be called back.
            _mediaPlayer = new MediaPlayer(_libVlc);
            _mediaPlayer.EndReached += (_, _) => PostIfCurrent(_generation, PlayNext);
            _mediaPlayer.EncounteredError += (_, _) => PostIfCurrent(_generation, () =>
            {
                _isPlaying = false;
                _log.Error($"LibVLC could not play {_current?.MediaUrl ?? _streamUrl}.");
            });
        }

        _mediaPlayer.Hwnd = handle;
        using var media = new Media(_libVlc, source, File.Exists(source) ? FromType.FromPath : FromType.FromLocation);
        _mediaPlayer.Play(media);
        _isPlaying = true;
        _log.Info($"Monitor {_monitorIndex}: LibVLC plays {source}");
        ApplyVolume();
    }

    private void PostIfCurrent(int generation, Action action) => Dispatcher.UIThread.Post(() =>
    {
        if (generation == _generation)
        {
            action();
        }
    });

    private void StopPlayback()
    {
        _generation++;
        _isPlaying = false;
        ExternalVlc.CancelRcCommand(_rcSocket);
        if (_vlcProcess is { } process)
        {
            _vlcProcess = null;
            try
            {
                process.Kill();
            }
            catch (InvalidOperationException)
            {
                // It had exited already.
            }
        }

        _mediaPlayer?.Stop();
        _hik?.Stop();
    }

    private void ApplyVolume()
    {
        if (!_isPlaying)
        {
            return;
        }

        var volume = EffectiveVolume;
        if (!_useExternalVlc && _mediaPlayer is not null)
        {
            _mediaPlayer.Volume = volume;
        }
        else if (_vlcProcess is not null)
        {
            // rc's volume scale has 256 as 100 %; a set volume is confirmed by its status line.
            var rcVolume = volume * 256 / 100;
            _ = ExternalVlc.SendRcCommandAsync(_rcSocket, $"volume {rcVolume}", $"audio volume: {rcVolume}");
        }
    }

    private IntPtr VideoHandle() => VideoWindow?.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;

    private Window CreateWindow(Control? content) => new()
    {
        SystemDecorations = SystemDecorations.None,
        CanResize = false,
        ShowInTaskbar = false,
        WindowStartupLocation = WindowStartupLocation.Manual,
        Background = Brushes.Black,
        Title = $"BroadcastClient {_monitorIndex}",
        Content = content
    };

    private void PlaceWindows()
    {
        if (_layout is null || GuiWindow is null || VideoWindow is null)
        {
            return;
        }

        var bounds = _layout.Bounds;
        var region = _videoFullScreen || _layout.VideoRegion is not { } r
            ? new PixelRect(bounds.Size)
            : new PixelRect((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
        Place(GuiWindow, bounds);
        Place(VideoWindow, region.Translate(new PixelVector(bounds.X, bounds.Y)));
    }

    private void Place(Window window, PixelRect rect)
    {
        // Bounds are physical pixels; a window's size is in DIPs.
        window.Position = rect.Position;
        window.Width = rect.Width / _layout!.Scaling;
        window.Height = rect.Height / _layout.Scaling;
    }

    private void UpdateVisibility()
    {
        if (GuiWindow is null || VideoWindow is null)
        {
            return;
        }

        var showVideo = _videoEnabled && (_current is not null || _streamUrl is not null);
        if (_guiEnabled && !GuiWindow.IsVisible)
        {
            // A window shown later stacks above, so the video window is shown again after it.
            VideoWindow.Hide();
            GuiWindow.Show();
        }
        else if (!_guiEnabled)
        {
            GuiWindow.Hide();
        }

        if (showVideo && !VideoWindow.IsVisible)
        {
            VideoWindow.Show();
        }
        else if (!showVideo)
        {
            VideoWindow.Hide();
        }
    }

    private void PositionImages()
    {
        if (_layout is null)
        {
            return;
        }

        // Items are placed in the reference size (the monitor's own pixels when none is set)
        // and scaled to the window's DIPs.
        var bounds = _layout.Bounds;
        var scaleX = bounds.Width / _layout.Scaling / (_refWidth ?? bounds.Width);
        var scaleY = bounds.Height / _layout.Scaling / (_refHeight ?? bounds.Height);
        foreach (var image in _imageCanvas.Children.OfType<Image>())
        {
            var item = (GuiImageItem)image.Tag!;
            Canvas.SetLeft(image, item.X * scaleX);
            Canvas.SetTop(image, item.Y * scaleY);
            image.Width = item.Width * scaleX;
            image.Height = item.Height * scaleY;
        }
    }

    private async Task LoadImageAsync(Image image, string url)
    {
        try
        {
            var cached = _cache.TryGetCachedPath(url);
            var bytes = cached is not null ? await File.ReadAllBytesAsync(cached) : await Http.GetByteArrayAsync(url);
            image.Source = new Bitmap(new MemoryStream(bytes));
        }
        catch (Exception ex)
        {
            _log.Warn($"Monitor {_monitorIndex}: GUI image {url} could not be loaded: {ex.Message}");
        }
    }

    private static PlaylistItem WithVolume(PlaylistItem item, int volume) => new()
    {
        MediaId = item.MediaId,
        Monitor = item.Monitor,
        MediaUrl = item.MediaUrl,
        Volume = volume
    };
}
