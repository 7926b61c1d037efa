using System.Collections.Generic;

/// <summary>
/// 零件编辑器的"点过即编辑"记忆：本地记下哪些零件被改过，改回默认时忘掉。
/// </summary>
public static class HintPartMemory
{
    private static readonly HashSet<int> s_edited = new HashSet<int>();

    public static void NotifyEdited(BasePart part)
    {
        if (part != null) s_edited.Add(part.GetInstanceID());
    }

    public static void Forget(BasePart part)
    {
        if (part != null) s_edited.Remove(part.GetInstanceID());
    }
}
