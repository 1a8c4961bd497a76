using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Cyvevio.DirScan.Services;
using Cyvevio.DirScan.Services.Enroll;
using Cyvevio.DirScan.ViewModels;
using Cyvevio.DirScan.Views;

namespace Cyvevio.DirScan;

public partial class App : Application
{
    /// <summary>--preview로 시작하면 실제 페어링 대신 PreviewEnrollmentFlow를 쓴다.</summary>
    internal static bool Preview;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var bridge = new CyvevioBridge();
            IEnrollmentFlow flow = Preview ? new PreviewEnrollmentFlow() : new LiveEnrollmentFlow(bridge);
            desktop.MainWindow = new MainWindow { DataContext = new MainWindowViewModel(flow) };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
