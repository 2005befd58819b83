using Agent.Core;
using Velopack;

namespace Agent.Windows;

internal static class Program
{
    [STAThread]
    public static int Main()
    {
        // The same executable serves as the browser's native host when a
        // supported browser launches it. That path shows no window and stays
        // off Velopack, which handles its own lifecycle arguments.
        var arguments = Environment.GetCommandLineArgs().Skip(1);
        if (BrowserHost.IsHostLaunch(arguments))
        {
            return BrowserHost.Run(
                Console.OpenStandardInput(),
                Console.OpenStandardOutput(),
                BrowserBridge.Send);
        }

        // Velopack runs before any window exists, so its install, update and uninstall hooks can
        // act and exit without starting the app. Autostart is removed just before uninstall.
        VelopackApp.Build().OnBeforeUninstallFastCallback(_ => Updater.RemoveAutostart()).Run();

        var app = new App();
        // The XAML resources have to load before Run, which shows the first window.
        app.InitializeComponent();
        return app.Run();
    }
}
