// Stand-in for the game's Sprite component (not UnityEngine.Sprite): a sprite of the game's
// atlases drawn as a quad on the object's MeshFilter. There is no atlas here: the quad is one
// cell wide and shows the whole texture.
using UnityEngine;

public class Sprite : MonoBehaviour
{
    /// <summary>The sprite's id in the game's atlases.</summary>
    [SerializeField] private string m_id;

    public string Id => m_id;

    private void Awake()
    {
        RebuildMesh();
    }

    /// <summary>Gives the MeshFilter a new quad of the sprite, corners bottom-left, top-left, top-right, bottom-right.</summary>
    public void RebuildMesh()
    {
        MeshFilter filter = GetComponent<MeshFilter>();
        if (filter == null) return;
        Mesh mesh = new Mesh { name = "Sprite " + m_id };
        mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f) };
        mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
        mesh.triangles = new[] { 0, 1, 2, 2, 3, 0 };
        filter.sharedMesh = mesh;
    }
}
