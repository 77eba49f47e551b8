using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using BroadcastClient.Playback;
using BroadcastClient.Services;
using BroadcastClient.ViewModels;
using BroadcastClient.Views;

namespace BroadcastClient;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var log = new LogDispatcher();
            // When Program.ApplyUpdateArgs is set, this process only applies an update and never
            // starts the client services.
            if (Program.ApplyUpdateArgs is { } applyArgs)
            {
                StartUpdateApplier(desktop, log, applyArgs);
            }
            else
            {
                StartClient(desktop, log);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void StartClient(IClassicDesktopStyleApplicationLifetime desktop, LogDispatcher log)
    {
        desktop.MainWindow = CreateMainWindow(log);
    }

    /// <summary>
    /// Creates the main window and the services behind it, in the order the services depend on
    /// each other, and starts them.
    /// </summary>
    internal static MainWindow CreateMainWindow(LogDispatcher log)
    {
        var mainWindow = new MainWindow();
        // The screens are read through a lambda on each call, so a layout refresh sees monitors
        // added or removed after start.
        var videoManager = new VideoManager(() => mainWindow.Screens.All, log);
        var service = new BroadcastClientService(log, videoManager);
        var autoUpdateService = new AutoUpdateService(log, videoManager);
        var viewModel = new MainWindowViewModel(service, log, autoUpdateService);
        mainWindow.DataContext = viewModel;
        // The view model goes first, then the two services that use VideoManager, and VideoManager
        // last.
        mainWindow.Closed += (_, _) =>
        {
            viewModel.Dispose();
            autoUpdateService.Dispose();
            videoManager.Dispose();
        };

        InstallPathStore.TryStoreCurrent(log.Info);
        service.Start();
        autoUpdateService.Start();
        // VideoManager is used only from the UI thread, so the refresh is posted there however the
        // event is raised.
        mainWindow.Screens.Changed += (_, _) => Dispatcher.UIThread.Post(videoManager.RefreshLayouts);
        return mainWindow;
    }

    private static void StartUpdateApplier(IClassicDesktopStyleApplicationLifetime desktop, LogDispatcher log, string[] args)
    {
        var viewModel = new UpdateWindowViewModel();
        desktop.MainWindow = new UpdateWindow { DataContext = viewModel };
        // Closing the update window does not end the process; only the Environment.Exit below
        // does.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        _ = Task.Run(async () =>
        {
            var exitCode = await UpdateApplier.RunAsync(
                args,
                status => Dispatcher.UIThread.Post(() => viewModel.Apply(status)),
                log);
            // Ends at once rather than through the lifetime: the target has just started, and the
            // watchdog ends both when it finds two processes of the same name.
            Environment.Exit(exitCode);
        });
    }
}
