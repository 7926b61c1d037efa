using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 模组眼中的载具：当前关卡的载具（运行中为运行载具，否则为建造中的载具）及其零件。
/// </summary>
public class INContraption
{
    private static INContraption s_cached;

    private INContraption(Contraption contraption)
    {
        Contraption = contraption;
    }

    public Contraption Contraption { get; private set; }

    /// <summary>
    /// 当前关卡的载具；不在关卡里为 null。
    /// </summary>
    public static INContraption Instance
    {
        get
        {
            Contraption current = Current;
            if (current == null) return null;
            if (s_cached == null || s_cached.Contraption != current) s_cached = new INContraption(current);
            return s_cached;
        }
    }

    private static Contraption Current
    {
        get
        {
            LevelManager level = WPFMonoBehaviour.levelManager;
            if (level == null) return null;
            return level.ContraptionRunning != null ? level.ContraptionRunning : level.ContraptionProto;
        }
    }

    /// <summary>建造中载具的全部零件。</summary>
    public static List<BasePart> GetAllParts()
    {
        LevelManager level = WPFMonoBehaviour.levelManager;
        return level == null || level.ContraptionProto == null ? new List<BasePart>() : Alive(level.ContraptionProto.Parts);
    }

    /// <summary>运行中载具的全部零件；没在运行时为空。</summary>
    public static List<BasePart> GetAllRuntimeParts()
    {
        LevelManager level = WPFMonoBehaviour.levelManager;
        return level == null || level.ContraptionRunning == null ? new List<BasePart>() : Alive(level.ContraptionRunning.Parts);
    }

    /// <summary>
    /// 当前载具在格子 (x, y) 上的零件；layer 为 -1 时任一图层。
    /// </summary>
    public static BasePart SelectPart(int x, int y, SortedPartType type, int layer)
    {
        Contraption contraption = Current;
        if (contraption == null) return null;
        foreach (BasePart part in contraption.Parts)
        {
            if (part != null && part.m_coordX == x && part.m_coordY == y && (layer < 0 || part.LayerIndex == layer)) return part;
        }
        return null;
    }

    /// <summary>
    /// 把建造中的载具存盘：每个零件连同它的覆盖值经 <see cref="PartPhysicsOverride.AddPartTo" /> 写进游戏的存档数据。
    /// </summary>
    public static void SaveContraption()
    {
        LevelManager level = WPFMonoBehaviour.levelManager;
        if (level == null || level.ContraptionProto == null) return;
        ContraptionDataset dataset = new ContraptionDataset();
        foreach (BasePart part in GetAllParts())
        {
            PartPhysicsOverride.AddPartTo(dataset, part);
        }
        level.WriteContraption(dataset);
    }

    /// <summary>挂在载具对象上的模组模块。</summary>
    public List<INBehaviour> GetBehaviours()
    {
        return new List<INBehaviour>(Contraption.GetComponents<INBehaviour>());
    }

    public List<BasePart> Parts
    {
        get { return Alive(Contraption.Parts); }
    }

    /// <summary>全部零件（含子物体）上的 T 组件。</summary>
    public T[] GetComponents<T>()
    {
        return GetComponentsList<T>().ToArray();
    }

    public List<T> GetComponentsList<T>()
    {
        var result = new List<T>();
        foreach (BasePart part in Parts)
        {
            result.AddRange(part.GetComponentsInChildren<T>());
        }
        return result;
    }

    private static List<BasePart> Alive(List<BasePart> parts)
    {
        return parts.FindAll(p => p != null);
    }
}
