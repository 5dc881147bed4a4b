using Avalonia.Controls;

namespace VelroTia.Views;

/// <summary>
/// Hosts the scanner view, with the view's own view model as the window's DataContext (the view
/// reads it through $parent[Window]), and shows the welcome window over it when it opens.
/// </summary>
public class MainWindow : Window
{
    public MainWindow()
    {
        var view = new MainView();
        Content = view;
        DataContext = view.DataContext;
        Title = "VelroTia LAN Camera Finder";
        Width = 1440;
        Height = 900;
        Padding = new Avalonia.Thickness(12);
        Opened += async (_, _) => await new SplashWindow().ShowDialog(this);
    }
}
