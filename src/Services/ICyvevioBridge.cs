using Cyvevio.DirScan.Models;

namespace Cyvevio.DirScan.Services;

/// <summary>화면과 흐름이 이 PC의 설정에 닿는 통로.</summary>
public interface ICyvevioBridge
{
    Task<AgentSettings> SettingsGet();
    /// <summary>사용자의 수집 동의 시각을 기록한다.</summary>
    Task ConsentRecord();
}
