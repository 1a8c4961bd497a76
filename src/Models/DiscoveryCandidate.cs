namespace Cyvevio.DirScan.Models;

/// <summary>검색으로 찾은 수호천사 데이터베이스 한 곳.</summary>
public sealed record DiscoveryCandidate(SuhoConnection Connection, string ConnectionTitle, string StatusText, string Detail);
