using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Cyvevio.DirScan.Models;
using Cyvevio.DirScan.Services.Erp;

namespace Cyvevio.DirScan.Services;

/// <summary>서버가 정한 수집 계획. Cron이 null이면 이 PC의 일정을 따른다.</summary>
public sealed record AgentPlan(string? Cron, List<PlanTable> Tables, DionysosServiceConfig? Dionysos);

/// <summary>수집할 테이블과 증분 기준 열.</summary>
public sealed record PlanTable(string Name, string? WatermarkColumn);

/// <summary>에이전트 키로 부르는 서버 API(/agents/plan, /agents/ingest, /agents/consent, /agents/errors).</summary>
public sealed class AgentApi
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly AgentSettings _settings;

    public AgentApi(AgentSettings settings) { _settings = settings; }

    public async Task<AgentPlan> GetPlanAsync()
    {
        using var response = await Send(HttpMethod.Get, "plan", null);
        return await response.Content.ReadFromJsonAsync<AgentPlan>(Json)
               ?? throw new InvalidOperationException("서버 응답을 확인하지 못했습니다.");
    }

    /// <summary>한 테이블의 행을 올린다. full이면 서버는 그 테이블을 통째로 바꾼다.</summary>
    public async Task IngestAsync(string table, bool full, IReadOnlyList<Dictionary<string, object?>> rows)
    {
        using var response = await Send(HttpMethod.Post, "ingest", new { table, full, rows });
    }

    /// <summary>수집 동의를 서버에 기록한다.</summary>
    public async Task PostConsentAsync(int version, string? note)
    {
        using var response = await Send(HttpMethod.Post, "consent", new { version, note });
    }

    internal async Task PostErrorAsync(ErrorReport report)
    {
        using var response = await Send(HttpMethod.Post, "errors", report);
    }

    /// <summary>실패하면 서버의 detail(없으면 일반 안내)로 예외를 낸다.</summary>
    private async Task<HttpResponseMessage> Send(HttpMethod method, string action, object? body)
    {
        using var request = new HttpRequestMessage(method, _settings.ApiBaseUrl.TrimEnd('/') + "/agents/" + action);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        if (!string.IsNullOrEmpty(_settings.AgentKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.AgentKey);
        var response = await Http.SendAsync(request);
        if (response.IsSuccessStatusCode) return response;
        string? detail = null;
        try { detail = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("detail").GetString(); }
        catch (Exception) { }
        var status = (int)response.StatusCode;
        response.Dispose();
        throw new InvalidOperationException(detail ?? $"서버 요청에 실패했습니다. (HTTP {status})");
    }
}
