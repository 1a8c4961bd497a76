namespace Cyvevio.DirScan.Services.Erp;

/// <summary>
/// 応答コードから分かるセッション状態の 4 分類。
/// </summary>
public enum DionysosSessionCodeKind
{
    Normal,
    Expired,
    DuplicateLogin,
    /// <summary>0 でも -200 でも 440 でも 409 でもない。</summary>
    Other,
}
