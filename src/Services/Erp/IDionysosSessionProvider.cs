using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyvevio.DirScan.Services.Erp;

/// <summary>
/// dionysos セッションをどこから調達するかの境界。
/// </summary>
public interface IDionysosSessionProvider
{
    /// <summary>セッション cookie を取得する。取れなければ null。</summary>
    /// <param name="timeout">取得全体の上限。</param>
    Task<string?> AcquireCookieAsync(TimeSpan timeout);

    /// <summary>
    /// 取得時に併せて採った業務 globals(例 <c>gv_dbUid</c>)。既定は空。
    /// </summary>
    public Task<IReadOnlyDictionary<string, string>> AcquireGlobalsAsync(TimeSpan timeout)
        => Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>());

    /// <summary>
    /// export フォームの dbUid 候補。既定は空。
    /// </summary>
    public Task<IReadOnlyList<string>> AcquireNodeCodesAsync(TimeSpan timeout)
        => Task.FromResult<IReadOnlyList<string>>(new List<string>());

    /// <summary>
    /// 保持している cookie を破棄して次回の取得で作り直す。既定は何もしない。
    /// </summary>
    public void Invalidate() { }

    /// <summary>セッションの保存に必須の globals キー。</summary>
    public const string EssentialGlobalKey = "gv_dbUid";
}
