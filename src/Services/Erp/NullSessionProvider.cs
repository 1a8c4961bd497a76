/*
 * Implements only AcquireCookieAsync, which returns an already-completed null; the other members
 * keep the interface defaults.
 */
using System.Threading.Tasks;

namespace Cyvevio.DirScan.Services.Erp;

/// <summary>
/// 既定(取得経路なし)。cookie を返さない。
/// </summary>
public sealed class NullSessionProvider : IDionysosSessionProvider
{
    public Task<string?> AcquireCookieAsync(System.TimeSpan timeout) => Task.FromResult<string?>(null);
}
