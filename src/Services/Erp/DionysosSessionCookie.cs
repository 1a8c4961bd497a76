/*
 * Looks only at the first header whose name is cookie, ignoring case. It succeeds only when that
 * header's value contains JSESSIONID, and otherwise returns false with a null cookie.
 */
namespace Cyvevio.DirScan.Services.Erp;

/// <summary>
/// リクエストヘッダの cookie から dionysos のセッション cookie を取り出す。
/// </summary>
public static class DionysosSessionCookie
{
    public static bool TryExtract(System.Collections.Generic.IReadOnlyDictionary<string, string>? requestHeaders, out string? cookie)
    {
        cookie = null;
        if (requestHeaders is null) return false;
        foreach (var header in requestHeaders)
        {
            if (!string.Equals(header.Key, "cookie", System.StringComparison.OrdinalIgnoreCase)) continue;
            // 最初の cookie ヘッダだけを見る。JSESSIONID を含まなければ失敗。
            if (string.IsNullOrWhiteSpace(header.Value)
                || header.Value.IndexOf("JSESSIONID", System.StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            // The whole header value is returned, not just the JSESSIONID pair.
            cookie = header.Value;
            return true;
        }
        return false;
    }
}
