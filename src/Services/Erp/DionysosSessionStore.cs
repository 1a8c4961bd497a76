/*
 * Persists one dionysos session, a cookie plus its globals, as JSON in a single file under the
 * roaming application-data folder, or at PathOverride when that is set. Save passes the JSON
 * through SecretProtector.Protect, and Load reverses it with Unprotect. Load, Save and Clear
 * swallow every exception, so a failed read shows up as null and a failed write or delete does
 * nothing.
 */
using System.Text.Json.Serialization;

namespace Cyvevio.DirScan.Services.Erp;

/// <summary>
/// dionysos のセッション(cookie と globals)を %APPDATA% へ DPAPI 保護して永続化する。
///
/// <para>
/// cookie と globals のペアに意味があるので必ず一緒に保存・復元・破棄する。
/// </para>
/// </summary>
public static class DionysosSessionStore
{
    /// <summary>テスト用の保存先上書き(通常は %APPDATA%)。</summary>
    internal static string? PathOverride;

    private static string FilePath
        => PathOverride ?? System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "CyvevioAgent", "dionysos-session.json");

    /// <summary>
    /// Case-insensitive matching lets Load accept property names in any casing. Save writes them as
    /// declared.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new() { PropertyNameCaseInsensitive = true };

    /// <summary>保存中のセッション。</summary>
    public sealed record Session(
        string Cookie,
        System.Collections.Generic.IReadOnlyDictionary<string, string> Globals,
        System.DateTimeOffset SavedAt);

    /// <summary>
    /// This is the on-disk shape. Because Cookie is required, a file without it fails to
    /// deserialize and Load returns null through the catch. Globals defaults to an empty dictionary
    /// when the property is absent.
    /// </summary>
    private sealed record Stored
    {
        public required string Cookie { get; init; }
        public System.Collections.Generic.Dictionary<string, string> Globals { get; init; } = new();
        public System.DateTimeOffset SavedAt { get; init; }
    }

    /// <summary>保存中のセッション。無い/破損なら null。</summary>
    public static Session? Load()
    {
        try
        {
            var path = FilePath;
            if (!System.IO.File.Exists(path)) return null;
            // 復号できない/空なら「保存なし」として扱う。
            var protectedText = System.IO.File.ReadAllText(path);
            var unwrapped = Cyvevio.DirScan.Services.State.SecretProtector.Unprotect(protectedText);
            if (string.IsNullOrEmpty(unwrapped)) return null;

            var s = System.Text.Json.JsonSerializer.Deserialize<Stored>(unwrapped, Json);
            // cookie 形式の最低限の検証(attacker-controlled ファイルを盲信しない)。
            if (s is null || string.IsNullOrWhiteSpace(s.Cookie)
                || s.Cookie.IndexOf("JSESSIONID", System.StringComparison.OrdinalIgnoreCase) < 0)
                return null;
            return new Session(s.Cookie, s.Globals, s.SavedAt);
        }
        catch
        {
            return null; // 破損/鍵不一致(引っ越し)=保存なし扱い
        }
    }

    public static void Save(string cookie, System.Collections.Generic.IReadOnlyDictionary<string, string> globals)
    {
        try
        {
            // 不正形式は黙って保存しない。Load 側でも弾くが書く前にも弾く。
            if (string.IsNullOrWhiteSpace(cookie) || cookie.IndexOf("JSESSIONID", System.StringComparison.OrdinalIgnoreCase) < 0) return;
            // globals の無い cookie は不完全(gv_dbUid が必須)なので保存しない。
            if (globals is null || !globals.ContainsKey(IDionysosSessionProvider.EssentialGlobalKey)) return;
            // SavedAt is stamped in UTC at write time. The globals are copied into a new
            // Dictionary, so later changes to the caller's instance do not reach the stored
            // record.
            var stored = new Stored
            {
                Cookie = cookie,
                Globals = globals is null ? new() : new System.Collections.Generic.Dictionary<string, string>(globals),
                SavedAt = System.DateTimeOffset.UtcNow,
            };
            var json = System.Text.Json.JsonSerializer.Serialize(stored, Json);
            var protected_ = Cyvevio.DirScan.Services.State.SecretProtector.Protect(json);

            var path = FilePath;
            // Creates the parent folder first. WriteAllText then replaces any earlier session file
            // whole.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            System.IO.File.WriteAllText(path, protected_);
        }
        catch
        {
        }
    }

    public static void Clear()
    {
        try
        {
            var path = FilePath;
            // A missing file is not an error, and afterwards Load returns null just as it does
            // when no session was ever saved.
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        }
        catch
        {
        }
    }
}
