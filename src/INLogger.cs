using System.IO;

/// <summary>
/// 模组日志：写进数据目录下的 Innovation.log（不进游戏控制台）。
/// </summary>
public static class INLogger
{
    private static readonly object s_lock = new object();

    /// <summary>各段拼成一行追加到日志文件；数据目录还没定下时不写。</summary>
    public static void ILog(params object[] parts)
    {
        if (INUnity.DataPath == null)
        {
            return;
        }
        lock (s_lock)
        {
            string line = string.Concat(parts);
            File.AppendAllText(Path.Combine(INUnity.DataPath, "Innovation.log"), line.EndsWith("\n") ? line : line + "\n");
        }
    }
}
