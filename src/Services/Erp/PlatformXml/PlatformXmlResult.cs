namespace Cyvevio.DirScan.Services.Erp.PlatformXml;

/// <summary>platform XML 응답: Parameters의 값들과 Dataset들.</summary>
public sealed record PlatformXmlResult(
    IReadOnlyDictionary<string, string> Scalars,
    IReadOnlyList<PlatformXmlDataset> Datasets);

/// <summary>Dataset 하나. 각 행은 선언된 열 이름으로 값을 가진다.</summary>
public sealed record PlatformXmlDataset(
    string Name,
    IReadOnlyList<PlatformXmlColumn> Columns,
    IReadOnlyList<Dictionary<string, object?>> Rows);

public sealed record PlatformXmlColumn(string Name, string Type, int Size);
