/*
 * Remembers where the running executable lives by writing its full path to install.path in the
 * directory given by UpdateState.ResolveBaseDirectory, and reads it back for ResolveTargetExe.
 * Paths under the system temp folder are never stored or preferred. Every IO or path error is
 * swallowed, which means a skipped write or a null result.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BroadcastClient.Services;

internal static class InstallPathStore
{
    private const string FileName = "install.path";

    /// <summary>
    /// Writes only when the executable exists and is not under temp, creating the directory if
    /// needed and replacing earlier content; log is used only for the temp skip.
    /// </summary>
    public static void TryStoreCurrent(Action<string>? log = null)
    {
        try
        {
            var exePath = ResolveCurrentExePath();
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            {
                return;
            }

            if (IsPathUnder(Path.GetTempPath(), exePath))
            {
                log?.Invoke("Install path store skipped (temp location).");
                return;
            }

            var stateFile = ResolveInstallPathFile();
            var dir = Path.GetDirectoryName(stateFile);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(stateFile, exePath);
        }
        catch
        {
        }
    }

    public static string? Load()
    {
        try
        {
            var stateFile = ResolveInstallPathFile();
            if (!File.Exists(stateFile))
            {
                return null;
            }

            var text = File.ReadAllText(stateFile).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // A stored path whose file is missing is still returned while its directory exists; if
            // the directory is gone too, the result is null.
            var targetDir = Path.GetDirectoryName(text);
            if (!File.Exists(text))
            {
                if (string.IsNullOrWhiteSpace(targetDir) || !Directory.Exists(targetDir))
                {
                    return null;
                }
            }

            return text;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers a fallback that exists and is not under temp, then the stored path, then the
    /// fallback as given, or empty for null.
    /// </summary>
    public static string ResolveTargetExe(string? fallback)
    {
        if (!string.IsNullOrWhiteSpace(fallback) &&
            !IsPathUnder(Path.GetTempPath(), fallback) &&
            File.Exists(fallback))
        {
            return fallback;
        }

        var persisted = Load();
        if (!string.IsNullOrWhiteSpace(persisted))
        {
            return persisted;
        }

        return fallback ?? string.Empty;
    }

    private static string ResolveInstallPathFile()
    {
        var baseDir = UpdateState.ResolveBaseDirectory();
        return Path.Combine(baseDir, FileName);
    }

    private static string? ResolveCurrentExePath()
    {
        // Uses the main module's file name when ProcessPath is null.
        var current = Environment.ProcessPath;
        if (current == null)
        {
            var main = Process.GetCurrentProcess().MainModule;
            if (main == null)
            {
                return null;
            }

            current = main.FileName;
        }

        return current;
    }

    private static bool IsPathUnder(string? root, string? candidate)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        try
        {
            // The trailing separator stops sibling prefixes from matching: root C:\Temp becomes
            // C:\Temp\, so C:\Temp2\app.exe is not under it.
            var canonicalRoot = Path.GetFullPath(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                + Path.DirectorySeparatorChar;
            var canonicalCandidate = Path.GetFullPath(candidate);

            var cmp = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            return canonicalCandidate.StartsWith(canonicalRoot, cmp);
        }
        catch
        {
            return false;
        }
    }
}
