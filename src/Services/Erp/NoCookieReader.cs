namespace Cyvevio.DirScan.Services.Erp;

/// <summary>
/// 既定。Cookie を読まず常に null を返す。
/// </summary>
public sealed class NoCookieReader : IWinInetCookieReader
{
    /// <summary>
    /// With this reader, callers always see the cookie as absent.
    /// </summary>
    public string? GetCookieHeader(string url) => null;
}
