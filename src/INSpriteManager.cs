using System.Collections.Generic;
using Innovation;
using UnityEngine;

/// <summary>
/// 图集数据：Resources/Atlases/&lt;贴图名&gt; 的 JSON，
/// {"精灵名": {"x":0,"y":0,"w":0.5,"h":0.5,"width":1,"height":1}}（UV 与世界尺寸）。
/// </summary>
public class INSpriteManager
{
    private static INSpriteManager s_instance;
    private readonly Dictionary<string, Dictionary<string, INSpriteData>> m_atlases = new Dictionary<string, Dictionary<string, INSpriteData>>();

    public static INSpriteManager Instance
    {
        get { return s_instance ?? (s_instance = new INSpriteManager()); }
    }

    /// <summary>某张图集贴图上的全部精灵；没有数据时为空表。</summary>
    public Dictionary<string, INSpriteData> GetAtlasData(string textureName)
    {
        Dictionary<string, INSpriteData> atlas;
        if (m_atlases.TryGetValue(textureName, out atlas)) return atlas;
        atlas = new Dictionary<string, INSpriteData>();
        TextAsset text = Resources.Load<TextAsset>("Atlases/" + textureName);
        if (text != null)
        {
            foreach (var entry in Json.Deserialize<Dictionary<string, Dictionary<string, float>>>(text.text))
            {
                Dictionary<string, float> v = entry.Value;
                atlas[entry.Key] = new INSpriteData
                {
                    uv = new Rect(v["x"], v["y"], v["w"], v["h"]),
                    width = v["width"],
                    height = v["height"],
                };
            }
        }
        m_atlases[textureName] = atlas;
        return atlas;
    }
}
