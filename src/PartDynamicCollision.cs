using UnityEngine;

/// <summary>
/// 图层之间的碰撞规则：开了"多层搭建"与"层自碰撞"时，同一图层里不同零件的碰撞体照常相撞，
/// 只有形状真正重叠（拉伸、放大后压进邻居）的一对才交给形状覆盖去忽略。
/// </summary>
public static class PartDynamicCollision
{
    /// <summary>重叠不到这个深度的一对算作只是挨着。</summary>
    private const float OverlapTolerance = 0.01f;

    /// <summary>
    /// 形状覆盖要忽略这一对碰撞体时，是否应当跳过（让它们继续相撞）。
    /// </summary>
    public static bool ShouldSkipShapeIgnore(Collider first, Collider second)
    {
        if (first == null || second == null) return false;
        if (!INSettings.GetBool(INFeature.MultiLayerBuild) || !INSettings.GetBool(INFeature.LayerSelfCollision)) return false;
        BasePart a = first.GetComponentInParent<BasePart>();
        BasePart b = second.GetComponentInParent<BasePart>();
        if (a == null || b == null || a == b || a.LayerIndex != b.LayerIndex) return false;
        return !Overlaps(first.bounds, second.bounds);
    }

    /// <summary>在图层平面（x、y）上压进去超过容差。</summary>
    private static bool Overlaps(Bounds a, Bounds b)
    {
        float x = Mathf.Min(a.max.x - b.min.x, b.max.x - a.min.x);
        float y = Mathf.Min(a.max.y - b.min.y, b.max.y - a.min.y);
        return x > OverlapTolerance && y > OverlapTolerance;
    }
}
