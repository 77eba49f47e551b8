/*
 * Code-behind of the main window: loads its XAML and turns a click into ToggleMaintenanceMode on a
 * bound MainWindowViewModel; any other DataContext ignores it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BroadcastClient.ViewModels;

namespace BroadcastClient.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void OnMaintenanceClick(object? sender, RoutedEventArgs e)
    {
        (DataContext as MainWindowViewModel)?.ToggleMaintenanceMode();
    }
}
