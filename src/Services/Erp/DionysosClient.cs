using System.Text;
using Cyvevio.DirScan.Services.Erp.PlatformXml;

namespace Cyvevio.DirScan.Services.Erp;

/// <summary>사용자의 디오니소스ERP 로그인 세션으로 서비스 하나의 행을 페이지 단위로 읽는다.</summary>
public sealed class DionysosClient
{
    private static readonly HttpClient Http = new(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromMinutes(1) };
    private static readonly TimeSpan AcquireTimeout = TimeSpan.FromSeconds(30);
    private readonly IDionysosSessionProvider _provider;

    public DionysosClient(IDionysosSessionProvider provider) { _provider = provider; }

    /// <summary>
    /// watermark 이후(전체 수집이면 처음부터)의 행을 짧은 페이지가 나올 때까지 읽는다.
    /// </summary>
    public async Task<List<Dictionary<string, object?>>> ReadAsync(DionysosServiceConfig cfg, DionysosService svc, string? watermark)
    {
        var (cookie, globals) = await SessionAsync();
        var since = DionysosPeriodBinds.IncrementalFrom(watermark ?? "", cfg.RewindMonths);
        var prev = DionysosPeriodBinds.PrevMonth(since);
        var query = svc with
        {
            SearchParams = svc.SearchParams.ToDictionary(kv => kv.Key, kv => prev.TryGetValue(kv.Key, out var v) ? v : kv.Value),
        };
        var rows = new List<Dictionary<string, object?>>();
        for (var page = 1; ; page++)
        {
            var xml = PlatformXmlRequestWriter.Write(cfg, query, since, page, cfg.PageSize, globals);
            using var request = new HttpRequestMessage(HttpMethod.Post, cfg.Url)
            {
                Content = new StringContent(xml, Encoding.UTF8, "text/xml"),
            };
            request.Headers.Add("Cookie", cookie);
            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var result = PlatformXmlParser.Parse(await response.Content.ReadAsByteArrayAsync());
            var code = int.TryParse(result.Scalars.GetValueOrDefault("ErrorCode"), out var c) ? c : 0;
            switch (DionysosSessionCodes.Classify(code))
            {
                case DionysosSessionCodeKind.Expired:
                case DionysosSessionCodeKind.DuplicateLogin:
                    _provider.Invalidate();
                    DionysosSessionStore.Clear();
                    throw new InvalidOperationException("디오니소스ERP 로그인 세션이 만료되었습니다. 디오니소스ERP에 다시 로그인한 뒤 수집해 주세요.");
                case DionysosSessionCodeKind.Other:
                    throw new InvalidOperationException(result.Scalars.GetValueOrDefault("ErrorMsg") ?? $"디오니소스ERP 조회에 실패했습니다. (코드 {code})");
            }
            var pageRows = result.Datasets.Count > 0 ? result.Datasets[0].Rows : [];
            rows.AddRange(pageRows);
            if (pageRows.Count < cfg.PageSize) return rows;
        }
    }

    /// <summary>저장된 세션, 없으면 provider에서 받아 저장한다.</summary>
    private async Task<(string Cookie, IReadOnlyDictionary<string, string> Globals)> SessionAsync()
    {
        if (DionysosSessionStore.Load() is { } saved) return (saved.Cookie, saved.Globals);
        var cookie = await _provider.AcquireCookieAsync(AcquireTimeout);
        if (string.IsNullOrEmpty(cookie))
            throw new InvalidOperationException("디오니소스ERP 로그인 세션이 없습니다. 이 PC에서 디오니소스ERP에 로그인한 뒤 다시 시도해 주세요.");
        var globals = await _provider.AcquireGlobalsAsync(AcquireTimeout);
        NodeCodeStore.Save(await _provider.AcquireNodeCodesAsync(AcquireTimeout));
        DionysosSessionStore.Save(cookie, globals);
        return (cookie, globals);
    }
}
