/*
 * Clamps a part's layer to the range set by the layer-count setting, then turns it into a depth
 * shift toward the camera of one unit per layer above the base.
 */
using UnityEngine;

/// <summary>
/// 多层搭建的图层：从 1（底层）数到设置里的层数，层越高越靠近镜头。
/// </summary>
public static class ContraptionLayer
{
    /// <summary>底层的编号。</summary>
    public const int BaseLayer = 1;

    /// <summary>相邻两层之间的深度差；零件自己的绘制层（±0.5）在它之内。</summary>
    public const float DepthPerLayer = 1f;

    /// <summary>夹到 1～层数 之间。</summary>
    public static int Clamp(int layer)
    {
        // A count below 1 still yields 1, so the range is never empty.
        int count = Mathf.Max(BaseLayer, Mathf.RoundToInt(INSettings.GetFloat(INFeature.LayerCount)));
        return Mathf.Clamp(layer, BaseLayer, count);
    }

    /// <summary>零件所在图层相对底层往镜头方向移动的深度。</summary>
    public static float GetDepthShift(BasePart part)
    {
        if (part == null) return 0f;
        return (Clamp(part.LayerIndex) - BaseLayer) * DepthPerLayer;
    }
}
