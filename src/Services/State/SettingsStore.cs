using System.Text.Json;
using Cyvevio.DirScan.Models;

namespace Cyvevio.DirScan.Services.State;

/// <summary>
/// %APPDATA%/CyvevioAgent/settings.json. AgentKey와 SQL 비밀번호는 SecretProtector로 보호해 저장한다.
/// </summary>
public static class SettingsStore
{
    /// <summary>테스트용 저장 위치 덮어쓰기(보통은 %APPDATA%).</summary>
    internal static string? PathOverride;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly object Gate = new();

    private static string FilePath
        => PathOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CyvevioAgent", "settings.json");

    /// <summary>저장된 설정. 없으면 새 AgentId로 만들어 저장한다.</summary>
    public static AgentSettings Load()
    {
        lock (Gate)
        {
            AgentSettings? s = null;
            try
            {
                if (File.Exists(FilePath))
                    s = JsonSerializer.Deserialize<AgentSettings>(File.ReadAllText(FilePath), Json);
            }
            catch (Exception ex) { Log.Warn("settings.json을 읽지 못했습니다: " + Errs.Flatten(ex)); }
            s ??= new AgentSettings();
            if (s.AgentKey is not null) s.AgentKey = SecretProtector.Unprotect(s.AgentKey);
            if (s.Suho?.Password is not null) s.Suho.Password = SecretProtector.Unprotect(s.Suho.Password);
            if (string.IsNullOrEmpty(s.AgentId))
            {
                s.AgentId = Guid.NewGuid().ToString();
                Save(s);
            }
            return s;
        }
    }

    public static void Save(AgentSettings settings)
    {
        lock (Gate)
        {
            // 호출자의 객체는 평문 그대로 두고, 복사본만 보호해 쓴다.
            var copy = JsonSerializer.Deserialize<AgentSettings>(JsonSerializer.Serialize(settings, Json), Json)!;
            if (copy.AgentKey is not null) copy.AgentKey = SecretProtector.Protect(copy.AgentKey);
            if (copy.Suho?.Password is not null) copy.Suho.Password = SecretProtector.Protect(copy.Suho.Password);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(copy, Json));
        }
    }

    /// <summary>페어링 완료로 받은 에이전트 키를 저장한다.</summary>
    public static void SetEnrollment(string agentKey, string? expiresAt, string? tenantSlug)
    {
        lock (Gate)
        {
            var s = Load();
            s.AgentKey = agentKey;
            s.KeyExpiresAt = expiresAt;
            s.TenantSlug = tenantSlug;
            Save(s);
        }
    }
}
