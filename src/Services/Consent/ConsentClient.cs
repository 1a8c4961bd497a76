using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Cyvevio.DirScan.Services.Consent;

/// <summary>서버에 수집 동의를 기록한다(POST /agents/consent).</summary>
public static class ConsentClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task PostConsentAsync(string apiBaseUrl, string agentKey, int version, string? note)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, apiBaseUrl.TrimEnd('/') + "/agents/consent")
        {
            Content = JsonContent.Create(new { version, note }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", agentKey);
        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }
}
