using Microsoft.UI.Xaml;

namespace RalleZa;

/// <summary>
/// Creates and activates the main window at launch and keeps it for the pages that need its
/// handle, such as the ping monitor's export picker.
/// </summary>
public partial class App : Application
{
    public Window MainWindow { get; private set; }

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        MainWindow = new MainWindow();
        MainWindow.Activate();
    }
}
