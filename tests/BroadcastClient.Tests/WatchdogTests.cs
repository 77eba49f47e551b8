/*
 * Runs the built watchdog executable against a shell script target in a fresh temp folder, then
 * checks its behaviour by polling the watchdog's log file and the list of processes named after
 * the script. The temp folder is passed as the watchdog's base, so its log and stop file live
 * there. The update marker sits in LocalApplicationData, so each test deletes it on setup and
 * again in Dispose.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace BroadcastClient.Tests;

/// <summary>
/// Runs the built watchdog as its own process on a small script target. Its named mutex allows
/// one watchdog per machine, so these tests never run two at once.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class WatchdogTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bc-wd-").FullName;
    private readonly string _target;
    private readonly string _markerPath;
    private Process? _watchdog;

    public WatchdogTests()
    {
        _target = Path.Combine(_dir, "bcwdtarget");
        // The script sleeps for 600 s, so a target stays alive for the whole test unless the
        // watchdog or the test kills it.
        File.WriteAllText(_target, "#!/bin/sh\nsleep 600\n");
        File.SetUnixFileMode(_target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BroadcastClient");
        Directory.CreateDirectory(baseDir);
        _markerPath = Path.Combine(baseDir, "update.inprogress");
        // This clears a marker left by an earlier run, since a leftover marker would hold every
        // restart.
        File.Delete(_markerPath);
    }

    private string LogText => File.Exists(LogPath) ? File.ReadAllText(LogPath) : string.Empty;

    private string LogPath => Path.Combine(_dir, "Logs", "watchdog.log");

    /// <summary>
    /// This matches every process on the machine with this name, including the extra instance
    /// started by a test.
    /// </summary>
    private Process[] Targets => Process.GetProcessesByName("bcwdtarget");

    [Fact]
    public void StartsTargetEndsDuplicatesAndRestartsAfterCooldown()
    {
        StartWatchdog();
        Assert.True(WaitFor(() => Targets.Length == 1, 10), LogText);

        // A second instance makes a duplicate: the watchdog ends both, then starts one again once
        // the 20 s cooldown after its first start has passed.
        using var extra = Process.Start(_target);
        Assert.True(WaitFor(() => LogText.Contains("Duplicate target instances detected (2)"), 10), LogText);
        Assert.True(WaitFor(() => LogText.Contains("Restart throttled"), 10), LogText);
        // Splitting on the message gives 3 parts only when "Target restarted." appears twice in
        // the log.
        Assert.True(WaitFor(() => Targets.Length == 1 && LogText.Split("Target restarted.").Length == 3, 30), LogText);
    }

    [Fact]
    public void HoldsRestartDuringUpdateAndIdlesOnStopFile()
    {
        StartWatchdog();
        Assert.True(WaitFor(() => Targets.Length == 1, 10), LogText);

        File.WriteAllText(_markerPath, "1.0.1");
        KillTargets();
        Assert.True(WaitFor(() => LogText.Contains("Update marker detected; holding restart."), 10), LogText);
        Assert.Empty(Targets);

        var stopPath = Path.Combine(_dir, "broadcastclient.stop");
        File.WriteAllText(stopPath, string.Empty);
        Assert.True(WaitFor(() => LogText.Contains("Stop signal detected"), 10), LogText);

        // Once the update is over the stop file is deleted by the watchdog itself.
        File.Delete(_markerPath);
        Assert.True(WaitFor(() => !File.Exists(stopPath), 10), LogText);
        Assert.Contains("stop signal cleared after update", LogText);
    }

    private void StartWatchdog()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "BroadcastClientWatchdog");
        _watchdog = Process.Start(new ProcessStartInfo(exe, ["--target", _target, "--base", _dir]));
    }

    private void KillTargets()
    {
        foreach (var process in Targets)
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// Polls every 200 ms until the deadline; 10 s allows about 50 checks. One last check after the
    /// deadline still passes a condition that became true at the very end.
    /// </summary>
    private static bool WaitFor(Func<bool> condition, int seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (condition())
            {
                return true;
            }

            Thread.Sleep(200);
        }

        return condition();
    }

    public void Dispose()
    {
        // The watchdog is killed first so it cannot restart the targets that are killed next.
        _watchdog?.Kill();
        _watchdog?.WaitForExit();
        KillTargets();
        File.Delete(_markerPath);
        Directory.Delete(_dir, true);
    }
}
