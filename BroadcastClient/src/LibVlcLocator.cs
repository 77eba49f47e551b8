/*
 * Finds a directory that holds the native libVLC library, or returns null. Locate builds an
 * ordered list of candidate directories for the current OS, removes duplicates, and returns the
 * first one that exists and passes HasLibVlc. Windows checks only the bundled libvlc subfolders,
 * x64 before x86. Linux adds a bundled folder, then LIBVLC_PATH, then the LD_LIBRARY_PATH entries,
 * then common system and multiarch lib directories. The bundled libvlc folder is appended on every
 * platform as a final fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace BroadcastClient;

internal static class LibVlcLocator
{
    public static string? Locate()
    {
        var baseDir = AppContext.BaseDirectory;

        var candidates = new List<string>();

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            candidates.Add(Path.Combine(baseDir, "libvlc", "win-x64"));
            candidates.Add(Path.Combine(baseDir, "libvlc", "win-x86"));
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            candidates.Add(Path.Combine(baseDir, "libvlc", "linux-x64"));
            // The bundled folder is added this early so it wins over system directories; its later
            // addition below then becomes a duplicate.
            candidates.Add(Path.Combine(baseDir, "libvlc"));
            candidates.AddRange(GetLinuxCandidates());
        }

        candidates.Add(Path.Combine(baseDir, "libvlc"));

        // Distinct keeps each path at its first position, so the search order set above is kept.
        foreach (var path in candidates.Distinct())
        {
            if (!Directory.Exists(path))
            {
                continue;
            }

            if (HasLibVlc(path))
            {
                return path;
            }
        }

        return null;
    }

    private static bool HasLibVlc(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return false;
        }

        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return File.Exists(Path.Combine(directory, "libvlc.dll"));
            }

            // Outside Windows, either the unversioned libvlc.so or any versioned name such as
            // libvlc.so.5 counts; errors from GetFiles, such as denied access, fall through to the
            // catch and return false.
            if (File.Exists(Path.Combine(directory, "libvlc.so")))
            {
                return true;
            }

            return Directory.GetFiles(directory, "libvlc.so*").Length > 0;
        }
        catch
        {
            return false;
        }
    }

    private static IEnumerable<string> GetLinuxCandidates()
    {
        var list = new List<string>();

        // When set, LIBVLC_PATH is checked before the LD_LIBRARY_PATH entries and the system
        // directories.
        var envNative = Environment.GetEnvironmentVariable("LIBVLC_PATH");
        if (!string.IsNullOrWhiteSpace(envNative))
        {
            list.Add(envNative);
        }

        var ldLibraryPath = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH");
        if (!string.IsNullOrWhiteSpace(ldLibraryPath))
        {
            // Entries are separated by colons and empty segments are dropped, so "/a::/b" yields
            // /a and /b.
            foreach (var item in ldLibraryPath.Split(':', StringSplitOptions.RemoveEmptyEntries))
            {
                list.Add(item);
            }
        }

        list.Add("/usr/lib");
        list.Add("/usr/lib64");
        list.Add("/usr/local/lib");
        list.Add("/lib");
        list.Add("/lib64");
        list.Add("/snap/vlc/current/usr/lib");

        // These multiarch directories are checked last, after the plain system lib paths.
        var directories = new[]
        {
            "/usr/lib/x86_64-linux-gnu",
            "/usr/lib/aarch64-linux-gnu",
            "/usr/lib/arm-linux-gnueabihf",
            "/usr/lib/arm-linux-gnueabi"
        };

        foreach (var dir in directories)
        {
            list.Add(dir);
        }

        return list;
    }
}
