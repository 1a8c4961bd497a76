namespace Cyvevio.DirScan.Services.Erp;

/// <summary>
/// 브라우저(WinINet) cookie 저장소에서 URL의 Cookie 헤더를 읽는 경계.
/// </summary>
public interface IWinInetCookieReader
{
    /// <summary>URL에 보낼 Cookie 헤더. 없으면 null.</summary>
    string? GetCookieHeader(string url);
}
