/*
 * Headless UI tests of the window built by App.CreateMainWindow. One checks a first start without
 * a config file, where the window shows the config path and the sign-in panel. The other checks
 * that a LogDispatcher entry reaches both the view model's Logs list and the log file.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BroadcastClient.Services;
using BroadcastClient.ViewModels;

namespace BroadcastClient.Tests;

public sealed class MainWindowTests
{
    [AvaloniaFact]
    public void StartShowsConfigPathAndSignInPanelWithoutApiKey()
    {
        var configPath = Path.Combine(UpdateState.ResolveBaseDirectory(), "config.json");
        // Deleting the config forces the start without an API key, and the last assert checks that
        // the start writes the file anew.
        File.Delete(configPath);
        var window = App.CreateMainWindow(new LogDispatcher());
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var texts = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains($"설정 파일: {configPath}", texts);
        Assert.Contains("매장 연결", texts);
        Assert.True(File.Exists(configPath));
        window.Close();
    }

    [AvaloniaFact]
    public void LogLineReachesLogListAndLogFile()
    {
        var log = new LogDispatcher();
        var window = App.CreateMainWindow(log);
        var marker = $"log line {Guid.NewGuid()}";
        log.Warn(marker);
        // RunJobs drains the UI dispatcher queue, so any work posted for the entry has run before
        // Logs is read.
        Dispatcher.UIThread.RunJobs();

        var logs = ((MainWindowViewModel)window.DataContext!).Logs.Select(l => l.Display);
        Assert.Contains(logs, line => line.EndsWith($"[Warning] {marker}"));
        // BootstrapLogger writes into Logs/bootstrap.log beside the running executable, here the
        // test's own output folder.
        var logFile = Path.Combine(AppContext.BaseDirectory, "Logs", "bootstrap.log");
        Assert.Contains($"[Warning] {marker}", File.ReadAllText(logFile));
        window.Close();
    }
}
