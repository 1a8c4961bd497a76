using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cyvevio.DirScan.Models;
using Cyvevio.DirScan.Services;
using Cyvevio.DirScan.Services.Erp;
using Cyvevio.DirScan.Services.State;

namespace Cyvevio.DirScan.ViewModels;

/// <summary>
/// ERP 연결 탭: ERP 선택, 수호천사 데이터베이스 찾기(자동·직접 입력)와 저장, 저장된 연결 확인, 디오니소스 세션 상태.
/// </summary>
public sealed partial class ConnectViewModel : ObservableObject
{
    private enum Page { Choosing, Suho, Dionysos }

    /// <summary>자동으로 찾아보는 곳: 이 PC의 기본 인스턴스와 SQLEXPRESS, Windows 로그인.</summary>
    private static readonly SuhoConnection[] AutoPlaces =
    [
        new() { Server = "localhost" },
        new() { Instance = @".\SQLEXPRESS" },
    ];

    private AgentSettings _settings = new();
    private Page _page;
    private bool _isEditing;

    public ConnectViewModel()
    {
        Loaded = LoadAsync();
    }

    /// <summary>시작할 때 저장된 설정을 읽는 작업.</summary>
    internal Task Loaded { get; }

    private async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            _settings = await Task.Run(SettingsStore.Load);
            _page = _settings.Erp switch { "suho" => Page.Suho, "dionysos" => Page.Dionysos, _ => Page.Choosing };
        }
        catch (Exception ex) { ErrorMessage = Errs.Flatten(ex); }
        finally { IsLoading = false; }
        Changed();
    }

    /// <summary>탭을 다시 고를 때 저장된 설정과 디오니소스 세션을 다시 읽는다. 보던 화면과 찾은 후보는 그대로 둔다.</summary>
    internal void Reload()
    {
        try { _settings = SettingsStore.Load(); }
        catch (Exception ex) { ErrorMessage = Errs.Flatten(ex); }
        Changed();
    }

    [ObservableProperty] private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorMessage;
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    // ── ERP 선택 ──

    public bool IsChoosingErp => !IsLoading && _page == Page.Choosing;
    public bool IsErpSelected => !IsLoading && _page != Page.Choosing;
    public bool IsDionysosSelected => IsErpSelected && _page == Page.Dionysos;
    private SuhoConnection? Saved => _settings.Erp == "suho" ? _settings.Suho : null;
    /// <summary>수호천사 연결이 저장돼 있으면 다른 ERP로 바꿀 수 없다.</summary>
    public bool IsErpChangeLocked => Saved is not null;
    public bool HasExistingConnection => _settings.Erp is not null;
    [ObservableProperty] private bool _isErpHelpVisible;

    public string StepLabel => "02  연결 확인";
    public string PageTitle => _page == Page.Dionysos ? "디오니소스 연결" : "수호천사 연결";
    public string PageDescription => _page == Page.Dionysos
        ? "디오니소스ERP에 로그인된 세션으로 수집합니다."
        : HasSavedConnection ? "저장된 연결을 확인하거나 변경할 수 있습니다." : "수호천사 데이터가 있는 SQL Server를 찾아 연결합니다.";

    [RelayCommand]
    private async Task ChooseSuhoAsync()
    {
        Go(Page.Suho);
        if (Saved is null && !HasSearched) await SearchAsync(AutoPlaces, manual: false);
    }

    private bool CanChooseDionysos() => !IsErpChangeLocked;

    [RelayCommand(CanExecute = nameof(CanChooseDionysos))]
    private void ChooseDionysos()
    {
        try
        {
            _settings = SettingsStore.Load();
            _settings.Erp = "dionysos";
            SettingsStore.Save(_settings);
            Log.Info("ERP 선택: 디오니소스");
            Go(Page.Dionysos);
        }
        catch (Exception ex) { ErrorMessage = Errs.Flatten(ex); }
    }

    [RelayCommand]
    private void ShowErpHelp() => IsErpHelpVisible = true;

    [RelayCommand]
    private void BackToExisting() => Go(_settings.Erp == "dionysos" ? Page.Dionysos : Page.Suho);

    [RelayCommand]
    private void ChangeErp() => Go(Page.Choosing);

    private void Go(Page page)
    {
        _page = page;
        _isEditing = false;
        HasResult = false;
        Changed();
    }

    private void Changed()
    {
        OnPropertyChanged(string.Empty);
        ChooseDionysosCommand.NotifyCanExecuteChanged();
        ConfirmCandidateCommand.NotifyCanExecuteChanged();
    }

    // ── 디오니소스 ──

    public string DionysosStatusText => DionysosSessionStore.Load() is { } session
        ? $"저장된 디오니소스ERP 로그인 세션이 있습니다. ({session.SavedAt.ToLocalTime():yyyy-MM-dd HH:mm} 저장)"
        : "저장된 디오니소스ERP 로그인 세션이 없습니다. 이 PC에서 디오니소스ERP에 로그인하면 수집할 수 있습니다.";

    // ── 저장된 수호천사 연결 ──

    public bool HasSavedConnection => IsErpSelected && _page == Page.Suho && Saved is not null;
    public string SavedServer => Saved is { } c ? SuhoDatabase.DataSource(c) : "";
    public string SavedDatabase => Saved?.Database ?? "";
    public string EditConnectionLabel => _isEditing ? "연결 변경 닫기" : "연결 설정 변경";
    [ObservableProperty] private bool _isChecking;

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        if (Saved is not { } saved) return;
        IsChecking = true;
        HasResult = false;
        try
        {
            await new SuhoDatabase(saved).TestAsync();
            ShowResult(true, "연결 상태가 정상입니다", $"{SuhoDatabase.DataSource(saved)} · {saved.Database}에 접속했습니다.");
        }
        catch (Exception ex) { ShowResult(false, "연결하지 못했습니다", Errs.Flatten(ex)); }
        finally { IsChecking = false; }
    }

    [RelayCommand]
    private void EditConnection()
    {
        _isEditing = !_isEditing;
        if (_isEditing && Saved is { } c)
        {
            ManualServer = c.Server;
            ManualPort = c.Port?.ToString() ?? "";
            ManualUser = c.User ?? "";
            ManualPassword = c.Password ?? "";
            ManualDatabase = c.Database;
            ManualInstance = c.Instance ?? "";
        }
        IsManualEntryExpanded = _isEditing;
        Changed();
    }

    // ── 데이터 찾기 ──

    public bool IsDiscoveryVisible => IsErpSelected && _page == Page.Suho && (Saved is null || _isEditing);
    public string DiscoveryTitle => HasCandidates ? $"수호천사 데이터 {Candidates.Count}개를 찾았습니다" : "수호천사 데이터 찾기";
    public string DiscoverySubtitle => "이 PC의 SQL Server(기본 인스턴스, SQLEXPRESS)를 Windows 로그인으로 찾아보고, 찾지 못하면 직접 입력할 수 있습니다.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotSearching))]
    private bool _isSearching;
    public bool IsNotSearching => !IsSearching;
    [ObservableProperty] private bool _hasSearched;
    public ObservableCollection<DiscoveryCandidate> Candidates { get; } = new();
    public bool HasCandidates => Candidates.Count > 0;
    public bool HasNoCandidates => HasSearched && !IsSearching && Candidates.Count == 0;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCandidateCommand))]
    private DiscoveryCandidate? _selectedCandidate;

    [ObservableProperty] private string _diagnosticsSummary = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDiagnosticsDetail))]
    private string _diagnosticsDetail = "";
    public bool HasDiagnosticsDetail => DiagnosticsDetail.Length > 0;

    [ObservableProperty] private bool _isManualEntryExpanded;
    [ObservableProperty] private string _manualServer = "";
    [ObservableProperty] private string _manualPort = "1433";
    [ObservableProperty] private string _manualUser = "";
    [ObservableProperty] private string _manualPassword = "";
    [ObservableProperty] private string _manualDatabase = "";
    [ObservableProperty] private string _manualInstance = "";
    [ObservableProperty] private string? _manualError;

    [RelayCommand]
    private Task SearchAgainAsync() => SearchAsync(AutoPlaces, manual: false);

    [RelayCommand]
    private Task SearchManualAsync()
    {
        ManualError = null;
        if (string.IsNullOrWhiteSpace(ManualServer) && string.IsNullOrWhiteSpace(ManualInstance))
        {
            ManualError = "서버 주소나 인스턴스 이름을 입력해 주세요.";
            return Task.CompletedTask;
        }
        int? port = null;
        if (!string.IsNullOrWhiteSpace(ManualPort))
        {
            if (!int.TryParse(ManualPort.Trim(), out var p) || p is < 1 or > 65535)
            {
                ManualError = "포트는 1~65535 사이의 숫자로 입력해 주세요.";
                return Task.CompletedTask;
            }
            port = p;
        }
        var place = new SuhoConnection
        {
            Server = ManualServer.Trim(),
            Port = port,
            Instance = string.IsNullOrWhiteSpace(ManualInstance) ? null : ManualInstance.Trim(),
            User = string.IsNullOrWhiteSpace(ManualUser) ? null : ManualUser.Trim(),
            Password = ManualPassword,
            Database = ManualDatabase.Trim(),
        };
        return SearchAsync([place], manual: true);
    }

    /// <summary>각 곳의 데이터베이스를 나열해 후보로 만든다. 데이터베이스 이름이 주어졌으면 그 하나만.</summary>
    private async Task SearchAsync(IReadOnlyList<SuhoConnection> places, bool manual)
    {
        IsSearching = true;
        Candidates.Clear();
        SelectedCandidate = null;
        HasResult = false;
        Changed();
        var lines = new List<string>();
        foreach (var place in places)
        {
            var display = SuhoDatabase.DataSource(place);
            try
            {
                var names = await new SuhoDatabase(place).ListDatabasesAsync();
                if (!string.IsNullOrEmpty(place.Database)) names = names.Where(n => string.Equals(n, place.Database, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var name in names)
                {
                    var connection = new SuhoConnection
                    {
                        Server = place.Server, Port = place.Port, Instance = place.Instance,
                        User = place.User, Password = place.Password, Database = name,
                    };
                    Candidates.Add(new DiscoveryCandidate(connection, name, display, $"{display} · {name} · {(place.User is null ? "Windows 로그인" : place.User)}"));
                }
                lines.Add($"{display}: 데이터베이스 {names.Count}개");
            }
            catch (Exception ex)
            {
                lines.Add($"{display}: {Errs.Flatten(ex)}");
                if (manual) ManualError = "연결하지 못했습니다: " + Errs.Flatten(ex);
            }
        }
        SelectedCandidate = Candidates.FirstOrDefault();
        DiagnosticsSummary = $"{places.Count}곳을 확인해 데이터베이스 {Candidates.Count}개를 찾았습니다.";
        DiagnosticsDetail = string.Join(Environment.NewLine, lines);
        HasSearched = true;
        IsSearching = false;
        Changed();
    }

    private bool CanConfirm() => SelectedCandidate is not null;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void ConfirmCandidate()
    {
        if (SelectedCandidate is not { } candidate) return;
        try
        {
            _settings = SettingsStore.Load();
            _settings.Erp = "suho";
            _settings.Suho = candidate.Connection;
            SettingsStore.Save(_settings);
            Log.Info($"수호천사 연결 저장: {candidate.StatusText} · {candidate.ConnectionTitle}");
            _isEditing = false;
            IsManualEntryExpanded = false;
            Changed();
            ShowResult(true, "연결을 완료했습니다", $"{candidate.StatusText} · {candidate.ConnectionTitle} 데이터를 읽기 전용으로 수집합니다.");
        }
        catch (Exception ex) { ErrorMessage = Errs.Flatten(ex); }
    }

    // ── 결과 안내 ──

    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private string _resultTitle = "";
    [ObservableProperty] private string _resultMessage = "";
    [ObservableProperty] private bool _isResultSuccess;

    private void ShowResult(bool success, string title, string message)
    {
        IsResultSuccess = success;
        ResultTitle = title;
        ResultMessage = message;
        HasResult = true;
    }
}
