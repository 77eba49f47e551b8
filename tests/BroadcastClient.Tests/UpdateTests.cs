/*
 * Tests the auto-update check against a small HttpListener on a fixed local port, and the applier
 * that copies a new build over an install folder. A check writes config.json with the update base
 * URL and builds an AutoUpdateService. It forces one check and reads the final status. Applier
 * tests prepare the pending state and the hold marker themselves, and they check that every run
 * removes the marker, whether it succeeds or fails.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.Json;
using BroadcastClient.Models;
using BroadcastClient.Services;

namespace BroadcastClient.Tests;

public class UpdateTests
{
    private const string Url = "http://127.0.0.1:5382/";
    /// <summary>
    /// The same base directory that holds config.json, the marker and update.state.json, which
    /// TestSetup redirects into a temp folder.
    /// </summary>
    private static readonly string BaseDir = UpdateState.ResolveBaseDirectory();

    [Fact]
    public async Task LatestNamingTheRunningVersion_EndsInCompletedCheck()
    {
        // When latest.json names the version already running, the check ends at Completed with
        // nothing to download.
        var running = Assembly.GetEntryAssembly()!.GetName().Version!.ToString();
        using var server = Serve(Url, ("/latest.json", Latest(running, "u.zip", "00")));
        var status = await CheckAsync(Url);
        Assert.Equal(UpdateStage.Completed, status.Stage);
        Assert.False(status.IsBusy);
    }

    [Theory]
    [InlineData("", "업데이트 서버 주소가 설정되지 않았습니다.")]
    [InlineData(Url, "SHA-256")]
    [InlineData(Url + "missing/", "404")]
    public async Task BlankUrlBadHashOrServerError_EndInFailedWithoutHold(string baseUrl, string expected)
    {
        // Serves only root paths, so the "missing/" base URL gets a 404 on latest.json, and the
        // blank URL fails before any request. For the plain URL, the three served bytes fail the
        // SHA-256 check. No case may leave a hold marker or a pending version behind.
        using var server = Serve(Url, ("/latest.json", Latest("999.0.0", "u.zip", new string('0', 64))), ("/u.zip", new byte[] { 1, 2, 3 }));
        var status = await CheckAsync(baseUrl);
        Assert.Equal(UpdateStage.Failed, status.Stage);
        Assert.Contains(expected, status.Message);
        Assert.False(File.Exists(UpdateState.MarkerPath));
        Assert.Null(UpdateState.Load().PendingVersion);
    }

    [Fact]
    public async Task Applier_WaitsCopiesReleasesHoldAndStartsTheNewTarget()
    {
        var root = Directory.CreateTempSubdirectory("bc-apply-").FullName;
        var source = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        var install = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
        var started = Path.Combine(root, "started");
        // The new build's script writes "new" into a file, so its launch can be seen from the
        // test.
        WriteExe(Path.Combine(source, "BroadcastClient"), $"#!/bin/sh\necho new > '{started}'\n");
        Directory.CreateDirectory(Path.Combine(source, "Logs"));
        File.WriteAllText(Path.Combine(source, "Logs", "bootstrap.log"), "applier");
        WriteExe(Path.Combine(install, "BroadcastClient"), "#!/bin/sh\n");
        new UpdateState { PendingVersion = "1.0.1", LastCheckedAtUtc = DateTimeOffset.UtcNow }.Save();
        File.WriteAllText(UpdateState.MarkerPath, "1.0.1");
        // The applier has to wait for this short-lived process to exit before it copies, and the
        // exit is checked after the run.
        using var old = Process.Start("sleep", "0.5");
        var stages = new List<UpdateStage>();

        var code = await UpdateApplier.RunAsync(
            ["--apply-update", "--target", Path.Combine(install, "BroadcastClient"), "--pid", old.Id.ToString()],
            s => stages.Add(s.Stage), new LogDispatcher(), source);

        Assert.Equal(0, code);
        Assert.True(old.HasExited);
        // Stage events may repeat, so only the order of the distinct stages is compared.
        Assert.Equal([UpdateStage.Preparing, UpdateStage.Extracting, UpdateStage.Launching, UpdateStage.Completed], stages.Distinct());
        // The Logs folder in the source is not copied over the install.
        Assert.False(File.Exists(Path.Combine(install, "Logs", "bootstrap.log")));
        Assert.False(File.Exists(UpdateState.MarkerPath));
        // The watchdog reads the raw file by these names.
        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(BaseDir, "update.state.json")));
        Assert.Equal(JsonValueKind.Null, json.RootElement.GetProperty("PendingVersion").ValueKind);
        Assert.True(DateTimeOffset.TryParse(json.RootElement.GetProperty("LastCheckedAtUtc").GetString(), out _));
        // Polls for up to 50 × 100 ms = 5 s for the launched script to write its file.
        for (var i = 0; i < 50 && !File.Exists(started); i++)
        {
            await Task.Delay(100);
        }

        Assert.Equal("new\n", File.ReadAllText(started));
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task Applier_WithoutTarget_FailsAndReleasesHold()
    {
        File.WriteAllText(UpdateState.MarkerPath, "1.0.1");
        var last = new UpdateStatus();
        // Without --target the run returns a non-zero code and reports Failed, and it still
        // removes the marker.
        var code = await UpdateApplier.RunAsync(["--apply-update"], s => last = s, new LogDispatcher(), Path.GetTempPath());
        Assert.NotEqual(0, code);
        Assert.Equal(UpdateStage.Failed, last.Stage);
        Assert.False(File.Exists(UpdateState.MarkerPath));
    }

    private static async Task<UpdateStatus> CheckAsync(string baseUrl)
    {
        File.WriteAllText(Path.Combine(BaseDir, "config.json"), JsonSerializer.Serialize(new ClientConfig { UpdateBaseUrl = baseUrl }));
        // VideoManager is only used once an update is being prepared, which these checks never reach.
        using var service = new AutoUpdateService(new LogDispatcher(), null!);
        await service.ForceUpdateAsync();
        return service.Status;
    }

    /// <summary>
    /// An anonymous type serializes with the lower-case names version, url and sha256 that
    /// latest.json uses.
    /// </summary>
    private static byte[] Latest(string version, string url, string sha256)
        => JsonSerializer.SerializeToUtf8Bytes(new { version, url, sha256 });

    private static void WriteExe(string path, string text)
    {
        File.WriteAllText(path, text);
        if (!OperatingSystem.IsWindows())
        {
            // Octal 755 (rwxr-xr-x), so the shell scripts can be run.
            File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        }
    }

    private static HttpListener Serve(string prefix, params (string Path, byte[] Body)[] files)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                // An unknown path leaves the default tuple, whose null Body selects a 404 with an
                // empty response.
                var file = files.FirstOrDefault(f => f.Path == ctx.Request.Url!.AbsolutePath);
                ctx.Response.StatusCode = file.Body is null ? 404 : 200;
                if (file.Body is not null)
                {
                    await ctx.Response.OutputStream.WriteAsync(file.Body);
                }

                ctx.Response.Close();
            }
        });
        return listener;
    }
}
