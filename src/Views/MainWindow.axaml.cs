using Avalonia.Controls;

namespace Cyvevio.DirScan.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Builds the controls declared in MainWindow.axaml; without this call the window stays
        // empty.
        InitializeComponent();
    }
}
