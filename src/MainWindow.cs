using System.Windows;

namespace WorldClient;

/// <summary>The legacy window, opened with --legacy-ui.</summary>
public sealed class MainWindow : Window
{
    public MainWindow()
    {
        Title = "WorldClient";
        Width = 800;
        Height = 450;
    }
}
