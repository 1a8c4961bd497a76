using Avalonia.Controls;

namespace Cyvevio.DirScan.Views;

public partial class RunView : UserControl
{
    public RunView()
    {
        // Builds the controls declared in RunView.axaml; without this call the view stays empty.
        InitializeComponent();
    }
}
