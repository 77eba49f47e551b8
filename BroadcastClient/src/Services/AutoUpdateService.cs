using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using BroadcastClient.Models;
using BroadcastClient.Playback;

namespace BroadcastClient.Services;

/// <summary>
/// Checks {UpdateBaseUrl}/latest.json when started, every hour and on demand. A newer version is
/// downloaded, verified, extracted to a temp folder and started as the applier (--apply-update),
/// after which this program shuts down so the applier can replace its files.
/// </summary>
public sealed class AutoUpdateService : IDisposable
{
    private const string StopFileName = "broadcastclient.stop";
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);
    private static readonly JsonSerializerOptions LatestOptions = new(JsonSerializerDefaults.Web);

    private readonly LogDispatcher _log;
    private readonly VideoManager _videoManager;
    private readonly HttpClient _http = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Timer? _timer;

    public AutoUpdateService(LogDispatcher log, VideoManager videoManager)
    {
        _log = log;
        _videoManager = videoManager;
    }

    public event Action<UpdateStatus>? UpdateStatusChanged;

    public UpdateStatus Status { get; private set; } = new();

    public void Start() => _timer ??= new Timer(_ => _ = ForceUpdateAsync(), null, TimeSpan.Zero, CheckInterval);

    /// <summary>
    /// Runs one check now. A call while a check runs returns at once instead of queueing another.
    /// </summary>
    public async Task ForceUpdateAsync()
    {
        if (!await _gate.WaitAsync(0))
        {
            return;
        }

        try
        {
            await RunCheckAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _http.Dispose();
    }

    private async Task RunCheckAsync()
    {
        string? stopPath = null;
        try
        {
            Report(UpdateStage.Checking, "업데이트 확인 중...");
            var baseUrl = ReadUpdateBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                _log.Warn("Update check skipped: UpdateBaseUrl is not set.");
                Report(UpdateStage.Failed, "업데이트 서버 주소가 설정되지 않았습니다.");
                return;
            }

            // The trailing slash makes a relative url in latest.json resolve inside UpdateBaseUrl.
            var baseUri = new Uri(baseUrl.Trim().TrimEnd('/') + "/");
            var latest = JsonSerializer.Deserialize<LatestInfo>(await _http.GetStringAsync(new Uri(baseUri, "latest.json")), LatestOptions);
            if (!Version.TryParse(latest?.Version, out var version) || string.IsNullOrWhiteSpace(latest.Url) || string.IsNullOrWhiteSpace(latest.Sha256))
            {
                throw new InvalidDataException("latest.json needs version, url and sha256.");
            }

            var current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
            if (version <= current)
            {
                _log.Info($"Update check: {version} available, {current} running; nothing to do.");
                Report(UpdateStage.Completed, $"최신 버전입니다. ({current})");
                return;
            }

            _log.Info($"Update {version} found (running {current}); downloading.");
            var workDir = Path.Combine(Path.GetTempPath(), $"BroadcastClient-update-{version}");
            if (Directory.Exists(workDir))
            {
                Directory.Delete(workDir, true);
            }

            Directory.CreateDirectory(workDir);
            var zipPath = Path.Combine(workDir, "update.zip");
            var hash = await DownloadAsync(new Uri(baseUri, latest.Url), zipPath, version);
            if (!hash.Equals(latest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                _log.Error($"Update {version} rejected: SHA-256 {hash} does not match latest.json.");
                Report(UpdateStage.Failed, "업데이트 파일 검증에 실패했습니다. (SHA-256 불일치)");
                return;
            }

            Report(UpdateStage.Extracting, "업데이트 압축을 푸는 중...");
            var appDir = Path.Combine(workDir, "app");
            ZipFile.ExtractToDirectory(zipPath, appDir, true);
            var exe = Path.Combine(appDir, "BroadcastClient" + (OperatingSystem.IsWindows() ? ".exe" : ""));
            if (!File.Exists(exe))
            {
                throw new FileNotFoundException("The update holds no BroadcastClient executable.", exe);
            }

            // A zip made without Unix modes (e.g. on Windows) extracts without the execute bit.
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }

            Report(UpdateStage.Preparing, "업데이트 적용을 준비하는 중...");
            var target = InstallPathStore.ResolveTargetExe(Environment.ProcessPath);
            // The watchdog looks for the stop file in the target's folder, its default base directory.
            stopPath = Path.Combine(Path.GetDirectoryName(target) ?? AppContext.BaseDirectory, StopFileName);
            // Hold and stop file go in before the applier starts: from then on two processes named
            // BroadcastClient run, which the watchdog would otherwise kill as duplicates.
            new UpdateState { PendingVersion = version.ToString(), LastCheckedAtUtc = DateTimeOffset.UtcNow }.Save();
            File.WriteAllText(UpdateState.MarkerPath, version.ToString());
            File.WriteAllText(stopPath, $"update {version}");
            await Dispatcher.UIThread.InvokeAsync(_videoManager.PrepareForUpdateAsync);

            Report(UpdateStage.Launching, "업데이트 프로그램을 실행하는 중...");
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = appDir };
            foreach (var arg in new[] { "--apply-update", "--target", target, "--pid", Environment.ProcessId.ToString() })
            {
                psi.ArgumentList.Add(arg);
            }

            Process.Start(psi)?.Dispose();
            _log.Info($"Update {version} handed to the applier; shutting down.");
            Dispatcher.UIThread.Post(() => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown());
        }
        catch (Exception ex)
        {
            // Undo what this attempt wrote, so the watchdog does not keep standing aside.
            if (stopPath is not null)
            {
                TryUndo(stopPath);
            }

            _log.Error($"Update failed: {ex.Message}");
            Report(UpdateStage.Failed, $"업데이트에 실패했습니다: {ex.Message}");
        }
    }

    private async Task<string> DownloadAsync(Uri url, string path, Version version)
    {
        var message = $"업데이트 {version} 다운로드 중...";
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        Report(UpdateStage.Downloading, message, total > 0 ? 0 : null);

        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var source = await response.Content.ReadAsStreamAsync();
        await using var file = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        var lastPercent = 0L;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read));
            sha.AppendData(buffer, 0, read);
            done += read;
            // Reported per whole percent, so a large file does not flood the UI thread.
            var percent = total > 0 ? done * 100 / total.Value : 0;
            if (percent > lastPercent)
            {
                lastPercent = percent;
                Report(UpdateStage.Downloading, message, (double)done / total!.Value);
            }
        }

        return Convert.ToHexString(sha.GetHashAndReset());
    }

    private void TryUndo(string stopPath)
    {
        try
        {
            File.Delete(stopPath);
            UpdateState.ReleaseHold();
        }
        catch (Exception ex)
        {
            _log.Warn($"Update cleanup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Read at each check, as BroadcastClientService writes config.json (default PascalCase names),
    /// so a changed UpdateBaseUrl takes effect without a restart.
    /// </summary>
    private static string? ReadUpdateBaseUrl()
    {
        var path = Path.Combine(UpdateState.ResolveBaseDirectory(), "config.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(path))?.UpdateBaseUrl : null;
    }

    private void Report(UpdateStage stage, string message, double? progress = null)
    {
        Status = UpdateStatus.Of(stage, message, progress);
        UpdateStatusChanged?.Invoke(Status);
    }

    private sealed record LatestInfo(string? Version, string? Url, string? Sha256);
}
