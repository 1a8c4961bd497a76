namespace Cyvevio.DirScan.Services;

/// <summary>agent.log에 한 줄씩 덧붙이고, 오류 보고용으로 최근 줄을 메모리에 둔다.</summary>
public static class Log
{
    /// <summary>테스트용 저장 위치 덮어쓰기(보통은 %APPDATA%).</summary>
    internal static string? PathOverride;

    private const int Keep = 50;
    private static readonly Queue<string> Lines = new();

    private static string FilePath
        => PathOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CyvevioAgent", "agent.log");

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    /// <summary>최근 줄들(오래된 것부터).</summary>
    public static string Recent()
    {
        lock (Lines) return string.Join(Environment.NewLine, Lines);
    }

    private static void Write(string level, string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {level} {message}";
        lock (Lines)
        {
            Lines.Enqueue(line);
            while (Lines.Count > Keep) Lines.Dequeue();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
