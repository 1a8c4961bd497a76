using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Cyvevio.DirScan.Controls;
using Cyvevio.DirScan.Services;
using Cyvevio.DirScan.Services.Enroll;
using Cyvevio.DirScan.ViewModels;
using Cyvevio.DirScan.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Cyvevio.DirScan.Tests.TestAppBuilder))]

namespace Cyvevio.DirScan.Tests;

/// <summary>
/// Named by the assembly attribute above. The headless platform lets windows be built and laid out
/// without a display.
/// </summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public sealed class ViewTests(StandIns standIns) : AgentTest(standIns)
{
    [Fact]
    public async Task Main_window_opens_pairing_then_both_tabs_with_every_resource()
    {
        await Pair();
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ViewTests).Assembly);
        // Failures are carried out of the UI thread as text: a throw inside Dispatch would not end the test.
        var problems = await session.Dispatch(() =>
        {
            var found = new List<string>();
            try
            {
                // With the preview flow, the pairing view must show even though the agent was
                // paired above.
                var window = new MainWindow { DataContext = new MainWindowViewModel(new PreviewEnrollmentFlow()) };
                window.Show();
                if (!window.GetLogicalDescendants().OfType<PairingView>().First().IsEffectivelyVisible) found.Add("no pairing view");

                // The live flow with a stored key should show the tabs instead.
                window.DataContext = new MainWindowViewModel(new LiveEnrollmentFlow(new CyvevioBridge()));
                var tabs = window.GetLogicalDescendants().OfType<TabControl>().First();
                var icons = new List<LucideIcon>();
                foreach (var index in new[] { 0, 1 })
                {
                    tabs.SelectedIndex = index;
                    // Layout is forced so the selected tab's content exists before its descendants
                    // are searched.
                    window.UpdateLayout();
                    icons.AddRange(((Control)tabs.SelectedContent!).GetLogicalDescendants().OfType<LucideIcon>());
                }
                if (!icons.Any(i => i.FindLogicalAncestorOfType<RunView>() is not null)
                    || !icons.Any(i => i.FindLogicalAncestorOfType<ConnectView>() is not null)) found.Add("a tab without icons");
                // Each icon whose Data is null counts as its own problem.
                found.AddRange(icons.Where(i => i.Data is null).Select(_ => "icon without geometry"));
                // The window is closed because the headless session is shared by the whole
                // assembly.
                window.Close();
            }
            catch (Exception ex) { found.Add(ex.ToString()); }
            return found;
        }, CancellationToken.None);
        Assert.Empty(problems);
    }
}
