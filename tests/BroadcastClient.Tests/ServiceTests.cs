using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Platform;
using Avalonia.Threading;
using BroadcastClient.Models;
using BroadcastClient.Playback;
using BroadcastClient.Services;
using BroadcastClient.ViewModels;
using Microsoft.AspNetCore.Builder;

namespace BroadcastClient.Tests;

/// <summary>
/// The service, provisioning and announcements against the real stand-in server (stubs/BroadcastServer)
/// on 127.0.0.1 with a data folder of each test's own.
/// </summary>
public sealed class ServiceTests : IAsyncDisposable
{
    /// <summary>
    /// One login, "a" with password "pw", owning store 1 (key k1) and store 2 (key k2); the sign-in
    /// test expects exactly these two stores in this order.
    /// </summary>
    private const string Accounts = """[{"loginId":"a","password":"pw","stores":[{"storeId":1,"storeName":"One","apiKey":"k1"},{"storeId":2,"storeName":"Two","apiKey":"k2"}]}]""";
    private static readonly HttpClient Http = new();
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh temp folder for the
    /// stub's data files.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("bc-stub-").FullName;
    /// <summary>
    /// Concurrent queues let the log and status handlers append while the test thread counts and
    /// searches the entries.
    /// </summary>
    private readonly ConcurrentQueue<string> _logs = new();
    private readonly ConcurrentQueue<string> _statuses = new();
    private readonly LogDispatcher _log = new();
    private WebApplication? _server;
    private BroadcastClientService? _service;
    private string _url = string.Empty;

    public ServiceTests()
    {
        _log.EntryAdded += entry => _logs.Enqueue(entry.Message);
        WriteData("{}");
        File.WriteAllText(Path.Combine(_data, "accounts.json"), Accounts);
        File.WriteAllText(Path.Combine(_data, "messages.json"), "[]");
    }

    /// <summary>
    /// Shared by every test in the class rather than kept per instance; tests do not clash over it
    /// only because parallel test runs are disabled in TestSetup.
    /// </summary>
    private static string ConfigFile => Path.Combine(UpdateState.ResolveBaseDirectory(), "config.json");

    private void WriteData(string schedules) => File.WriteAllText(Path.Combine(_data, "schedules.json"), schedules);

    private async Task StartServerAsync(int port = 0)
    {
        // Port 0 lets the OS choose a free port, and the real address is then read back from Urls;
        // the reconnect test passes the old port back in so the client finds the server at the
        // same URL again.
        _server = BroadcastServer.StubServer.Build(["--urls", $"http://127.0.0.1:{port}", "--data", _data]);
        await _server.StartAsync();
        _url = _server.Urls.First();
    }

    private async Task StopServerAsync()
    {
        await _server!.StopAsync();
        await _server.DisposeAsync();
        // Clearing the field keeps DisposeAsync from stopping a server that a test already
        // stopped.
        _server = null;
    }

    private BroadcastClientService StartService(string apiKey, VideoManager? videoManager = null)
    {
        var config = new ClientConfig { Host = _url, WebAppBaseUrl = _url, TtsUrl = _url + "/tts", ApiKey = apiKey, MacAddress = "02:00:00:00:00:01" };
        // The config is written before the service is constructed, because the constructor reads
        // it; a missing file gets defaults instead, as
        // MissingConfig_IsWrittenWithDefaultsAndTheMacAddress shows.
        File.WriteAllText(ConfigFile, JsonSerializer.Serialize(config));
        // Unless a test passes its own VideoManager, it gets one that reports no screens.
        _service = new BroadcastClientService(_log, videoManager ?? new VideoManager(() => Array.Empty<Screen>(), _log));
        _service.StatusChanged += _statuses.Enqueue;
        _service.Start();
        return _service;
    }

    private MainWindowViewModel ViewModel(BroadcastClientService service) =>
        new(service, _log, new AutoUpdateService(_log, new VideoManager(() => Array.Empty<Screen>(), _log)));

    private int Count(string text) => _logs.Count(line => line.Contains(text));

    /// <summary>
    /// Polls every 50 ms until the condition holds or the time runs out, then asserts once more so
    /// that a timeout fails with the given description.
    /// </summary>
    private static async Task Until(Func<bool> condition, string what, int seconds = 10)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !condition() && DateTime.Now < end;)
        {
            await Task.Delay(50);
        }

        Assert.True(condition(), what);
    }

    /// <summary>
    /// Posts the raw message body to the stub's admin endpoint; the tests then wait for the
    /// client's log to show that the message arrived.
    /// </summary>
    private Task Send(string message) => Http.PostAsync(_url + "/admin/send", new StringContent(message));

    public async ValueTask DisposeAsync()
    {
        // The service is disposed before the server stops.
        _service?.Dispose();
        if (_server is not null)
        {
            await StopServerAsync();
        }
    }

    [AvaloniaFact]
    public async Task SignIn_PromptsForEmptyFields_ShowsTheRefusal_ListsStores_AndTheAppliedKeyIsSavedAndConnects()
    {
        await StartServerAsync();
        var service = StartService(apiKey: string.Empty);
        var vm = ViewModel(service);
        // An empty API key means no credentials, so the provisioning panel starts out visible.
        Assert.True(vm.IsProvisioningVisible);

        // With both fields empty, the panel shows a prompt instead of calling the server; a wrong
        // password then shows the server's refusal.
        await vm.FetchStoresCommand.ExecuteAsync(null);
        Assert.Equal("아이디와 비밀번호를 입력해 주세요.", vm.LoginStatus);
        (vm.LoginId, vm.Password) = ("a", "wrong");
        await vm.FetchStoresCommand.ExecuteAsync(null);
        Assert.Equal("아이디 또는 비밀번호가 올바르지 않습니다.", vm.LoginStatus);
        vm.Password = "pw";
        await vm.FetchStoresCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "One/k1", "Two/k2" }, vm.Stores.Select(s => $"{s.Name}/{s.ApiKey}"));

        // Applying the second store saves k2 to config.json, hides the panel and makes the service
        // reconnect with that key.
        vm.SelectedStore = vm.Stores[1];
        vm.ApplyStoreCommand.Execute(null);
        Assert.False(vm.IsProvisioningVisible);
        Assert.Equal("k2", JsonDocument.Parse(File.ReadAllText(ConfigFile)).RootElement.GetProperty("ApiKey").GetString());
        await Until(() => _statuses.Contains("서버 연결됨"), "connected with the new key");

        // With the server gone the panel still gets a message, not an exception.
        await StopServerAsync();
        vm.Password = "pw";
        await vm.FetchStoresCommand.ExecuteAsync(null);
        Assert.Empty(vm.Stores);
        Assert.Equal("서버에 연결할 수 없습니다. 잠시 후 다시 시도해 주세요.", vm.LoginStatus);
    }

    [AvaloniaFact]
    public async Task Schedules_LoadForTheKeysStore_FollowChanges_AndSurviveAServerOutage()
    {
        // This one-off schedule sets every field so the test can check the parsing of decimals,
        // volume, date and time; the weekly one checks that mask 5 survives as a byte.
        const string first = """{"scheduleId":7,"scheduleType":0,"title":"Sale","ttsContent":"Hi","voiceType":"ko","speed":1.5,"pitch":0.8,"volume":55,"scheduledDate":"2030-01-02","scheduledTime":"13:45:00","daysOfWeekMask":null}""";
        const string weekly = """{"scheduleId":8,"scheduleType":1,"title":"Open","scheduledTime":"09:00:00","daysOfWeekMask":5}""";
        // Schedules are grouped by store id, and key k1 belongs to store 1, so the client should
        // see 2 schedules and never the one from store 2.
        WriteData($$"""{"1":[{{first}},{{weekly}}],"2":[{"scheduleId":9}]}""");
        await StartServerAsync();
        var service = StartService("k1");
        var vm = ViewModel(service);
        await vm.RefreshSchedulesCommand.ExecuteAsync(null);
        // Runs the UI-thread work that the refresh posted, so the bound collections are filled
        // before the asserts.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("총 2건", vm.ScheduleCountText);
        Assert.Equal(new[] { 7, 8 }, vm.Schedules.Select(s => s.Schedule.ScheduleId));
        var sale = vm.Schedules[0].Schedule;
        Assert.Equal(("Sale", "Hi", 1.5m, 0.8m, 55), (sale.Title, sale.TtsContent, sale.Speed, sale.Pitch, sale.Volume));
        Assert.Equal((new DateTime(2030, 1, 2), new TimeSpan(13, 45, 0)), (sale.ScheduledDate, sale.ScheduledTime));
        Assert.Equal((byte)5, vm.Schedules[1].Schedule.DaysOfWeekMask);
        Assert.Equal(vm.Schedules[0].Details, vm.SelectedScheduleDetails);

        // The data file changes before SCHEDULES_CHANGED is sent, and the client must be connected
        // first so the message reaches it; a reload then gives 3 schedules.
        WriteData($$"""{"1":[{{first}},{{weekly}},{"scheduleId":10}]}""");
        await Until(() => Count("Connected to") == 1, "connected");
        await Send("""{"type":"SCHEDULES_CHANGED"}""");
        await Until(() => vm.ScheduleCountText == "총 3건", "SCHEDULES_CHANGED reloads the list");

        await StopServerAsync();
        // With the server down, the refresh logs a single failure and keeps the 3 schedules it
        // already has.
        await vm.RefreshSchedulesCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(1, Count("Schedule refresh failed"));
        Assert.Equal(3, vm.Schedules.Count);
    }

    [AvaloniaFact]
    public async Task DueSchedules_FetchTheirSpeechOnceInTheirMinute()
    {
        // After second 50 the test waits into the next minute, so the due minute does not roll
        // over during the polling and the 2.5 s wait. Example: at second 55 it waits 6 s and lands
        // near second 1.
        if (DateTime.Now.Second > 50)
        {
            await Task.Delay(TimeSpan.FromSeconds(61 - DateTime.Now.Second));
        }

        var now = DateTime.Now;
        var time = now.ToString("HH:mm:00");
        // Maps .NET's Sunday-first DayOfWeek to a Monday-first bit: Monday (1) gives bit 0 (value
        // 1), and Sunday (0) gives (0+6)%7 = 6, value 64.
        var today = 1 << (((int)now.DayOfWeek + 6) % 7);
        string Item(int id, int type, string date, int mask) =>
            $$"""{"scheduleId":{{id}},"scheduleType":{{type}},"title":"T{{id}}","ttsContent":"테스트 {{id}}","voiceType":"ko","scheduledDate":{{date}},"scheduledTime":"{{time}}","daysOfWeekMask":{{mask}}}""";
        // Schedule 1 is a one-off for today, 2 is weekly on today's bit, 3 is weekly on every day
        // except today, and 4 is a one-off for tomorrow with all weekday bits set. Only 1 and 2
        // should be due, and the mask on 4 must not make it due.
        WriteData($$"""{"1":[{{Item(1, 0, $"\"{now:yyyy-MM-dd}\"", 0)}},{{Item(2, 1, "null", today)}},{{Item(3, 1, "null", 127 & ~today)}},{{Item(4, 0, $"\"{now.AddDays(1):yyyy-MM-dd}\"", 127)}}]}""");
        await StartServerAsync();
        StartService("k1");

        await Until(() => Count("Schedule 1 speech fetched") == 1 && Count("Schedule 2 speech fetched") == 1, "speech of both due schedules fetched");
        // The extra wait leaves the service time to fire again within the same minute, so a count
        // of exactly 1 shows each schedule fires once.
        await Task.Delay(2500);
        Assert.Equal(new[] { 1, 1, 0, 0 }, new[] { 1, 2, 3, 4 }.Select(id => Count($"Schedule {id} 'T{id}' is due")));
    }

    [Theory]
    [InlineData(0, "2030-01-06", "13:45", 0, true)]    // one-off on its date and minute
    [InlineData(0, "2030-01-07", "13:45", 0, false)]   // one-off on another day
    [InlineData(1, null, "13:45", 64, true)]           // 2030-01-06 is a Sunday: bit 6
    [InlineData(1, null, "13:45", 1, false)]           // Monday only
    [InlineData(1, null, "13:46", 127, false)]         // every day, other minute
    public void IsDue_FollowsTypeDateMinuteAndWeekdayBits(byte type, string? date, string time, int mask, bool due)
    {
        var schedule = new BroadcastSchedule
        {
            ScheduleType = type,
            ScheduledDate = date is null ? null : DateTime.Parse(date),
            ScheduledTime = TimeSpan.Parse(time),
            DaysOfWeekMask = (byte)mask
        };
        // The reference moment is Sunday 2030-01-06 at 13:45, and with the test's bit mapping that
        // moment falls on mask bit 6.
        Assert.Equal(due, BroadcastClientService.IsDue(schedule, new DateTime(2030, 1, 6, 13, 45, 0)));
    }

    [AvaloniaFact]
    public async Task EveryMessageReachesVideoManager_StatusIsAnswered_AndTheClientReconnects()
    {
        await StartServerAsync();
        var port = new Uri(_url).Port;
        // One 1920x1080 screen, marked primary, so the STATUS report should show a single monitor.
        var screen = new Screen(1, new PixelRect(0, 0, 1920, 1080), new PixelRect(0, 0, 1920, 1080), true);
        using var video = new VideoManager(() => [screen], _log);
        StartService("k1", video);
        await Until(() => Count("Connected to") == 1, "connected");

        const string items = """[{"mediaId":3,"monitor":1,"mediaUrl":"http://127.0.0.1:1/a.mp4","volume":40}]""";
        var messages = new Dictionary<string, string>
        {
            ["DEVICE_CONFIG"] = """{"isEnabled":true,"playmode":1,"streamUrl":"rtsp://127.0.0.1:1/s","maxVolume":70,"monitor1":{"resolution":"1920x1080"},"monitor2":{}}""",
            ["PLAYLIST"] = $$"""{"items":{{items}},"repeat":false}""",
            ["PLAYLIST_VOLUME"] = $$"""{"items":{{items}}}""",
            ["PLAYLIST_ORDER"] = $$"""{"items":{{items}},"repeat":true}""",
            ["PLAY_MEDIA"] = """{"mediaId":3}""",
            ["STOP"] = "{}",
            ["GUI_UPDATE"] = """{"items":[{"id":1,"monitor":1,"order":1,"imageUrl":"http://127.0.0.1:1/a.png","x":0,"y":0,"width":10,"height":10}]}""",
            ["GUI_HTML"] = """{"html":"<b>hi</b>","monitor":2}""",
            ["DISPLAY_MODE"] = """{"videoEnabled":true,"guiEnabled":true,"videoFullScreen":true}"""
        };
        // Each message type in the dictionary is sent once, and the wait then asks for exactly one
        // "handed to VideoManager" log line per type.
        foreach (var (type, data) in messages)
        {
            await Send($$"""{"type":"{{type}}","data":{{data}}}""");
        }

        await Until(() => messages.Keys.All(type => Count($"{type} handed to VideoManager.") == 1), "every message handled");
        Assert.Equal(1, Count("GUI update received: 1 items"));
        Assert.DoesNotContain(_logs, line => line.Contains(" failed: "));

        await Send("""{"type":"STATUS_REQUEST"}""");
        // STATUS_REQUEST makes the client send its status, and the stub's /admin/status then shows
        // monitorCount 1 with a player on monitor 1.
        await Until(() => Http.GetStringAsync(_url + "/admin/status").Result.Contains("\"monitorCount\":1,\"players\":[{\"monitor\":1,"), "STATUS recorded by the server");

        // A stream asked for while video is off plays when video comes back on. Out of stream mode
        // the stream ends, and video coming back on doesn't replay it.
        string MediaUrl() => video.GetPlaybackSnapshots().Single().MediaUrl ?? "none";
        await Send("""{"type":"DISPLAY_MODE","data":{"videoEnabled":false}}""");
        await Send($$"""{"type":"DEVICE_CONFIG","data":{{messages["DEVICE_CONFIG"]}}}""");
        // The count reaches 2 here because the first DEVICE_CONFIG came in the batch above.
        await Until(() => Count("DEVICE_CONFIG handed") == 2, "stream mode handled with video off");
        Assert.NotEqual("rtsp://127.0.0.1:1/s", MediaUrl());
        await Send("""{"type":"DISPLAY_MODE","data":{"videoEnabled":true}}""");
        await Until(() => MediaUrl() == "rtsp://127.0.0.1:1/s", "stream mode plays the stream");
        await Send("""{"type":"DEVICE_CONFIG","data":{"isEnabled":true,"playmode":0}}""");
        await Until(() => Count("DEVICE_CONFIG handed") == 3, "playmode 0 handled");
        Assert.Equal("none", MediaUrl());
        await Send("""{"type":"DISPLAY_MODE","data":{"videoEnabled":false}}""");
        await Send("""{"type":"DISPLAY_MODE","data":{"videoEnabled":true}}""");
        // Five DISPLAY_MODE messages so far: the one in the batch plus the four sent after it.
        await Until(() => Count("DISPLAY_MODE handed") == 5, "video off and on again");
        Assert.Equal("none", MediaUrl());

        await StopServerAsync();
        // The client reports the lost connection in its status text, and the server then restarts
        // on the same port so the second "Connected to" line shows the reconnect.
        await Until(() => _statuses.Contains("서버 연결 끊김, 5초 후 재연결"), "disconnect noticed");
        await StartServerAsync(port);
        await Until(() => Count("Connected to") == 2, "reconnected after the restart");
    }

    [AvaloniaFact]
    public async Task MaintenanceMode_HidesTheDisplay_KeepsItHiddenOnDisplayMode_AndRestoresIt()
    {
        const string gui = """{"type":"GUI_UPDATE","data":{"items":[]}}""";
        await StartServerAsync();
        var service = StartService("k1");
        await Until(() => Count("Connected to") == 1, "connected");

        // VideoManager ignores GUI images while video is off, which shows the mode it was given.
        service.ToggleMaintenanceMode();
        await Send("""{"type":"DISPLAY_MODE","data":{"videoEnabled":true,"guiEnabled":true}}""");
        await Send(gui);
        await Until(() => Count("GUI_UPDATE handed") == 1, "GUI_UPDATE handled");
        // While maintenance mode is on, the DISPLAY_MODE that enables video is not applied, so the
        // GUI update is handed over but no images are taken.
        Assert.Equal(0, Count("GUI update received"));
        Assert.Contains("점검 모드: 모니터 화면 숨김", _statuses);

        service.ToggleMaintenanceMode();
        await Send(gui);
        await Until(() => Count("GUI update received") == 1, "display restored");
        Assert.Contains("점검 모드 해제: 모니터 화면 복원", _statuses);
    }

    [AvaloniaFact]
    public void MissingConfig_IsWrittenWithDefaultsAndTheMacAddress()
    {
        // With config.json deleted, the constructor writes one with default values and the
        // machine's MAC address in upper-case, colon-separated hex pairs; no API key means no
        // credentials.
        File.Delete(ConfigFile);
        _service = new BroadcastClientService(_log, new VideoManager(() => Array.Empty<Screen>(), _log));

        var saved = JsonDocument.Parse(File.ReadAllText(ConfigFile)).RootElement;
        Assert.Equal(new ClientConfig().Host, saved.GetProperty("Host").GetString());
        Assert.Matches("^([0-9A-F]{2}:)+[0-9A-F]{2}$", saved.GetProperty("MacAddress").GetString());
        Assert.False(_service.HasCredentials);
    }

    [Fact]
    public void GetInt_SkipsAValueTooBigForInt()
    {
        // GetInt tries the keys in order; 1e10 is outside the range of int, so "v" is skipped and
        // "w" gives 5.
        Assert.Equal(5, JsonHelper.GetInt(JsonDocument.Parse("""{"v":1e10,"w":5}""").RootElement, "v", "w"));
    }
}
