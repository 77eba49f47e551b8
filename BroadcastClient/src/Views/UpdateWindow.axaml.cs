/*
 * Code-behind of the update window; it only loads its XAML.
 */
using Avalonia.Controls;

namespace BroadcastClient.Views;

public partial class UpdateWindow : Window
{
    public UpdateWindow()
    {
        InitializeComponent();
    }
}
