using Cyvevio.DirScan.Models;

namespace Cyvevio.DirScan.Services.Consent;

/// <summary>서버에 수집 동의를 기록한다(POST /agents/consent).</summary>
public static class ConsentClient
{
    public static Task PostConsentAsync(string apiBaseUrl, string agentKey, int version, string? note) =>
        new AgentApi(new AgentSettings { ApiBaseUrl = apiBaseUrl, AgentKey = agentKey }).PostConsentAsync(version, note);
}
