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

    /// <summary>고른 탭(0: 수집 현황, 1: ERP 연결). 탭을 고르면 그 탭이 보여 주는 것을 다시 읽는다.</summary>
    [ObservableProperty] private int _selectedTab;

    partial void OnSelectedTabChanged(int value)
    {
        if (value == 0) Run?.RefreshCommand.Execute(null);
        else Connect?.Reload();
    }

    private void OnPaired()
    {
        Connect = new ConnectViewModel();
        Run = new RunViewModel(new Collector(new NullSessionProvider()));
    }
}
