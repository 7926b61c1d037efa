/// <summary>
/// 按格子选零件时的类别筛选。
/// </summary>
public enum SortedPartType
{
    /// <summary>任何零件。</summary>
    ALL,
}
