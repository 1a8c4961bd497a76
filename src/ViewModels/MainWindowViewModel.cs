using CommunityToolkit.Mvvm.ComponentModel;
using Cyvevio.DirScan.Services;
using Cyvevio.DirScan.Services.Enroll;
using Cyvevio.DirScan.Services.Erp;
using Cyvevio.DirScan.Services.State;

namespace Cyvevio.DirScan.ViewModels;

/// <summary>페어링 전에는 PairingView, 페어링 뒤에는 수집 현황·ERP 연결 탭.</summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    public MainWindowViewModel(IEnrollmentFlow flow)
    {
        Pairing = new PairingViewModel(flow, OnPaired);
        if (flow is not PreviewEnrollmentFlow && !string.IsNullOrEmpty(SettingsStore.Load().AgentKey)) OnPaired();
    }

    public PairingViewModel Pairing { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPaired))]
    private RunViewModel? _run;

    [ObservableProperty]
    private ConnectViewModel? _connect;

    public bool IsPaired => Run is not null;

    private void OnPaired()
    {
        Connect = new ConnectViewModel();
        Run = new RunViewModel(new Collector(new NullSessionProvider()));
    }
}
