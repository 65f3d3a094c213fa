/*
 * Starts the app: VelopackUpdateInstaller's startup hooks run with the command-line arguments
 * before the Avalonia desktop lifetime starts.
 */
using Avalonia;

namespace Brimelor.App;

internal class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackUpdateInstaller.RunStartupHooks(args);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
