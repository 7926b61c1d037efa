using UnityEngine;

/// <summary>
/// 图集中一块精灵：UV 矩形（0～1）与世界尺寸。
/// </summary>
public class INSpriteData
{
    public Rect uv;
    public float width;
    public float height;
}

/// <summary>
/// 模组精灵的基类：按图集数据给自己的 MeshFilter 造一块四边形网格。
/// </summary>
public abstract class INSpriteBase : MonoBehaviour
{
    public enum GraphicType
    {
        None,
        Mesh,
    }

    protected GraphicType m_graphicType;
    protected INSpriteData m_spriteData;

    /// <summary>有 MeshRenderer 的按网格画。</summary>
    protected GraphicType GetGraphicType()
    {
        return GetComponent<MeshRenderer>() != null ? GraphicType.Mesh : GraphicType.None;
    }

    /// <summary>取本精灵在图集里的数据，填进 <see cref="m_spriteData" />。</summary>
    public abstract void InitializeSpriteData();

    /// <summary>按精灵数据重建四边形网格。</summary>
    public void CreateMesh()
    {
        InitializeSpriteData();
        float w = m_spriteData.width * 0.5f;
        float h = m_spriteData.height * 0.5f;
        Rect uv = m_spriteData.uv;
        Mesh mesh = new Mesh();
        mesh.name = name;
        // Corners bottom-left, top-left, top-right, bottom-right, as the frame visuals read them.
        mesh.vertices = new[] { new Vector3(-w, -h, 0f), new Vector3(-w, h, 0f), new Vector3(w, h, 0f), new Vector3(w, -h, 0f) };
        mesh.uv = new[] { new Vector2(uv.xMin, uv.yMin), new Vector2(uv.xMin, uv.yMax), new Vector2(uv.xMax, uv.yMax), new Vector2(uv.xMax, uv.yMin) };
        mesh.triangles = new[] { 0, 1, 2, 2, 3, 0 };
        MeshFilter filter = GetComponent<MeshFilter>();
        if (filter == null) filter = gameObject.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
    }
}
