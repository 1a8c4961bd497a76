namespace Cyvevio.DirScan.Services.Erp;

/// <summary>서버 계획(plan)의 디오니소스 절: 요청 주소와 수집할 서비스들.</summary>
public sealed class DionysosServiceConfig
{
    public string Url { get; set; } = "";
    public string FspAction { get; set; } = "";
    public string FspCmd { get; set; } = "";
    public int PageSize { get; set; } = 500;
    public int RewindMonths { get; set; }
    public List<DionysosService> Services { get; set; } = new();
}

/// <summary>디오니소스 조회 서비스 하나. 수집에서는 Name이 테이블 이름이 된다.</summary>
public sealed record DionysosService
{
    public string Name { get; init; } = "";
    public string SqlId { get; init; } = "";
    public string InDatasetName { get; init; } = "";
    public Dictionary<string, string> SearchParams { get; init; } = new();
    public string? WatermarkParam { get; init; }
    public string? WatermarkColumn { get; init; }
}
