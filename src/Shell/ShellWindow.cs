using System.Windows;
using System.Windows.Controls;

namespace WorldClient.Shell;

/// <summary>The main window. Opening it reclaims the WebView2 profile folders earlier runs left behind.</summary>
public sealed class ShellWindow : Window
{
    public ShellWindow()
    {
        Title = "WorldClient";
        Width = 800;
        Height = 450;
        var result = LegacyProfileCleanup.Run(AppContext.BaseDirectory, new HashSet<string>(), dryRun: false);
        Content = new TextBlock
        {
            Text = $"Removed {result.Removed} leftover profile folders, freed {LegacyProfileCleanup.FormatBytes(result.Bytes)}; {result.InUse} still in use.",
            Margin = new Thickness(16),
        };
    }
}
