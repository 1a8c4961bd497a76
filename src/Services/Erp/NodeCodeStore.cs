/*
 * Records the dionysos node codes as a plain JSON string array in a file under the roaming
 * application-data folder, or at PathOverride when that is set. Unlike the session file, this
 * content is not passed through SecretProtector. Load and Save both drop blank entries and
 * duplicates, and every method swallows exceptions.
 */
using System.Linq;

namespace Cyvevio.DirScan.Services.Erp;

/// <summary>
/// dionysos の nodeCode 一覧を %APPDATA% に記録する。
/// </summary>
public static class NodeCodeStore
{
    /// <summary>テスト用の保存先上書き(通常は %APPDATA%)。</summary>
    internal static string? PathOverride;

    private static string FilePath
        => PathOverride ?? System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "CyvevioAgent", "dionysos-nodes.json");

    public static System.Collections.Generic.IReadOnlyList<string> Load()
    {
        try
        {
            var path = FilePath;
            if (!System.IO.File.Exists(path)) return new System.Collections.Generic.List<string>();
            var list = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(System.IO.File.ReadAllText(path))
                       ?? new System.Collections.Generic.List<string>();
            // Filtering again on read means a hand-edited ["A", "", "A"] still yields ["A"].
            // Distinct keeps first-occurrence order and compares case-sensitively, so "a" and "A"
            // both stay.
            return list.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        }
        catch
        {
            // A corrupt file, or one that is not a JSON array, reads as an empty list rather than
            // an error.
            return new System.Collections.Generic.List<string>();
        }
    }

    /// <summary>失敗しても例外を出さない。</summary>
    public static void Save(System.Collections.Generic.IReadOnlyList<string> nodes)
    {
        try
        {
            var dedup = nodes.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
            if (dedup.Count == 0) return; // 空配列で記録を壊さない
            var path = FilePath;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            System.IO.File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(dedup));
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
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        }
        catch
        {
        }
    }
}
