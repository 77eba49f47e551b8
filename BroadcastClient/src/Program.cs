using Avalonia;
using LibVLCSharp.Shared;

namespace BroadcastClient;

internal static class Program
{
    /// <summary>
    /// The arguments of an --apply-update start; App then runs the update applier instead of the
    /// main window.
    /// </summary>
    public static string[]? ApplyUpdateArgs { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        BootstrapLogger.Write($"Starting BroadcastClient {string.Join(' ', args)}".TrimEnd());
        if (args.Contains("--apply-update", StringComparer.OrdinalIgnoreCase))
        {
            ApplyUpdateArgs = args;
        }

        // On Linux playback goes through external VLC, so LibVLC is only loaded elsewhere.
        if (!OperatingSystem.IsLinux())
        {
            Core.Initialize(LibVlcLocator.Locate());
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
