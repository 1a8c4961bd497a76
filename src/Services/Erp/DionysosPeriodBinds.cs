/*
 * Turns loosely formatted date text into the binds for period queries: an eight-digit yyyyMMdd
 * start, a dashed watermark string, and the previous calendar month's code and bounds. Most paths
 * go through the eight-digit form and ParseYmd, which never throws and maps unusable digits to
 * 1900-01-01; IncrementalFrom and ToWatermark treat that date as "no date".
 */
using System.Linq;

namespace Cyvevio.DirScan.Services.Erp;

internal static class DionysosPeriodBinds
{
    public static string Yyyymmdd(string s)
    {
        // Keeps only the digits and takes the first eight, so "2024/03/15 10:20" gives "20240315".
        // The digits are not checked as a real date here.
        var d = new string((s ?? "").Where(char.IsDigit).ToArray());
        if (d.Length < 8) return "19000101";
        return d[..8];
    }

    public static string Today() => System.DateTime.Now.ToString("yyyyMMdd");

    public static string IncrementalFrom(string since, int rewindMonths)
    {
        var d = Yyyymmdd(since);
        if (rewindMonths <= 0 || d == "19000101") return d;
        var dt = ParseYmd(d);
        if (dt.Year <= 1900) return "19000101";
        // Snaps to the first of the month before rewinding. For example, since "20240315" with
        // rewindMonths 2 gives "20240101", while rewindMonths 0 returns "20240315" unchanged
        // above.
        var first = new System.DateTime(dt.Year, dt.Month, 1).AddMonths(-rewindMonths);
        return first.ToString("yyyyMMdd");
    }

    /// <summary>
    /// セル値の日付部分を watermark <c>yyyy-MM-dd 00:00:00.000</c> へ正規化する。
    /// 数字が 8 桁に満たない値や 1900 年以前の日付は null。
    /// </summary>
    public static string? ToWatermark(object? value)
    {
        // Date values are written year-first, whatever the PC's culture would print for them.
        var s = value switch
        {
            System.DateTime t => t.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture),
            System.DateTimeOffset t => t.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };
        var d = new string(s.Where(char.IsDigit).ToArray());
        if (d.Length < 8) return null;
        var dt = ParseYmd(d[..8]);
        return dt.Year <= 1900 ? null : dt.ToString("yyyy-MM-dd") + " 00:00:00.000";
    }

    public static System.Collections.Generic.IReadOnlyDictionary<string, string> PrevMonth(string since)
    {
        var dt = ParseYmd(Yyyymmdd(since));
        var firstCur = new System.DateTime(dt.Year, dt.Month, 1);
        var lastPrev = firstCur.AddDays(-1); // 前月末日(月長に追従)
        var firstPrev = new System.DateTime(lastPrev.Year, lastPrev.Month, 1);
        // For since "20240315" the binds are V_PRE_YYMM "202402", V_PRE_SDT "2024-02-01" and
        // V_PRE_EDT "2024-02-29".
        return new System.Collections.Generic.Dictionary<string, string>
        {
            ["V_PRE_YYMM"] = lastPrev.ToString("yyyyMM"),
            ["V_PRE_SDT"] = firstPrev.ToString("yyyy-MM-dd"),
            ["V_PRE_EDT"] = lastPrev.ToString("yyyy-MM-dd"),
        };
    }

    private static System.DateTime ParseYmd(string ymd)
    {
        // (y,m,d) で直接構築する。
        if (ymd.Length >= 8
            && int.TryParse(ymd[..4], out var y)
            && int.TryParse(ymd.Substring(4, 2), out var m)
            && int.TryParse(ymd.Substring(6, 2), out var d)
            && y >= 1 && m >= 1 && m <= 12 && d >= 1 && d <= 31)
        {
            // Days past the end of the month are clamped, so "20230231" becomes 2023-02-28 instead
            // of throwing.
            return new System.DateTime(y, m, System.Math.Min(d, System.DateTime.DaysInMonth(y, m)));
        }
        return new System.DateTime(1900, 1, 1); // 不正値はフィルタで外れる
    }
}
