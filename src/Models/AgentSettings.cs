namespace Cyvevio.DirScan.Models;

/// <summary>이 PC의 에이전트 설정(settings.json). 비밀 값은 SettingsStore가 보호해 저장한다.</summary>
public sealed class AgentSettings
{
    public string ApiBaseUrl { get; set; } = "http://localhost:5080";
    public string AgentId { get; set; } = "";
    public string? AgentKey { get; set; }
    public string? KeyExpiresAt { get; set; }
    public string? TenantSlug { get; set; }
    public DateTimeOffset? ConsentAt { get; set; }
    /// <summary>"suho", "dionysos" 또는 아직 선택 전이면 null.</summary>
    public string? Erp { get; set; }
    public SuhoConnection? Suho { get; set; }
    public string? Cron { get; set; }
    public DateTimeOffset? LastRunAt { get; set; }
    public bool? LastRunOk { get; set; }
    public long LastRunRows { get; set; }
    public int LastRunTables { get; set; }
    public string? LastRunError { get; set; }
    /// <summary>테이블별 마지막 수집 지점.</summary>
    public Dictionary<string, string> Watermarks { get; set; } = new();
}

/// <summary>수호천사 SQL Server 접속 정보.</summary>
public sealed class SuhoConnection
{
    public string Server { get; set; } = "";
    public int? Port { get; set; }
    public string? Instance { get; set; }
    public string? User { get; set; }
    public string? Password { get; set; }
    public string Database { get; set; } = "";
}
