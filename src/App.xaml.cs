/*
 * Starts the WPF app and opens either the shell window or, with "--legacy-ui", the legacy main
 * window, warning first when another copy seems to run in the same Windows session. A "--uac"
 * launch first gives other same-named processes in the session a short chance to exit. The warning
 * appears only when a named mutex already existed and a process scan also finds another same-named
 * process in this session. The dialog either ends the process or lets startup go on, and it
 * switches the shutdown mode while open so that closing it cannot end the app before the main
 * window exists.
 */
using System.Linq;
using System.Threading;
using System.Windows;
using WorldClient.Shell;

namespace WorldClient;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Kept in a static field so the mutex stays referenced for the app's lifetime; the constructor
    /// requests initial ownership, so later launches see createdNew as false.
    /// </summary>
    private static Mutex? _mutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Preview mode skips the process scan, the mutex and the warning entirely.
        if (e.Args.Contains("--ui-preview"))
        {
            base.OnStartup(e);
            MainWindow = new ShellWindow();
            MainWindow.Show();
            return;
        }

        var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
        var runningProcesses = System.Diagnostics.Process.GetProcessesByName(currentProcess.ProcessName);

        // Unlike the other flags, "--uac" counts only as the first argument.
        if (e.Args.Length > 0 && e.Args[0] == "--uac")
        {
            foreach (var proc in runningProcesses)
            {
                if (proc.Id != currentProcess.Id && proc.SessionId == currentProcess.SessionId)
                {
                    // Each other process gets up to 3000 ms to exit; errors such as a process that
                    // is already gone are ignored.
                    try { proc.WaitForExit(3000); } catch { }
                }
            }
            // Re-read so processes that exited during the wait are not counted below.
            runningProcesses = System.Diagnostics.Process.GetProcessesByName(currentProcess.ProcessName);
        }

        _mutex = new Mutex(true, "WorldClient_SingleInstanceMutex", out bool createdNew);

        bool anotherInstanceRunning = false;
        foreach (var proc in runningProcesses)
        {
            if (proc.Id != currentProcess.Id && proc.SessionId == currentProcess.SessionId)
            {
                anotherInstanceRunning = true;
                break;
            }
        }

        // Both signals must agree: a process that merely shares the name, or a mutex without a
        // matching process, produces no warning.
        if (!createdNew && anotherInstanceRunning)
        {
            ShowInstanceWarning();
        }

        base.OnStartup(e);
        // "--legacy-ui" may appear anywhere in the arguments.
        MainWindow = e.Args.Contains("--legacy-ui")
            ? new MainWindow()
            : new ShellWindow();
        MainWindow.Show();
    }

    private void ShowInstanceWarning()
    {
        var previousShutdownMode = ShutdownMode;
        // With the default mode, closing this dialog as the only open window would shut the app
        // down before the main window is shown.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var win = new System.Windows.Window
        {
            Title = "Multiple Instances Detected",
            Width = 450,
            Height = 220,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Topmost = true,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            Background = System.Windows.Media.Brushes.Transparent
        };

        var border = new System.Windows.Controls.Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8)
        };
        // Dynamic references pull theme brushes by key from the app's resources.
        border.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "VsBorderBrush");
        border.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "VsPanelBackgroundBrush");

        var grid = new System.Windows.Controls.Grid { Margin = new Thickness(25) };
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });

        var title = new System.Windows.Controls.TextBlock
        {
            Text = "Multiple Instances Detected",
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontSize = 16,
            Margin = new Thickness(0, 0, 0, 15)
        };
        title.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "VsTextBrush");

        var text = new System.Windows.Controls.TextBlock
        {
            Text = "Are you sure you want to run a second instance?\n\nRunning two or more instances can lead to unstable functionality or even crashes.",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            FontSize = 13
        };
        text.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "VsTextSecondaryBrush");

        var topPanel = new System.Windows.Controls.StackPanel();
        topPanel.Children.Add(title);
        topPanel.Children.Add(text);
        System.Windows.Controls.Grid.SetRow(topPanel, 0);
        grid.Children.Add(topPanel);

        var btnPanel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0)
        };
        System.Windows.Controls.Grid.SetRow(btnPanel, 1);

        System.Windows.Style? btnStyle = null;
        // FindResource throws when the key is missing; btnStyle then stays null and the buttons
        // use the default style.
        try { btnStyle = (System.Windows.Style?)FindResource("NoHoverButtonStyle"); } catch { }

        var btnClose = new System.Windows.Controls.Button
        {
            Content = "Close new instance",
            Width = 140,
            Height = 32,
            Margin = new Thickness(0, 0, 10, 0),
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Style = btnStyle,
            FontWeight = System.Windows.FontWeights.Medium
        };
        btnClose.SetResourceReference(System.Windows.Controls.Button.BackgroundProperty, "VsAccentBackgroundBrush");
        btnClose.SetResourceReference(System.Windows.Controls.Button.ForegroundProperty, "VsTextBrush");
        btnClose.Click += (s, args) =>
        {
            // Ends the process at once with exit code 0, so OnStartup never reaches the main
            // window.
            System.Environment.Exit(0);
        };

        var btnContinue = new System.Windows.Controls.Button
        {
            Content = "I know what I'm doing",
            Width = 150,
            Height = 32,
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
            Style = btnStyle,
            FontWeight = System.Windows.FontWeights.Medium
        };
        btnContinue.SetResourceReference(System.Windows.Controls.Button.BackgroundProperty, "VsWindowBackgroundBrush");
        btnContinue.SetResourceReference(System.Windows.Controls.Button.ForegroundProperty, "VsTextBrush");
        btnContinue.SetResourceReference(System.Windows.Controls.Button.BorderBrushProperty, "VsBorderBrush");
        btnContinue.Click += (s, args) =>
        {
            // Closing only returns from ShowDialog, and startup continues normally.
            win.Close();
        };

        btnPanel.Children.Add(btnClose);
        btnPanel.Children.Add(btnContinue);
        grid.Children.Add(btnPanel);

        border.Child = grid;
        win.Content = border;
        // Blocks until a button closes the window; with WindowStyle None there is no title-bar
        // close button.
        win.ShowDialog();

        // Restored only after the dialog closes, so the main window later follows the original
        // shutdown rule.
        ShutdownMode = previousShutdownMode;
    }
}
