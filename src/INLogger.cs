using UnityEngine;

/// <summary>
/// 模组日志。
/// </summary>
public static class INLogger
{
    /// <summary>各段拼成一行写进日志。</summary>
    public static void ILog(params object[] parts)
    {
        Debug.Log(string.Concat(parts).TrimEnd('\n'));
    }
}
