using Avalonia.Controls;

namespace Cyvevio.DirScan.Views;

public partial class PairingView : UserControl
{
    public PairingView()
    {
        // Builds the controls declared in PairingView.axaml; without this call the view stays
        // empty.
        InitializeComponent();
    }
}
