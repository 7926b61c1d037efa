// Stand-in for the game's GameData: the part prefabs and the custom part variants of each type.
using System.Collections.Generic;
using UnityEngine;

public class GameData : ScriptableObject
{
    public List<GameObject> m_parts = new List<GameObject>();
    public List<CustomPartInfo> m_customParts = new List<CustomPartInfo>();

    public GameObject GetPart(BasePart.PartType type)
    {
        foreach (GameObject go in m_parts)
            if (go != null && go.GetComponent<BasePart>().m_partType == type) return go;
        return null;
    }

    public CustomPartInfo GetCustomPart(BasePart.PartType type)
    {
        foreach (CustomPartInfo info in m_customParts)
            if (info.PartType == type) return info;
        return null;
    }

    /// <summary>Variant index of a type: 0 is the plain prefab, n the n-th custom part.</summary>
    public BasePart GetCustomPart(BasePart.PartType type, int customPartIndex)
    {
        if (customPartIndex > 0)
        {
            CustomPartInfo info = GetCustomPart(type);
            if (info != null && customPartIndex - 1 < info.PartList.Count) return info.PartList[customPartIndex - 1];
            return null;
        }
        GameObject go = GetPart(type);
        return go != null ? go.GetComponent<BasePart>() : null;
    }
}

public class CustomPartInfo
{
    public CustomPartInfo(BasePart.PartType partType, List<BasePart> partList)
    {
        PartType = partType;
        PartList = partList;
    }

    public BasePart.PartType PartType { get; }
    public List<BasePart> PartList { get; }
}
