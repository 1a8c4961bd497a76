using Avalonia;
using Cyvevio.DirScan.Services;

namespace Cyvevio.DirScan;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        App.Preview = args.Contains("--preview");
        // The process ends after this handler, so the report is sent off the UI thread and waited for briefly.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Task.Run(() => ErrorReportSender.SendAsync(ex)).Wait(TimeSpan.FromSeconds(5));
        };
        TaskScheduler.UnobservedTaskException += (_, e) => _ = ErrorReportSender.SendAsync(e.Exception);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
