using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using BroadcastClient.Models;
using BroadcastClient.Playback;
using BroadcastClient.Services;
using BroadcastClient.Stubs;

namespace BroadcastClient.Tests;

// Headless windows have no native handle, so VLC never starts here; these tests cover what the
// player decides and shows.
public sealed class PlaybackTests
{
    private readonly LogDispatcher _log = new();
    private readonly List<string> _logs = new();
    /// <summary>
    /// XDG_DATA_HOME must be set, because Path.Combine throws on the null that the ! lets through.
    /// The GUID suffix gives each instance its own cache folder.
    /// </summary>
    private readonly string _cacheDir = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "cache-" + Guid.NewGuid().ToString("N"));

    public PlaybackTests() => _log.EntryAdded += entry => _logs.Add(entry.Message);

    /// <summary>
    /// As DisplayMode_HidesEachLayer shows, the flags mean video shown, GUI shown and full-screen
    /// video. A new player therefore shows both layers with the video in its region, and max volume
    /// 100 leaves item volumes uncapped until a test lowers it.
    /// </summary>
    private MonitorPlayer NewPlayer(int monitor, PixelRect bounds, Rect? region = null, double scaling = 1)
    {
        var player = new MonitorPlayer(monitor, null, _log, new MediaCache(_log, _cacheDir), useExternalVlc: true);
        player.SetDisplayMode(true, true, false);
        player.SetMaxVolume(100);
        player.ApplyLayout(new MonitorLayout { Bounds = bounds, VideoRegion = region, Scaling = scaling });
        return player;
    }

    /// <summary>
    /// Every item carries Monitor 1, also those given to the second player in
    /// Monitor2_HasItsOwnLayoutItemsAndHtml, whose snapshot still reports 2, taken from the player.
    /// </summary>
    private static PlaylistItem Item(int id, int volume = 100) =>
        new() { MediaId = id, Monitor = 1, MediaUrl = $"http://127.0.0.1:5185/{id}.mp4", Volume = volume };

    [AvaloniaFact]
    public void Playlist_PlaysInTurnInTheVideoRegion_AndLoopsOnlyWhileRepeat()
    {
        using var player = NewPlayer(1, new PixelRect(0, 0, 1920, 1080), new Rect(100, 50, 640, 360), scaling: 2);
        player.SetPlaylist([Item(1), Item(2)], repeat: true, startIndex: 0);

        var video = player.VideoWindow!;
        Assert.True(video.IsVisible);
        // With scaling 2 the 640x360 pixel region becomes a 320x180 window in Avalonia's scaled
        // units, while Position, kept in pixels, stays at (100, 50).
        Assert.Equal(new PixelPoint(100, 50), video.Position);
        Assert.Equal((320d, 180d), (video.Width, video.Height));
        // Starting at index 0 and stepping three times with repeat on wraps after the second item:
        // 1, 2, 1, 2.
        var played = new List<int?> { player.GetSnapshot().MediaId };
        for (var i = 0; i < 3; i++)
        {
            player.PlayNext();
            played.Add(player.GetSnapshot().MediaId);
        }

        Assert.Equal(new int?[] { 1, 2, 1, 2 }, played);
        Assert.Contains(_logs, line => line.Contains("no native handle"));

        // Without repeat, index 1 is the last item, so the next step ends playback and hides the
        // video window.
        player.SetPlaylist([Item(1), Item(2)], repeat: false, startIndex: 1);
        Assert.Equal(2, player.GetSnapshot().MediaId);
        player.PlayNext();
        Assert.Null(player.GetSnapshot().MediaId);
        Assert.False(video.IsVisible);
    }

    [AvaloniaFact]
    public async Task Cache_DownloadsIntoHashedNames_CountsDown_DropsUnwanted_AndPrunes()
    {
        const string host = "http://127.0.0.1:5185/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(host);
        listener.Start();
        var firstRequest = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        // Answers each path with "data" plus the path, and answers 404 for names containing
        // "missing". It holds a.mp4 until release is set, so the test can change the wanted set
        // while that download is still open.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var name = context.Request.Url!.AbsolutePath;
                if (name == "/a.mp4")
                {
                    firstRequest.TrySetResult();
                    await release.Task;
                }

                context.Response.StatusCode = name.Contains("missing") ? 404 : 200;
                if (context.Response.StatusCode == 200)
                {
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("data" + name));
                }

                context.Response.Close();
            }
        });

        var cache = new MediaCache(_log, _cacheDir);
        var statuses = new List<DownloadStatus>();
        var done = new TaskCompletionSource();
        // The test ends on the first report with no download running and nothing left. The 404 of
        // missing.mp4 must therefore also lower the remaining count, or done would time out.
        cache.StatusChanged += status =>
        {
            lock (statuses)
            {
                statuses.Add(status);
            }

            if (status is { IsDownloading: false, RemainingFiles: 0 })
            {
                done.TrySetResult();
            }
        };
        string[] urls = [host + "a.mp4", host + "b.png", host + "missing.mp4", host + "c.mp4"];
        cache.PrepareDownloads(urls);
        cache.QueueDownloads(urls);
        await firstRequest.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // c.mp4 is still queued and is no longer wanted.
        cache.PrepareDownloads(urls.Take(3));
        // Released only after the wanted set shrank, so c.mp4 is dropped while a.mp4 is still
        // downloading.
        release.SetResult();
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // A cached file is named by the lowercase hex SHA-256 of its full URL plus the URL's
        // extension. It holds the body as served: "data" + "/a.mp4".
        var expected = Path.Combine(_cacheDir, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(urls[0]))) + ".mp4");
        Assert.Equal(expected, cache.TryGetCachedPath(urls[0]));
        Assert.Equal("data/a.mp4", File.ReadAllText(expected));
        Assert.NotNull(cache.TryGetCachedPath(urls[1]));
        Assert.Null(cache.TryGetCachedPath(urls[2]));
        Assert.Null(cache.TryGetCachedPath(urls[3]));
        // Two files stay in the folder, for a.mp4 and b.png; the failed URL and the dropped URL
        // leave none.
        Assert.Equal(2, Directory.GetFiles(_cacheDir).Length);
        // Distinct ignores repeated reports of one count. The last report at 3 remaining must
        // already count 3 files in all, so dropping c.mp4 lowered the total from 4 as well.
        var remaining = statuses.Select(status => status.RemainingFiles).Distinct().ToList();
        Assert.Equal(new[] { 4, 3, 2, 1, 0 }, remaining);
        Assert.Equal(3, statuses.Last(status => status.RemainingFiles == 3).TotalFiles);

        // Pruning to b.png deletes the file of a.mp4, so that URL is no longer found.
        cache.PruneCacheTo([urls[1]]);
        Assert.Null(cache.TryGetCachedPath(urls[0]));
        Assert.NotNull(cache.TryGetCachedPath(urls[1]));
    }

    [AvaloniaFact]
    public void JumpVolumeOrderAndStop_ActOnWhatPlays()
    {
        using var player = NewPlayer(1, new PixelRect(0, 0, 1920, 1080));
        player.SetMaxVolume(60);
        // Item 1 asks for 80 but the max is 60: volume = min(80, 60) = 60.
        player.SetPlaylist([Item(1, 80), Item(2, 50), Item(3)], repeat: true, startIndex: 0);
        Assert.Equal(60, player.GetSnapshot().Volume);

        player.PlayMediaById(2);
        // An id that is not in the playlist changes nothing: item 2 keeps playing at its own 50.
        player.PlayMediaById(99);
        Assert.Equal((2, 50), (player.GetSnapshot().MediaId, player.GetSnapshot().Volume));

        // A new volume takes effect on the playing item at once (30). Once the max is lowered to
        // 20, reapplying gives min(30, 20) = 20.
        player.UpdatePlaylistVolumes([Item(2, 30), Item(3, 10)]);
        Assert.Equal(30, player.GetSnapshot().Volume);
        player.SetMaxVolume(20);
        player.ReapplyMediaVolume();
        Assert.Equal(20, player.GetSnapshot().Volume);

        // The unchanged log count shows that the reorder restarted nothing. Play then follows the
        // new order 3, 2, 1 from item 2: next is 1, then the end, since repeat is off.
        var starts = _logs.Count;
        player.UpdatePlaylistOrder([Item(3, 10), Item(2, 30), Item(1)], repeat: false);
        Assert.Equal(starts, _logs.Count);
        Assert.Equal(2, player.GetSnapshot().MediaId);
        player.PlayNext();
        Assert.Equal(1, player.GetSnapshot().MediaId);
        player.PlayNext();
        Assert.Null(player.GetSnapshot().MediaId);

        // Jumping to item 3 gives min(10, 20) = 10; StopVideo clears the item and hides the
        // window.
        player.PlayMediaById(3);
        Assert.Equal(10, player.GetSnapshot().Volume);
        player.StopVideo();
        Assert.Equal((null, false), (player.GetSnapshot().MediaId, player.VideoWindow!.IsVisible));
    }

    [AvaloniaFact]
    public void GuiImagesAndHtml_AreScaledFromTheReferenceSize_AndCleared()
    {
        // A 3840x2160 reference on a 1920x1080 pixel monitor at scaling 2 gives a 960x540 window,
        // a factor of 960 / 3840 = 0.25. The image at (400, 200) sized 800x400 therefore lands at
        // (100, 50) sized 200x100.
        using var player = NewPlayer(1, new PixelRect(0, 0, 1920, 1080), scaling: 2);
        player.SetGuiReferenceSize(3840, 2160);
        player.SetGuiImages([new GuiImageItem { Id = 1, ImageUrl = "", X = 400, Y = 200, Width = 800, Height = 400 }]);
        player.SetGuiHtml("<p>Hello</p>");

        var gui = player.GuiWindow!;
        Assert.True(gui.IsVisible);
        Assert.Equal((960d, 540d), (gui.Width, gui.Height));
        var image = Assert.Single(gui.GetLogicalDescendants().OfType<Image>());
        Assert.Equal((100d, 50d, 200d, 100d), (Canvas.GetLeft(image), Canvas.GetTop(image), image.Width, image.Height));
        Assert.Equal("<p>Hello</p>", gui.GetLogicalDescendants().OfType<HtmlView>().Single().Html);

        // An empty list removes the images; Stop resets the HTML to null.
        player.SetGuiImages([]);
        Assert.Empty(gui.GetLogicalDescendants().OfType<Image>());
        player.SetGuiHtml("<p>Hello</p>");
        player.Stop();
        Assert.Null(gui.GetLogicalDescendants().OfType<HtmlView>().Single().Html);
    }

    [AvaloniaFact]
    public void DisplayMode_HidesEachLayer_AndFullScreenVideoTakesTheBounds()
    {
        using var player = NewPlayer(1, new PixelRect(0, 0, 1920, 1080), new Rect(100, 50, 640, 360));
        player.SetPlaylist([Item(1)], repeat: true, startIndex: 0);

        // Hiding the video layer also ends playback, so the playlist is set again after the next
        // mode change.
        player.SetDisplayMode(false, true, false);
        Assert.Equal((false, true), (player.VideoWindow!.IsVisible, player.GuiWindow!.IsVisible));
        Assert.Null(player.GetSnapshot().MediaId);

        // Full-screen video ignores the region (100, 50, 640, 360) and takes the monitor bounds:
        // position (0, 0), width 1920.
        player.SetDisplayMode(true, false, true);
        player.SetPlaylist([Item(1)], repeat: true, startIndex: 0);
        Assert.Equal((true, false), (player.VideoWindow.IsVisible, player.GuiWindow.IsVisible));
        Assert.Equal((new PixelPoint(0, 0), 1920d), (player.VideoWindow.Position, player.VideoWindow.Width));
    }

    [AvaloniaFact]
    public void Stream_ReplacesThePlaylist_AndHikIsWindowsOnly()
    {
        using var player = NewPlayer(1, new PixelRect(0, 0, 1920, 1080));
        player.SetPlaylist([Item(1)], repeat: true, startIndex: 0);
        // PlayNext after a stream stays on the stream: there is no MediaId, and the URL is the
        // stream's.
        player.PlayStream("http://127.0.0.1:5185/live.ts");
        player.PlayNext();
        var snapshot = player.GetSnapshot();
        Assert.Equal((null, "http://127.0.0.1:5185/live.ts"), (snapshot.MediaId, snapshot.MediaUrl));
        Assert.True(player.VideoWindow!.IsVisible);

        player.PlayStream("hik://admin:pw@127.0.0.1:8000/1?channels=4");
        Assert.Contains(_logs, line => line.Contains("only supported on Windows"));
        Assert.False(player.GetSnapshot().IsPlaying);
    }

    [AvaloniaFact]
    public void Monitor2_HasItsOwnLayoutItemsAndHtml()
    {
        using var first = NewPlayer(1, new PixelRect(0, 0, 1920, 1080));
        // A portrait monitor of 1080x1920 at x 1920: the region's origin (0, 0) is offset by the
        // bounds to give (1920, 0), and its height of 608 is kept at scaling 1.
        using var second = NewPlayer(2, new PixelRect(1920, 0, 1080, 1920), new Rect(0, 0, 1080, 608));
        first.SetPlaylist([Item(1)], repeat: true, startIndex: 0);
        second.SetPlaylist([Item(7)], repeat: true, startIndex: 0);
        second.SetGuiHtml("<p>two</p>");

        Assert.Equal((2, 7), (second.GetSnapshot().Monitor, second.GetSnapshot().MediaId));
        Assert.Equal(1, first.GetSnapshot().MediaId);
        Assert.Equal((new PixelPoint(1920, 0), 608d), (second.VideoWindow!.Position, second.VideoWindow.Height));
        // HTML given to monitor 2 leaves the HtmlView of monitor 1 empty.
        Assert.Null(first.GuiWindow!.GetLogicalDescendants().OfType<HtmlView>().Single().Html);
    }

    /// <summary>
    /// Only a nonzero exit after a short run moves to the next profile: Optimized, then Compatible,
    /// then Minimal, which has no next one. Exit code 0, or a run of 4 seconds, gives null at once.
    /// </summary>
    [Theory]
    [InlineData(1, 1, ExternalVlcArgsProfile.Optimized, ExternalVlcArgsProfile.Compatible)]
    [InlineData(1, 1, ExternalVlcArgsProfile.Compatible, ExternalVlcArgsProfile.Minimal)]
    [InlineData(1, 1, ExternalVlcArgsProfile.Minimal, null)]
    [InlineData(0, 1, ExternalVlcArgsProfile.Optimized, null)]
    [InlineData(1, 4, ExternalVlcArgsProfile.Optimized, null)]
    public void NextProfile_OnlyAfterAQuickErrorExit(int code, int seconds, object profile, object? expected) =>
        Assert.Equal((ExternalVlcArgsProfile?)expected, MonitorPlayer.NextProfile(code, TimeSpan.FromSeconds(seconds), (ExternalVlcArgsProfile)profile));

    [Fact]
    public async Task RcCommand_IsSentAgainUntilTheAnswerHoldsTheExpectedLine_AndANewerOneEndsIt()
    {
        // VLC answers "returned 0" also to a volume it dropped because its input was not open yet.
        var path = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "rc.sock");
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen();
        // The send starts before any accept, and each attempt is a new connection, so the loop
        // accepts twice. The first answer lacks "audio volume: 76", so the command is sent again;
        // the second answer holds that line.
        var send = ExternalVlc.SendRcCommandAsync(path, "volume 76", "audio volume: 76");
        var commands = new List<string>();
        // Limits each accept to 5 seconds, so a send that never connects fails the test instead of
        // hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        foreach (var answer in new[] { "volume: returned 0 (no error)\r\n", "status change: ( audio volume: 76 )\r\nvolume: returned 0 (no error)\r\n" })
        {
            using var client = await listener.AcceptAsync(timeout.Token);
            var buffer = new byte[64];
            commands.Add(Encoding.ASCII.GetString(buffer, 0, await client.ReceiveAsync(buffer)).Trim());
            await client.SendAsync(Encoding.ASCII.GetBytes(answer));
        }

        Assert.True(await send);
        Assert.Equal(["volume 76", "volume 76"], commands);

        // A newer volume to the same socket ends an older send still waiting for its confirmation.
        var older = ExternalVlc.SendRcCommandAsync(path, "volume 102", "audio volume: 102");
        using (var client = await listener.AcceptAsync(timeout.Token))
        {
            var buffer = new byte[64];
            Assert.Equal("volume 102", Encoding.ASCII.GetString(buffer, 0, await client.ReceiveAsync(buffer)).Trim());
            // This newer command is sent while the older one waits unanswered on its open
            // connection. It makes the older one give false within 500 ms, and the newer one,
            // given no line to wait for, gives true.
            var newer = ExternalVlc.SendRcCommandAsync(path, "volume 51");
            Assert.False(await older.WaitAsync(TimeSpan.FromMilliseconds(500)));
            Assert.True(await newer);
        }

        // The socket file stays after the listener closes, and binding to an existing path fails,
        // so it is deleted for the next run.
        File.Delete(path);
    }
}
