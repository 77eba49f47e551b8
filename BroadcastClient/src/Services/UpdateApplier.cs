using System.Diagnostics;
using BroadcastClient.Models;

namespace BroadcastClient.Services;

/// <summary>
/// Runs behind --apply-update from the extracted update folder: waits for the old program (--pid)
/// to exit, copies this folder over the folder of --target, releases the update hold and starts
/// the target. Returns the exit code.
/// </summary>
internal static class UpdateApplier
{
    public static Task<int> RunAsync(string[] args, Action<UpdateStatus> report, LogDispatcher log)
        => RunAsync(args, report, log, AppContext.BaseDirectory);

    /// <summary>
    /// sourceDir is the folder copied over the target's folder: this program's own folder.
    /// </summary>
    internal static async Task<int> RunAsync(string[] args, Action<UpdateStatus> report, LogDispatcher log, string sourceDir)
    {
        var target = ArgValue(args, "--target");
        string? error = null;
        try
        {
            if (string.IsNullOrWhiteSpace(target))
            {
                throw new ArgumentException("--target is missing.");
            }

            report(UpdateStatus.Of(UpdateStage.Preparing, "이전 프로그램이 종료되기를 기다리는 중..."));
            if (int.TryParse(ArgValue(args, "--pid"), out var pid))
            {
                await WaitForExitAsync(pid);
            }

            var targetDir = Path.GetDirectoryName(Path.GetFullPath(target))!;
            // Logs/ holds this applier's own log (BootstrapLogger writes beside the executable); copied,
            // it would overwrite the installed program's log.
            var files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories)
                .Where(f => !Path.GetRelativePath(sourceDir, f).StartsWith("Logs" + Path.DirectorySeparatorChar))
                .ToArray();
            for (var i = 0; i < files.Length; i++)
            {
                var dest = Path.Combine(targetDir, Path.GetRelativePath(sourceDir, files[i]));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // File.Copy keeps the Unix mode, so the executable stays executable.
                File.Copy(files[i], dest, true);
                report(UpdateStatus.Of(UpdateStage.Extracting, "새 버전 파일을 복사하는 중...", (i + 1d) / files.Length));
            }

            log.Info($"Update applier copied {files.Length} files to {targetDir}.");
            report(UpdateStatus.Of(UpdateStage.Launching, "새 버전을 시작하는 중..."));
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        // Order against the watchdog (it kills all when two BroadcastClient processes run outside a
        // hold, and starts one when none runs): the hold is kept until the old program is gone and the
        // files are in place, released while this applier still runs alone (the watchdog then sees one
        // process and leaves it), and the target starts last, right before this applier exits. The
        // hold is released after a failure too, so the watchdog can bring the program back.
        try
        {
            UpdateState.ReleaseHold();
            Process.Start(new ProcessStartInfo(target!) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) })?.Dispose();
        }
        catch (Exception ex)
        {
            error ??= ex.Message;
        }

        if (error is not null)
        {
            log.Error($"Update apply failed: {error}");
            report(UpdateStatus.Of(UpdateStage.Failed, $"업데이트 적용에 실패했습니다: {error}"));
            return 1;
        }

        log.Info($"Update applied; started {target}.");
        report(UpdateStatus.Of(UpdateStage.Completed, "업데이트가 완료되었습니다."));
        return 0;
    }

    private static async Task WaitForExitAsync(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            await process.WaitForExitAsync();
        }
        catch (ArgumentException)
        {
            // The process is already gone.
        }
    }

    private static string? ArgValue(string[] args, string name)
    {
        var i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
