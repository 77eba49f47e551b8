/*
 * Appends timestamped lines to a bootstrap log file, working out the file's location on every
 * write and cutting the file down when it grows past a size cap. Write formats the line, then,
 * under one lock, resolves the path, trims and appends, so writers in this process never
 * interleave a trim with an append. Every failure is swallowed, so logging never throws to
 * callers.
 */
using System;
using System.IO;
using System.Text;

namespace BroadcastClient;

internal static class BootstrapLogger
{
    private static readonly object LockObj = new();
    /// <summary>
    /// The 2 MiB cap is checked before each append.
    /// </summary>
    private const long MaxLogBytes = 2 * 1024 * 1024;

    public static void Write(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
        try
        {
            lock (LockObj)
            {
                var path = ResolvePath();
                // Trimming happens before the append, so the new line is never cut away.
                TrimIfNeeded(path);
                File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // ignore
        }
    }

    private static void TrimIfNeeded(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length <= MaxLogBytes)
            {
                return;
            }

            // Once the file exceeds the cap, only its last 64 KiB is kept and written back; a 2.1
            // MB file becomes its final 65,536 bytes, which may begin partway through a line.
            const int keep = 64 * 1024;
            byte[] buffer;
            using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var readSize = (int)Math.Min(keep, source.Length);
                source.Position = source.Length - readSize;
                buffer = new byte[readSize];
                source.ReadExactly(buffer);
            }

            File.WriteAllBytes(path, buffer);
        }
        catch
        {
            // ignore
        }
    }

    private static string ResolvePath()
    {
        // On Linux, a Logs folder beside the executable is tried first; elsewhere, or if that
        // folder can't be created, per-user local app data is used, then a single file in the temp
        // directory.
        if (OperatingSystem.IsLinux())
        {
            var exeDir = Path.Combine(AppContext.BaseDirectory, "Logs");
            if (TryCreate(exeDir))
            {
                return Path.Combine(exeDir, "bootstrap.log");
            }
        }

        var local = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BroadcastClient",
            "logs");
        if (TryCreate(local))
        {
            return Path.Combine(local, "bootstrap.log");
        }

        return Path.Combine(Path.GetTempPath(), "BroadcastClient-bootstrap.log");
    }

    private static bool TryCreate(string dir)
    {
        try
        {
            // CreateDirectory also succeeds when the directory already exists, so true means the
            // directory is present, not that it is writable.
            Directory.CreateDirectory(dir);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
