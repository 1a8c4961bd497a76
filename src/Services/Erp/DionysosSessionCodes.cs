namespace Cyvevio.DirScan.Services.Erp;

/// <summary>
/// dionysos が応答に積むコードからセッション状態を読み取る:
/// <list type="bullet">
/// <item><c>-200</c> = 期限切れ扱い。</item>
/// <item><c>440</c> = 期限切れ。</item>
/// <item><c>409</c> = 重複ログイン。</item>
/// <item><c>0</c> = 正常。</item>
/// </list>
/// </summary>
public static class DionysosSessionCodes
{
    /// <summary>正常/失効/重複ログイン/その他の 4 分類。</summary>
    public static DionysosSessionCodeKind Classify(int errorCode) => errorCode switch
    {
        0 => DionysosSessionCodeKind.Normal,
        -200 or 440 => DionysosSessionCodeKind.Expired,
        409 => DionysosSessionCodeKind.DuplicateLogin,
        _ => DionysosSessionCodeKind.Other,
    };
}
