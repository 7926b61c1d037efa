// Stand-in for Unity's mesh and rendering objects. There is no renderer: meshes, materials and
// renderers hold their data (bounds are computed for real) and nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private int[] m_Triangles = new int[0];

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        public int[] triangles { get => (int[])m_Triangles.Clone(); set => m_Triangles = (int[])(value ?? new int[0]).Clone(); }
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds { get; set; }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// The submesh index is ignored, so every call replaces the one triangle list, unlike
        /// Unity, which keeps a list for each submesh.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();
        /// <summary>
        /// Only channel 0 is stored, and other channels are dropped, unlike Unity, which keeps UVs
        /// in each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> inUvs) { if (channel == 0) uv = inUvs.ToArray(); }
        /// <summary>
        /// Every normal is set to Vector3.back, whatever the triangles, unlike Unity, which derives
        /// the normals from the triangles.
        /// </summary>
        public void RecalculateNormals() { var n = new Vector3[m_Vertices.Length]; for (int i = 0; i < n.Length; i++) n[i] = Vector3.back; normals = n; }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        internal static Mesh CreatePrimitiveMesh(PrimitiveType type)
        {
            var mesh = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Quad || type == PrimitiveType.Plane)
            {
                float h = type == PrimitiveType.Quad ? 0.5f : 5f;
                mesh.vertices = type == PrimitiveType.Quad
                    ? new[] { new Vector3(-h, -h, 0f), new Vector3(h, -h, 0f), new Vector3(-h, h, 0f), new Vector3(h, h, 0f) }
                    : new[] { new Vector3(-h, 0f, -h), new Vector3(h, 0f, -h), new Vector3(-h, 0f, h), new Vector3(h, 0f, h) };
                mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
                return mesh;
            }
            // Every type other than Quad and Plane gets the same eight-corner box, with no uv,
            // unlike Unity's shaped primitive meshes.
            float e = 0.5f, y = type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule ? 1f : 0.5f;
            var verts = new List<Vector3>();
            for (int i = 0; i < 8; i++) verts.Add(new Vector3((i & 1) == 0 ? -e : e, (i & 2) == 0 ? -y : y, (i & 4) == 0 ? -e : e));
            mesh.vertices = verts.ToArray();
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            return mesh;
        }
    }

    public class Font : Object
    {
        public Font() { }
        public Material material { get; set; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// This always returns a new shader with the given name, unlike Unity, which returns null
        /// for a name it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_Properties = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; color = Color.white; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var p in source.m_Properties) m_Properties[p.Key] = p.Value;
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// _Color and _MainTex always count as present, whatever the shader, unlike Unity, where
        /// this depends on the shader.
        /// </summary>
        public bool HasProperty(string name) => m_Properties.ContainsKey(name) || name == "_Color" || name == "_MainTex";
        public void SetColor(string name, Color value) => m_Properties[name] = value;
        public Color GetColor(string name) => m_Properties.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetTexture(string name, Texture value) => m_Properties[name] = value;
        public Texture GetTexture(string name) => m_Properties.TryGetValue(name, out object v) ? v as Texture : null;

        internal override Object CloneAsset() => new Material(this);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];
        private bool m_Instanced;

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { m_Materials = new[] { value }; m_Instanced = false; }
        }

        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set { m_Materials = (Material[])value.Clone(); m_Instanced = false; } }

        /// <summary>Like Unity, the first access gives this renderer its own copies of the materials.</summary>
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0) { m_Materials = new[] { new Material(Shader.Find("Standard")) { name = "Default-Material" } }; }
                return materials[0];
            }
            set { m_Materials = new[] { value }; m_Instanced = true; }
        }

        public Material[] materials
        {
            get
            {
                if (!m_Instanced)
                {
                    for (int i = 0; i < m_Materials.Length; i++)
                        if (m_Materials[i] != null) m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
                    m_Instanced = true;
                }
                return m_Materials;
            }
            set { m_Materials = (Material[])value.Clone(); m_Instanced = true; }
        }

        /// <summary>World-space bounds of what it draws.</summary>
        public virtual Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                Bounds local = f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                return Collider.TransformBounds(transform, local.center, local.size);
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }
}
