using Avalonia;

namespace Cyvevio.DirScan;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        App.Preview = args.Contains("--preview");
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
