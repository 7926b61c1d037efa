/*
 * A sprite identified by a serialized name. A named sprite builds its mesh on Awake when its
 * graphic type is Mesh, and InitializeSpriteData finds the name in the atlas looked up by the
 * renderer's main texture name.
 */
using UnityEngine;

public class INSerializedSprite : INSpriteBase
{
    [SerializeField]
    private string m_name;
    
    public string SpriteName {
        get {
            return m_name;
        }
        set {
            m_name = value;
        }
    }

    void Awake() {
        if (!string.IsNullOrEmpty(m_name))
        {
            m_graphicType = GetGraphicType();
            if (m_graphicType == GraphicType.Mesh)
            {
                CreateMesh();
            }
        }
    }

    public override void InitializeSpriteData()
    {
        Texture tex = GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
        m_spriteData = INSpriteManager.Instance.GetAtlasData(tex.name)[m_name];
    }
}
