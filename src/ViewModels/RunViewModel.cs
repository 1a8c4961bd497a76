using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cronos;
using Cyvevio.DirScan.Models;
using Cyvevio.DirScan.Services;
using Cyvevio.DirScan.Services.Erp;
using Cyvevio.DirScan.Services.State;

namespace Cyvevio.DirScan.ViewModels;

/// <summary>일정 선택지 하나.</summary>
public sealed record CronPresetItem(string Label, string Cron);

/// <summary>이번 수집의 테이블별 진행 상황.</summary>
public sealed class RunStatusSnapshot
{
    public ObservableCollection<TableProgress> TableProgresses { get; } = new();
}

/// <summary>
/// 수집 현황 탭: 마지막 수집 결과, 지금 수집·전체 수집, 계획된 테이블, 자동 수집 일정(cron, PC 시간 기준)과
/// 때가 되면 증분 수집을 시작하는 타이머.
/// </summary>
public sealed partial class RunViewModel : ObservableObject
{
    private readonly Collector _collector;
    private AgentSettings _settings;
    private string? _planCron;
    private DateTimeOffset? _nextRun;

    public RunViewModel(Collector collector, bool startTimer = true)
    {
        _collector = collector;
        _settings = SettingsStore.Load();
        // Backing fields are set directly, so OnSelectedCronChanged and UpdatePreview do not run
        // during construction. A saved cron that matches a preset selects it. Any other non-null
        // cron is shown as custom text, and a null cron leaves both empty.
        _selectedCron = CronPresets.FirstOrDefault(p => p.Cron == _settings.Cron);
        _isCustomSchedule = _settings.Cron is not null && _selectedCron is null;
        _customCron = _isCustomSchedule ? _settings.Cron! : "";
        // _planCron is still null here, so the first next-run time comes from the local cron until
        // RefreshAsync has loaded the plan.
        UpdateSchedule(DateTimeOffset.Now);
        if (startTimer)
        {
            // Fire-and-forget: RefreshAsync catches failures of the plan request and shows them in
            // ErrorMessage.
            _ = RefreshAsync();
            _ = TimerLoopAsync();
        }
    }

    public string AgentName => _settings.TenantSlug ?? "연결 안 됨";
    public string DeviceName => Environment.MachineName;
    public string SourceName => _settings.Erp switch { "suho" => "수호천사", "dionysos" => "디오니소스", _ => "ERP 미연결" };
    public string TargetSchema => _settings.Erp switch { "suho" => _settings.Suho?.Database ?? "", "dionysos" => "디오니소스", _ => "ERP 연결 필요" };

    /// <summary>
    /// Exactly one of IsOk, IsWarn and IsUnknown is true.
    /// </summary>
    public bool IsOk => _settings.LastRunOk == true;
    public bool IsWarn => _settings.LastRunOk == false;
    public bool IsUnknown => _settings.LastRunOk is null;
    public string HeroTitle => _settings.LastRunOk switch
    {
        true => "정상적으로 수집하고 있습니다",
        false => "마지막 수집에 실패했습니다",
        null => "아직 수집한 기록이 없습니다",
    };
    public string HeroDetail => _settings.LastRunOk switch
    {
        true => $"{LastRunText}에 {_settings.LastRunRows:N0}행을 보냈습니다.",
        false => _settings.LastRunError ?? "",
        null => "지금 수집하기를 누르거나 일정이 되면 수집을 시작합니다.",
    };
    public string LastRunText => _settings.LastRunAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "—";
    public string DetailsText => _settings.LastRunOk switch { true => "성공", false => "실패", null => "기록 없음" };
    public string RowsText => $"{_settings.LastRunRows:N0}행";
    public string TablesText => $"{_settings.LastRunTables}개 테이블";

    [ObservableProperty] private IReadOnlyList<string> _tablePlans = [];
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private bool _hasProgress;
    public RunStatusSnapshot RunStatusSnapshot { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorMessage;
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>설정과 서버 계획을 다시 읽는다.</summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        _settings = SettingsStore.Load();
        ErrorMessage = null;
        // Without an agent key no plan is fetched, and _planCron keeps whatever value it had.
        if (!string.IsNullOrEmpty(_settings.AgentKey))
        {
            try
            {
                var plan = await new AgentApi(_settings).GetPlanAsync();
                // A null plan cron leaves the local schedule in force and editable.
                _planCron = plan.Cron;
                // For dionysos the plan's service names are listed, and a missing Dionysos section
                // gives an empty list. Otherwise the table names are listed.
                TablePlans = _settings.Erp == "dionysos"
                    ? plan.Dionysos?.Services.Select(s => s.Name).ToList() ?? []
                    : plan.Tables.Select(t => t.Name).ToList();
            }
            catch (Exception ex) { ErrorMessage = Errs.Flatten(ex); }
        }
        UpdateSchedule(DateTimeOffset.Now);
        // An empty property name signals that every property changed, so all values computed from
        // _settings are read again.
        OnPropertyChanged(string.Empty);
    }

    [RelayCommand]
    private Task RunAsync() => CollectAsync(false);

    [RelayCommand]
    private Task FullRunAsync() => CollectAsync(true);

    private async Task CollectAsync(bool full)
    {
        // A call while a run is going returns without starting another, so the button and the
        // timer do not overlap.
        if (IsRunning) return;
        IsRunning = true;
        ErrorMessage = null;
        RunStatusSnapshot.TableProgresses.Clear();
        HasProgress = true;
        try
        {
            var list = RunStatusSnapshot.TableProgresses;
            // Progress<T> raises its callback on the context captured here. A report already in
            // the list is not added again, so repeated reports for one table show as one row.
            await _collector.RunAsync(full, new Progress<TableProgress>(p => { if (!list.Contains(p)) list.Add(p); }));
        }
        catch (Exception ex) { ErrorMessage = Errs.Flatten(ex); }
        finally
        {
            IsRunning = false;
            // Reloading after success or failure makes the last-run fields show what is in the
            // store now.
            _settings = SettingsStore.Load();
            // Moves _nextRun past the time that just passed. Without this, TickAsync would keep
            // finding now >= due and start a run on every tick.
            UpdateSchedule(DateTimeOffset.Now);
            OnPropertyChanged(string.Empty);
        }
    }

    // ── 자동 수집 일정 ──

    public IReadOnlyList<CronPresetItem> CronPresets { get; } =
    [
        new("매시 정각", "0 * * * *"),
        new("매일 오전 9시", "0 9 * * *"),
        new("매일 오후 6시", "0 18 * * *"),
        new("평일 오전 9시", "0 9 * * 1-5"),
    ];

    [ObservableProperty] private CronPresetItem? _selectedCron;
    [ObservableProperty] private bool _isCustomSchedule;
    [ObservableProperty] private string _customCron = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCronError))]
    private string? _cronError;
    public bool HasCronError => !string.IsNullOrEmpty(CronError);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCronStatus))]
    private string? _cronStatus;
    public bool HasCronStatus => !string.IsNullOrEmpty(CronStatus);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCronPreview))]
    private string? _cronPreview;
    public bool HasCronPreview => !string.IsNullOrEmpty(CronPreview);

    /// <summary>서버 계획에 cron이 있으면 그 일정이 적용되고 이 PC에서는 바꿀 수 없다.</summary>
    public bool IsManaged => _planCron is not null;
    public bool CanEditSchedule => !IsManaged;
    /// <summary>
    /// The server's cron, when present, overrides the one saved on this PC.
    /// </summary>
    private string? EffectiveCron => _planCron ?? _settings.Cron;
    public string ScheduleText => EffectiveCron is null ? "수동"
        : CronPresets.FirstOrDefault(p => p.Cron == EffectiveCron)?.Label ?? EffectiveCron;
    public string NextRunText => _nextRun?.ToString("yyyy-MM-dd HH:mm") ?? "예정 없음";
    public string NextRunDetail => EffectiveCron is null ? "자동 수집 일정이 없습니다."
        : IsManaged ? "Primo에서 관리하는 일정" : "이 PC 일정 · " + EffectiveCron;

    /// <summary>
    /// Custom text is trimmed. Otherwise this is the selected preset's cron, or null when neither
    /// is set.
    /// </summary>
    private string? EditingCron => IsCustomSchedule ? CustomCron.Trim() : SelectedCron?.Cron;

    partial void OnSelectedCronChanged(CronPresetItem? value)
    {
        // Picking a preset leaves custom mode. Setting it to null, as ClearCron does, keeps the
        // current mode.
        if (value is not null) IsCustomSchedule = false;
        UpdatePreview();
    }

    partial void OnCustomCronChanged(string value) => UpdatePreview();

    /// <summary>고급 일정 설정: 선택지를 비우고 cron을 직접 입력한다.</summary>
    [RelayCommand]
    private void ClearCron()
    {
        SelectedCron = null;
        IsCustomSchedule = true;
        UpdatePreview();
    }

    [RelayCommand(CanExecute = nameof(CanEditSchedule))]
    private void ApplyCron()
    {
        CronStatus = null;
        // This repeats the CanExecute check so a direct call cannot change a schedule managed by
        // the server.
        if (!CanEditSchedule) return;
        var cron = EditingCron;
        if (string.IsNullOrEmpty(cron) || Parse(cron) is null)
        {
            // Parse has already set a specific message for bad text; ??= keeps it and fills the
            // general message only for empty input.
            CronError ??= "적용할 일정을 선택하거나 cron 표현식을 입력해 주세요.";
            return;
        }
        // Reloading before saving keeps other settings written since the last load from being
        // overwritten by a stale copy.
        _settings = SettingsStore.Load();
        _settings.Cron = cron;
        SettingsStore.Save(_settings);
        Log.Info("수집 일정 변경: " + cron);
        UpdateSchedule(DateTimeOffset.Now);
        // This runs after UpdateSchedule, so NextRunText already reflects the new cron.
        CronStatus = "일정을 적용했습니다. 다음 수집: " + NextRunText;
        // UpdateSchedule does not raise ScheduleText, so it is raised here.
        OnPropertyChanged(nameof(ScheduleText));
    }

    /// <summary>cron을 읽지 못하면 CronError를 채우고 null.</summary>
    private CronExpression? Parse(string cron)
    {
        try
        {
            // Each attempt clears the old error, so a valid expression removes a message left by
            // an earlier one.
            CronError = null;
            return CronExpression.Parse(cron);
        }
        catch (CronFormatException ex)
        {
            CronError = "cron 표현식을 확인해 주세요: " + ex.Message;
            return null;
        }
    }

    private void UpdatePreview()
    {
        var cron = EditingCron;
        // All three messages are cleared first, so nothing stale stays when the input becomes
        // empty or invalid.
        CronPreview = null;
        CronError = null;
        CronStatus = null;
        if (string.IsNullOrEmpty(cron) || Parse(cron) is not { } expr) return;
        // Shows at most three times within one year from now, in local time; a cron that fires
        // less often shows fewer.
        var times = expr.GetOccurrences(DateTimeOffset.Now, DateTimeOffset.Now.AddYears(1), TimeZoneInfo.Local)
            .Take(3).Select(t => t.ToString("MM-dd (ddd) HH:mm"));
        CronPreview = "다음 수집: " + string.Join(", ", times);
    }

    private void UpdateSchedule(DateTimeOffset now)
    {
        _nextRun = null;
        if (EffectiveCron is { } cron)
        {
            // A stored cron that cannot be read is logged and leaves _nextRun null, so no
            // automatic run starts and "예정 없음" is shown.
            try { _nextRun = CronExpression.Parse(cron).GetNextOccurrence(now, TimeZoneInfo.Local); }
            catch (CronFormatException ex) { Log.Warn("수집 일정을 읽지 못했습니다: " + ex.Message); }
        }
        OnPropertyChanged(nameof(NextRunText));
        OnPropertyChanged(nameof(NextRunDetail));
        OnPropertyChanged(nameof(IsManaged));
        OnPropertyChanged(nameof(CanEditSchedule));
        // ApplyCron's CanExecute depends on _planCron, which raises no change itself, so the
        // command is told to check again.
        ApplyCronCommand.NotifyCanExecuteChanged();
    }

    /// <summary>다음 수집 시각이 지났고 수집 중이 아니면 증분 수집을 시작한다.</summary>
    internal async Task TickAsync(DateTimeOffset now)
    {
        // A run starts only when there is a due time, it has passed, and no run is going.
        if (IsRunning || _nextRun is not { } due || now < due) return;
        await CollectAsync(false);
    }

    private async Task TimerLoopAsync()
    {
        // Ticks every 20 seconds, so a run starts up to about 20 seconds after its due time. The
        // loop lasts as long as this method holds the timer.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(20));
        while (await timer.WaitForNextTickAsync()) await TickAsync(DateTimeOffset.Now);
    }
}
