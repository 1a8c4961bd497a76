using CommunityToolkit.Mvvm.ComponentModel;

namespace Cyvevio.DirScan.Models;

public enum TableProgressStatus { Waiting, Running, Done, Failed }

/// <summary>이번 수집에서 테이블 하나의 진행 상태.</summary>
public sealed partial class TableProgress : ObservableObject
{
    public TableProgress(string name) { Name = name; }
    public string Name { get; }
    [ObservableProperty] private TableProgressStatus _status;
    [ObservableProperty] private long _rows;
}
