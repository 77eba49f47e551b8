/*
 * Keeps one external executable running. A named mutex allows only one watchdog at a time, then a
 * loop runs every three seconds: it checks stop-signal files, finds the target by process name,
 * holds restarts while an update marker or a pending update in a JSON state file is present, kills
 * duplicate or leftover instances, and starts the target no more than once per twenty seconds.
 * WatchdogOptions reads the target path and optional state path and base directory from the
 * command line. WatchdogLogger appends timestamped lines to a size-capped log file. Failures are
 * caught inside the loop, so an error in one pass does not stop the watchdog.
 */
using System.Diagnostics;
using System.Text.Json;

namespace BroadcastClient.Watchdog;

internal static class Program
{
    /// <summary>
    /// The Global\ prefix puts the mutex in the machine-wide namespace on Windows, so watchdogs
    /// started in different sessions also exclude each other.
    /// </summary>
    private const string MutexName = @"Global\broadcastclient-watchdog-external";
    private static readonly TimeSpan LoopDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Only a real start attempt sets the timestamp this is measured from; killing leftover
    /// processes does not start the cooldown.
    /// </summary>
    private static readonly TimeSpan RestartCooldown = TimeSpan.FromSeconds(20);
    /// <summary>
    /// MinValue makes the first start attempt pass the cooldown check immediately.
    /// </summary>
    private static DateTimeOffset _lastRestartAttemptUtc = DateTimeOffset.MinValue;

    public static void Main(string[] args)
    {
        try
        {
            using var mutex = new Mutex(false, MutexName);
            // WaitOne(0) tests ownership without blocking. If another instance holds the mutex,
            // this one exits at once. The mutex is released only when Main returns, which the
            // endless loop prevents in normal running.
            if (!mutex.WaitOne(0))
            {
                return;
            }

            var options = WatchdogOptions.Parse(args);
            if (string.IsNullOrWhiteSpace(options.TargetExe))
            {
                return;
            }

            // An explicit --base wins. Otherwise the target's own directory is used, and
            // AppContext.BaseDirectory only when GetDirectoryName yields null. This directory is
            // the restart working directory, one stop-signal location, and the log location on
            // Linux.
            var baseDir = string.IsNullOrWhiteSpace(options.BaseDirectory)
                ? Path.GetDirectoryName(options.TargetExe) ?? AppContext.BaseDirectory
                : options.BaseDirectory!;
            // The default state path helper creates its folder. An exception there reaches the
            // outer catch and ends the watchdog silently.
            var statePath = !string.IsNullOrWhiteSpace(options.StatePath)
                ? options.StatePath!
                : ResolveStatePath();
            var logger = new WatchdogLogger(baseDir);
            logger.Write("Watchdog started.");
            // While true, an update hold is ignored. Passes that leave early through a stop signal
            // or a missing executable do not clear it, so "first" means the first pass that
            // reaches the update check.
            var firstPass = true;

            while (true)
            {
                try
                {
                    if (IsStopRequested(baseDir, statePath, logger))
                    {
                        Thread.Sleep(LoopDelay);
                        continue;
                    }

                    if (!File.Exists(options.TargetExe))
                    {
                        logger.Write($"Target executable not found: {options.TargetExe}");
                        Thread.Sleep(LoopDelay);
                        continue;
                    }

                    // The process lookup runs before the update check, so duplicates are killed
                    // even during an update hold. The using disposes the returned Process at the
                    // end of each pass.
                    using var proc = ResolveSingleTargetProcess(options.TargetExe, logger);
                    // Hold rules, traced: a marker written 5 s ago with the target down has
                    // markerAge 5 s, which is not over 10 s, so the pass holds. At 12 s the
                    // restart is allowed. With no marker but a pending version, markerAge is null,
                    // so a down target is restarted. With the target running, any hold applies.
                    // The hold is skipped when firstPass is still set.
                    if (IsUpdateInProgress(statePath, logger, out var markerAge, out var pendingStale))
                    {
                        if (firstPass)
                        {
                            logger.Write("Update hold ignored on first pass.");
                        }
                        else if (pendingStale)
                        {
                            logger.Write("Pending update stale; allowing restart.");
                        }
                        else if (proc == null && markerAge == null)
                        {
                            logger.Write("Pending update present but target down; allowing restart.");
                        }
                        else if (proc == null && markerAge.HasValue && markerAge.Value > TimeSpan.FromSeconds(10))
                        {
                            logger.Write("Update marker present but target down; allowing restart.");
                        }
                        else
                        {
                            Thread.Sleep(LoopDelay);
                            firstPass = false;
                            continue;
                        }
                    }

                    if (proc == null)
                    {
                        var now = DateTimeOffset.UtcNow;
                        // Example: a start at 12:00:00 blocks further start attempts until
                        // 12:00:20, which is several 3 s passes.
                        if (now - _lastRestartAttemptUtc < RestartCooldown)
                        {
                            logger.Write("Restart throttled to avoid duplicate instances.");
                        }
                        else
                        {
                            // proc can be null because duplicates were just killed or the lookup
                            // failed. Anything still matching by name is killed in this pass, and
                            // since the cooldown timestamp is untouched, the start can happen on
                            // the next pass.
                            var running = GetTargetProcesses(options.TargetExe);
                            if (running.Count > 0)
                            {
                                logger.Write($"Target processes still running ({running.Count}); terminating before restart.");
                                TerminateTargetProcesses(running, "stale target", logger);
                            }
                            else
                            {
                                TryStartTarget(options.TargetExe, baseDir, logger);
                                // Set even when the start failed, so a failing start is retried at
                                // most every 20 s.
                                _lastRestartAttemptUtc = DateTimeOffset.UtcNow;
                            }
                        }
                    }

                    firstPass = false;
                    Thread.Sleep(LoopDelay);
                }
                catch (Exception ex)
                {
                    // An exception leaving this handler would reach the outer catch and end Main,
                    // so the loop would stop.
                    try
                    {
                        logger.Write($"Watchdog loop error: {ex.Message}");
                    }
                    catch
                    {
                    }

                    Thread.Sleep(LoopDelay);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks each signal path in order. A signal older than 10 minutes is deleted. A signal is
    /// also deleted when there is no update marker and no pending version. So only a fresh signal
    /// seen during an update stops restarts, and the first such signal returns true.
    /// </summary>
    private static bool IsStopRequested(string baseDir, string statePath, WatchdogLogger logger)
    {
        foreach (var path in GetStopSignalPaths(baseDir))
        {
            if (File.Exists(path))
            {
                if (IsSignalStale(path, TimeSpan.FromMinutes(10)))
                {
                    TryDelete(path, logger, "stale stop signal");
                    continue;
                }

                if (!IsUpdateMarkerPresent() && !HasPendingUpdate(statePath))
                {
                    TryDelete(path, logger, "stop signal cleared after update");
                    continue;
                }

                logger.Write($"Stop signal detected: {path}");
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The shared application-data location comes first. It is skipped when that folder path is
    /// blank. The base-directory signal is always checked.
    /// </summary>
    private static IEnumerable<string> GetStopSignalPaths(string baseDir)
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (!string.IsNullOrWhiteSpace(programData))
        {
            yield return Path.Combine(programData, "BroadcastClientAutoRecovery", "broadcastclient.stop");
        }

        yield return Path.Combine(baseDir, "broadcastclient.stop");
    }

    /// <summary>
    /// The marker file takes priority. A marker over 30 minutes old is deleted and gives no hold;
    /// otherwise its age is reported and the restart is held, even when the age could not be read.
    /// Without a marker, a non-blank PendingVersion in the state file holds the restart unless it
    /// is stale. A missing, empty or unparseable state file gives false.
    /// </summary>
    private static bool IsUpdateInProgress(string statePath, WatchdogLogger logger, out TimeSpan? markerAge, out bool pendingStale)
    {
        markerAge = null;
        pendingStale = false;
        try
        {
            var markerPath = ResolveUpdateMarkerPath();
            if (File.Exists(markerPath))
            {
                markerAge = GetFileAge(markerPath);
                if (markerAge.HasValue && markerAge.Value > TimeSpan.FromMinutes(30))
                {
                    TryDelete(markerPath, logger, "stale update marker");
                    return false;
                }
                logger.Write("Update marker detected; holding restart.");
                return true;
            }

            if (!File.Exists(statePath))
            {
                return false;
            }

            var json = File.ReadAllText(statePath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("PendingVersion", out var pending) &&
                pending.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(pending.GetString()))
            {
                // The LastCheckedAtUtc test runs first: a value 40 minutes old marks the pending
                // state stale whatever the file's age. A missing or unparseable value falls
                // through to the 10-minute file-age test.
                var lastChecked = GetLastCheckedUtc(doc.RootElement);
                if (lastChecked.HasValue && DateTimeOffset.UtcNow - lastChecked.Value > TimeSpan.FromMinutes(30))
                {
                    pendingStale = true;
                    return false;
                }

                var stateFileAge = GetFileAge(statePath);
                if (stateFileAge.HasValue && stateFileAge.Value > TimeSpan.FromMinutes(10))
                {
                    pendingStale = true;
                    return false;
                }

                logger.Write("Pending update detected; holding restart.");
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Age is measured from the last write time. FileInfo reports an early default time for a file
    /// that no longer exists, so a file deleted after the existence check gives a very large age,
    /// not null.
    /// </summary>
    private static TimeSpan? GetFileAge(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return DateTimeOffset.UtcNow - info.LastWriteTimeUtc;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A timestamp string without an offset is parsed as local time by DateTimeOffset.TryParse.
    /// </summary>
    private static DateTimeOffset? GetLastCheckedUtc(JsonElement root)
    {
        if (root.TryGetProperty("LastCheckedAtUtc", out var lastChecked) &&
            lastChecked.ValueKind == JsonValueKind.String &&
            DateTimeOffset.TryParse(lastChecked.GetString(), out var parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Used only by the stop-signal check. Any error, including failure to create the folder,
    /// counts as no marker.
    /// </summary>
    private static bool IsUpdateMarkerPresent()
    {
        try
        {
            return File.Exists(ResolveUpdateMarkerPath());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Same PendingVersion test as IsUpdateInProgress but with no staleness checks. An old pending
    /// version therefore still keeps a stop signal from being cleared.
    /// </summary>
    private static bool HasPendingUpdate(string statePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(statePath) || !File.Exists(statePath))
            {
                return false;
            }
            var json = File.ReadAllText(statePath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("PendingVersion", out var pending) &&
                pending.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(pending.GetString()))
            {
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// If the write time cannot be read, the signal counts as fresh and stays in effect.
    /// </summary>
    private static bool IsSignalStale(string path, TimeSpan maxAge)
    {
        try
        {
            var info = new FileInfo(path);
            return DateTimeOffset.UtcNow - info.LastWriteTimeUtc > maxAge;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Never throws. Both success and failure are logged with the reason, and a file already gone
    /// is a silent no-op.
    /// </summary>
    private static void TryDelete(string path, WatchdogLogger logger, string reason)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                logger.Write($"Deleted {reason}: {path}");
            }
        }
        catch (Exception ex)
        {
            logger.Write($"Failed to delete {reason}: {path} ({ex.Message})");
        }
    }

    /// <summary>
    /// Returns the only matching process. It returns null when there are none, when there are
    /// several (all are killed first), or when the lookup fails. The caller owns and disposes the
    /// returned Process.
    /// </summary>
    private static Process? ResolveSingleTargetProcess(string targetExe, WatchdogLogger logger)
    {
        try
        {
            var processes = GetTargetProcesses(targetExe);
            if (processes.Count == 0)
            {
                return null;
            }

            if (processes.Count > 1)
            {
                logger.Write($"Duplicate target instances detected ({processes.Count}). Terminating all.");
                TerminateTargetProcesses(processes, "duplicate target", logger);
                return null;
            }

            return processes[0];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Matching is by file name without extension, so any process with that name counts, wherever
    /// its executable lives. A blank name or an enumeration error gives an empty list.
    /// </summary>
    private static List<Process> GetTargetProcesses(string targetExe)
    {
        try
        {
            var name = Path.GetFileNameWithoutExtension(targetExe);
            if (string.IsNullOrWhiteSpace(name))
            {
                return new List<Process>();
            }
            return Process.GetProcessesByName(name).ToList();
        }
        catch
        {
            return new List<Process>();
        }
    }

    private static void TerminateTargetProcesses(IEnumerable<Process> processes, string label, WatchdogLogger logger)
    {
        foreach (var proc in processes)
        {
            // Each Process is disposed right after its kill attempt, so callers must not use the
            // list afterwards.
            TryTerminate(proc, label, logger);
            proc.Dispose();
        }
    }

    private static void TryTerminate(Process proc, string label, WatchdogLogger logger)
    {
        try
        {
            logger.Write($"Stopping {label} process (pid={proc.Id}).");
            // Kill(true) ends the whole process tree. The wait is capped at 5000 ms and its result
            // is not checked. Errors such as a process that already exited are logged, not thrown.
            proc.Kill(true);
            proc.WaitForExit(5000);
        }
        catch (Exception ex)
        {
            logger.Write($"Failed to stop {label} process: {ex.Message}");
        }
    }

    /// <summary>
    /// UseShellExecute = false launches the executable directly. The returned handle is disposed at
    /// once, the child keeps running, and the next pass finds it again by name.
    /// </summary>
    private static void TryStartTarget(string targetExe, string workingDir, WatchdogLogger logger)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = targetExe,
                WorkingDirectory = workingDir,
                UseShellExecute = false,
            };
            using var started = Process.Start(psi);
            logger.Write("Target restarted.");
        }
        catch (Exception ex)
        {
            logger.Write($"Restart failed: {ex.Message}");
        }
    }

    private static string ResolveStatePath()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Path.Combine(local, "BroadcastClient");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "update.state.json");
    }

    /// <summary>
    /// Called on every pass and recreates the folder each time. Errors surface to the callers,
    /// which catch them.
    /// </summary>
    private static string ResolveUpdateMarkerPath()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Path.Combine(local, "BroadcastClient");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "update.inprogress");
    }
}

internal sealed class WatchdogOptions
{
    public string? TargetExe { get; init; }
    public string? StatePath { get; init; }
    public string? BaseDirectory { get; init; }

    /// <summary>
    /// Flags are case-insensitive and consume the next argument. The first bare argument becomes
    /// the target, and later bare ones are ignored. Example: ["app.exe", "--state", "s.json", "x"]
    /// gives target app.exe and state s.json. A later --target overrides a bare target. A flag
    /// given last with no value is treated as bare, so it becomes the target if none is set.
    /// </summary>
    public static WatchdogOptions Parse(string[] args)
    {
        if (args.Length == 0)
        {
            return new WatchdogOptions();
        }

        string? target = null;
        string? state = null;
        string? baseDir = null;
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (string.Equals(arg, "--target", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                target = args[++i];
                continue;
            }

            if (string.Equals(arg, "--state", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                state = args[++i];
                continue;
            }

            if (string.Equals(arg, "--base", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                baseDir = args[++i];
                continue;
            }

            if (target == null)
            {
                target = arg;
                continue;
            }
        }

        return new WatchdogOptions
        {
            TargetExe = target,
            StatePath = state,
            BaseDirectory = baseDir
        };
    }
}

internal sealed class WatchdogLogger
{
    private readonly string _logPath;
    private readonly object _lock = new();
    /// <summary>
    /// 2 MiB is 2,097,152 bytes. Once the log passes this size, it is cut down to its last 64 KiB.
    /// </summary>
    private const long MaxLogBytes = 2 * 1024 * 1024;

    public WatchdogLogger(string baseDir)
    {
        var logDir = ResolveLogDirectory(baseDir);
        TryCreate(logDir);
        _logPath = Path.Combine(logDir, "watchdog.log");
    }

    public void Write(string message)
    {
        // The timestamp uses local time and carries no offset in the text.
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
        try
        {
            // The lock only serialises writers inside this process. Trimming and appending run
            // under it together.
            lock (_lock)
            {
                TrimIfNeeded(_logPath);
                File.AppendAllText(_logPath, line + Environment.NewLine);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keeps only the final 65,536 bytes of an oversized log. The cut lands at an arbitrary byte,
    /// so the first kept line is usually partial. Any error leaves the file as it was.
    /// </summary>
    private static void TrimIfNeeded(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length <= MaxLogBytes)
            {
                return;
            }

            byte[] tail;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The file is over 2 MiB here, so tailSize is always 65536 and the int cast cannot
                // overflow.
                var tailSize = (int)Math.Min(65536L, stream.Length);
                stream.Position = stream.Length - tailSize;
                tail = new byte[tailSize];
                stream.ReadExactly(tail);
            }

            File.WriteAllBytes(path, tail);
        }
        catch
        {
        }
    }

    private static void TryCreate(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
        }
        catch
        {
        }
    }

    /// <summary>
    /// On Linux with a base directory, logs go under base/Logs. Otherwise they go to the local
    /// application-data folder, and to the temp folder when that path is blank or unavailable.
    /// </summary>
    private static string ResolveLogDirectory(string baseDir)
    {
        if (OperatingSystem.IsLinux() && !string.IsNullOrWhiteSpace(baseDir))
        {
            return Path.Combine(baseDir, "Logs");
        }

        try
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(local))
            {
                return Path.Combine(local, "BroadcastClient", "logs");
            }
        }
        catch
        {
        }

        return Path.Combine(Path.GetTempPath(), "BroadcastClient-logs");
    }

}
