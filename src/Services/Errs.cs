namespace Cyvevio.DirScan.Services;

public static class Errs
{
    /// <summary>예외와 그 안쪽 예외들의 메시지를 한 줄로 잇는다.</summary>
    public static string Flatten(Exception ex)
    {
        var parts = new List<string>();
        for (Exception? e = ex; e is not null; e = e.InnerException)
            if (!parts.Contains(e.Message)) parts.Add(e.Message);
        return string.Join(" → ", parts).ReplaceLineEndings(" ");
    }
}
