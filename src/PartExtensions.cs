/// <summary>
/// 零件的小判断。
/// </summary>
public static class PartExtensions
{
    /// <summary>标记零件（对接点）。</summary>
    public static bool IsMarker(this BasePart part)
    {
        return part != null && part.m_partType == BasePart.PartType.Marker;
    }
}
