/*
 * Keeps the corners and edges of a frame's quad meshes at their unscaled size when the part's
 * transform is scaled, by swapping each plain quad for a 3x3 grid whose border cells shrink by the
 * inverse of the scale. LateUpdate, and RebuildNow when a custom scale is applied, scan the root
 * and its direct children into Layer records and pass each one through UpdateLayer. UpdateLayer
 * either leaves the layer alone, fits it to the root's span, or rebuilds the grid. The layer list
 * and m_lastChildCount are shared state: -1 means nothing is modified and forces a rescan, while a
 * value of zero or more means meshes may be ours and must be restored before the list is dropped.
 * While FrameShape is active on the same transform, or the feature setting is off, layers get
 * their original meshes back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innovation
{
    public class FrameNineSlice : MonoBehaviour
    {
        /// <summary>
        /// Sprite ids or serialized sprite names whose layers are marked UniformStretch on first
        /// sight and then never touched, so they scale with the transform like a plain quad.
        /// </summary>
        private static readonly HashSet<string> s_uniformStretchIds = new HashSet<string>
        {
            "9ee9d694-8681-41ed-8c49-17f8315f093e",
            "b4e87132-8e63-46cd-9d9a-0eb78531be0b",
            "b59f592b-e2ed-4419-954d-b9f0de1dad0d",
            "e81948c6-398e-45ed-8bbb-c835dffc7530",
            "9d6ee8e4-e48d-4532-aa92-1c92b2c29d74",
            "03eb7565-7b54-44f1-8334-30218b9034d8",
        };
        /// <summary>
        /// One Layer per MeshFilter found by ScanLayers, root first; replaced by fresh records on
        /// every scan.
        /// </summary>
        private readonly List<Layer> m_layers = new List<Layer>();
        /// <summary>
        /// The root object's own layer, or null when the root has no MeshFilter; MatchRootSpan
        /// reads its bounds, and its presence sends non-sprite child quads down the span-matching
        /// path instead of the grid.
        /// </summary>
        private Layer m_rootLayer;
        /// <summary>
        /// Child count at the last scan, compared each update so that adding or removing a child
        /// triggers a rescan.
        /// </summary>
        private int m_lastChildCount = -1;

        static FrameNineSlice()
        {
            // Subscribed once for the type, so a single handler serves every instance and reaches
            // the right one through the part's own component.
            PartPhysicsOverride.ScaleApplied += OnScaleApplied;
        }

        private static void OnScaleApplied(BasePart part)
        {
            if (part == null) return;
            // Parts without this component are ignored.
            FrameNineSlice slice = part.GetComponent<FrameNineSlice>();
            if (slice != null) slice.RebuildNow();
        }

        // Synchronous rebuild, invoked by PartPhysicsOverride.ScaleApplied the moment a custom scale
        // is applied, so the stretched geometry is in place without waiting for the next LateUpdate.
        private void RebuildNow()
        {
            // Same guard as LateUpdate: FrameShape owns the mesh while active, so any slicing is
            // undone first.
            if (FrameShape.IsActiveOn(transform))
            {
                if (m_lastChildCount >= 0)
                    RestoreAll();
                m_lastChildCount = -1;
                return;
            }
            // Unlike LateUpdate, a disabled setting returns here without restoring; the next
            // LateUpdate does that.
            if (!INSettings.GetBool(INFeature.FrameNineSlice))
                return;
            if (m_layers.Count == 0 || transform.childCount != m_lastChildCount)
                ScanLayers();
            Vector3 rootScale = transform.localScale;
            for (int i = 0; i < m_layers.Count; i++)
                UpdateLayer(m_layers[i], rootScale);
        }

        private void Awake()
        {
            // Paired with RemoveListener in OnDestroy so the settings system holds no callback to
            // a destroyed component.
            INSettings.AddListener(INFeature.FrameNineSlice, OnSettingChanged);
        }

        private void OnDestroy()
        {
            INSettings.RemoveListener(INFeature.FrameNineSlice, OnSettingChanged);
            // Frees every mesh this component created; the filters are not pointed back at their
            // originals here.
            foreach (Layer layer in m_layers)
            {
                if (layer.OurMesh != null)
                {
                    Destroy(layer.OurMesh);
                    layer.OurMesh = null;
                }
            }
            m_layers.Clear();
        }

        private void OnSettingChanged()
        {
            // The originals go back now: with -1 set, the disabled update restores nothing. The
            // next enabled update sees -1 and rescans.
            if (m_lastChildCount >= 0) RestoreAll();
            m_lastChildCount = -1;
        }

        private void LateUpdate()
        {
            if (FrameShape.IsActiveOn(transform))
            {
                if (m_lastChildCount >= 0)
                    RestoreAll();
                m_lastChildCount = -1;
                return;
            }
            if (!INSettings.GetBool(INFeature.FrameNineSlice))
            {
                // Restores only on the transition; once m_lastChildCount is -1, later disabled
                // frames do nothing.
                if (m_lastChildCount >= 0)
                {
                    RestoreAll();
                    m_lastChildCount = -1;
                }
                return;
            }

            // Rescan when nothing is listed yet or the child count moved; -1 after a restore never
            // equals a real count.
            if (m_layers.Count == 0 || transform.childCount != m_lastChildCount)
                ScanLayers();

            // The root's local scale drives every layer, children included, because the border
            // size is divided by it.
            Vector3 scale = transform.localScale;
            for (int i = 0; i < m_layers.Count; i++)
                UpdateLayer(m_layers[i], scale);
        }

        private void ScanLayers()
        {
            // The old layers are restored before being dropped, since the Layer records are the
            // only link to the original meshes.
            RestoreAll();
            m_layers.Clear();
            m_rootLayer = null;

            m_lastChildCount = transform.childCount;
            AddLayer(gameObject);
            // Only direct children are enumerated; deeper descendants are never sliced.
            for (int i = 0; i < transform.childCount; i++)
                AddLayer(transform.GetChild(i).gameObject);
        }

        private void AddLayer(GameObject go)
        {
            MeshFilter mf = go.GetComponent<MeshFilter>();
            // Objects without a MeshFilter get no layer.
            if (mf == null) return;
            // Children carrying their own BasePart are skipped; the root always qualifies.
            if (go != gameObject && go.GetComponent<BasePart>() != null) return;

            Layer layer = new Layer();
            layer.Filter = mf;
            layer.Sprite = go.GetComponent<Sprite>();
            layer.InSprite = go.GetComponent<INSerializedSprite>();
            if (go == gameObject)
                m_rootLayer = layer;
            m_layers.Add(layer);
        }

        private void UpdateLayer(Layer layer, Vector3 rootScale)
        {
            // A filter destroyed since the scan makes its layer inert.
            if (layer.Filter == null)
                return;
            // Layers resolved as uniform-stretch, or span-matched with a live mesh, are final
            // until the next scan creates fresh records.
            if (layer.Resolved && layer.UniformStretch)
                return;
            if (layer.MatchRoot && layer.OurMesh != null)
                return;

            Mesh current = layer.Filter.sharedMesh;
            if (current == null) return;
            // The first mesh seen is kept as the original, which RestoreAll puts back for plain
            // layers.
            if (layer.OriginalMesh == null)
                layer.OriginalMesh = current;

            // ours is false on first sight and whenever something else has replaced the filter's
            // mesh, e.g. a sprite script regenerating it.
            bool ours = current == layer.OurMesh;
            // Nothing to do when our grid is showing and the scale hasn't changed.
            if (rootScale == layer.LastScale && ours)
                return;

            if (!ours && !layer.Resolved && IsUniformStretchLayer(layer))
            {
                layer.UniformStretch = true;
                layer.Resolved = true;
                return;
            }

            // A child quad without a sprite script, under a root that has its own layer, is fitted
            // to the root span instead of nine-sliced; the branch returns either way, so such a
            // layer never reaches RebuildLayer and retries each update until MatchRootSpan
            // succeeds.
            if (!ours && !layer.HasSpriteScript && layer != m_rootLayer && m_rootLayer != null && !layer.MatchRoot)
            {
                if (MatchRootSpan(layer))
                {
                    layer.MatchRoot = true;
                    layer.Resolved = true;
                    layer.LastScale = rootScale;
                }
                return;
            }

            // At scale 1 the plain quad already looks right, so the original mesh stays, or comes
            // back once the stretch goes, with a rescan to follow as after every other restore.
            if (IsUnitScale(rootScale))
            {
                // RestoreAll resets every layer here, not just this one.
                if (ours) { RestoreAll(); m_lastChildCount = -1; }
                layer.LastScale = rootScale;
                return;
            }

            // Only a four-vertex quad is sliced; our own 16-vertex grid passes because ours is
            // true.
            if (!ours && current.vertexCount != 4)
                return;

            RebuildLayer(layer, rootScale);
        }

        private static bool IsUnitScale(Vector3 s)
        {
            // Approximate comparison, so tiny float drift in an edited scale still counts as 1.
            return Mathf.Approximately(s.x, 1f) &&
                Mathf.Approximately(s.y, 1f) &&
                Mathf.Approximately(s.z, 1f);
        }

        private static bool IsUniformStretchLayer(Layer layer)
        {
            // Either sprite component can mark a layer; empty ids never match.
            if (layer.Sprite != null && !string.IsNullOrEmpty(layer.Sprite.Id) &&
                s_uniformStretchIds.Contains(layer.Sprite.Id))
                return true;
            if (layer.InSprite != null && !string.IsNullOrEmpty(layer.InSprite.SpriteName) &&
                s_uniformStretchIds.Contains(layer.InSprite.SpriteName))
                return true;
            return false;
        }

        // Replaces this quad with one centred on its own span but sized to the root mesh's XY span.
        // UVs are kept as they are.
        private bool MatchRootSpan(Layer layer) {
            if (m_rootLayer == null || m_rootLayer.Filter == null) return false;
            Mesh root = m_rootLayer.Filter.sharedMesh;
            Mesh src = layer.Filter.sharedMesh;
            // Only a four-vertex source is replaced, since its four UVs are copied onto the four
            // new corners by index.
            if (root == null || src == null || src.vertexCount != 4) return false;

            Vector3[] rv = root.vertices;
            if (rv.Length == 0) return false;
            // Root bounds cover every vertex, so a root already turned into a grid gives the same
            // span as its quad.
            float rMinX = rv[0].x, rMaxX = rv[0].x, rMinY = rv[0].y, rMaxY = rv[0].y;
            for (int i = 1; i < rv.Length; i++) {
                rMinX = Mathf.Min(rMinX, rv[i].x); rMaxX = Mathf.Max(rMaxX, rv[i].x);
                rMinY = Mathf.Min(rMinY, rv[i].y); rMaxY = Mathf.Max(rMaxY, rv[i].y);
            }

            Vector3[] sv = src.vertices;
            Vector2[] uv = src.uv;
            float sMinX = sv[0].x, sMaxX = sv[0].x, sMinY = sv[0].y, sMaxY = sv[0].y;
            for (int i = 1; i < sv.Length; i++) {
                sMinX = Mathf.Min(sMinX, sv[i].x); sMaxX = Mathf.Max(sMaxX, sv[i].x);
                sMinY = Mathf.Min(sMinY, sv[i].y); sMaxY = Mathf.Max(sMaxY, sv[i].y);
            }
            // Example: the root spans x -1..1, y -0.5..0.5 and the quad's centre is (0.2, 0), so
            // hx = 1 and hy = 0.5 and the new corners run over x -0.8..1.2, y -0.5..0.5, with z
            // flattened to 0.
            float cx = (sMinX + sMaxX) / 2f, cy = (sMinY + sMaxY) / 2f;
            float hx = (rMaxX - rMinX) / 2f, hy = (rMaxY - rMinY) / 2f;

            // Corners go bottom-left, top-left, top-right, bottom-right; triangles 0,1,2 and 2,3,0
            // cover the rectangle.
            Vector3[] target = new Vector3[] {
                new Vector3(cx - hx, cy - hy, 0f),
                new Vector3(cx - hx, cy + hy, 0f),
                new Vector3(cx + hx, cy + hy, 0f),
                new Vector3(cx + hx, cy - hy, 0f),
            };

            Mesh glass = new Mesh();
            glass.name = "FrameNineSlice_Glass";
            glass.vertices = target;
            glass.uv = uv;
            glass.triangles = new int[] { 0, 1, 2, 2, 3, 0 };
            glass.RecalculateNormals();
            glass.RecalculateBounds();

            // A previous replacement is freed before the new one is installed; the original stays
            // in OriginalMesh.
            if (layer.OurMesh != null)
                Destroy(layer.OurMesh);
            layer.Filter.sharedMesh = glass;
            layer.OurMesh = glass;
            return true;
        }

        private void RebuildLayer(Layer layer, Vector3 rootScale)
        {
            Mesh src = layer.Filter.sharedMesh;
            Vector3[] verts = src.vertices;
            Vector2[] uv = src.uv;
            // The source is the quad or, at a new scale, our own grid: both span the same bounds.
            if (verts.Length < 4 || uv.Length != verts.Length) return;

            float minX = verts[0].x, maxX = verts[0].x, minY = verts[0].y, maxY = verts[0].y;
            for (int i = 1; i < verts.Length; i++) {
                minX = Mathf.Min(minX, verts[i].x); maxX = Mathf.Max(maxX, verts[i].x);
                minY = Mathf.Min(minY, verts[i].y); maxY = Mathf.Max(maxY, verts[i].y);
            }
            float minU = uv[0].x, maxU = uv[0].x, minV = uv[0].y, maxV = uv[0].y;
            for (int i = 1; i < uv.Length; i++) {
                minU = Mathf.Min(minU, uv[i].x); maxU = Mathf.Max(maxU, uv[i].x);
                minV = Mathf.Min(minV, uv[i].y); maxV = Mathf.Max(maxV, uv[i].y);
            }

            // A near-zero scale axis is treated as 1 to avoid dividing by zero; negative scales
            // use their magnitude.
            float sx = Mathf.Abs(rootScale.x) < 1e-5f ? 1f : Mathf.Abs(rootScale.x);
            float sy = Mathf.Abs(rootScale.y) < 1e-5f ? 1f : Mathf.Abs(rootScale.y);
            float width = maxX - minX, height = maxY - minY;
            if (width <= 0f || height <= 0f) return;

            // Example: a 1x1 quad at scale (3, 1) gives cw = 1/3/3 ≈ 0.111 and ch = 1/3, so after
            // the x3 stretch each corner column is 0.333 wide, as at scale 1. At scale 0.5, cw
            // would be 0.667; the clamp sets it to 0.5, so the borders meet and the centre column
            // has zero width rather than inverting.
            float cw = width / 3f / sx, ch = height / 3f / sy;
            if (cw * 2f > width) cw = width / 2f;
            if (ch * 2f > height) ch = height / 2f;

            float innerMinX = minX + cw, innerMaxX = maxX - cw;
            float innerMinY = minY + ch, innerMaxY = maxY - ch;
            // Texture coordinates always split into equal thirds, so the border texels land on the
            // shrunken border cells and only the middle cells stretch.
            float cu = (maxU - minU) / 3f, cv = (maxV - minV) / 3f;
            float innerMinU = minU + cu, innerMaxU = maxU - cu;
            float innerMinV = minV + cv, innerMaxV = maxV - cv;

            float[] xs = new float[] { minX, innerMinX, innerMaxX, maxX };
            float[] ys = new float[] { minY, innerMinY, innerMaxY, maxY };
            float[] us = new float[] { minU, innerMinU, innerMaxU, maxU };
            float[] vs = new float[] { minV, innerMinV, innerMaxV, maxV };

            // Vertex index is y*4 + x over the 4x4 lattice, row by row from minY.
            Vector3[] nv = new Vector3[16];
            Vector2[] nu = new Vector2[16];
            int idx = 0;
            for (int y = 0; y < 4; y++) {
                for (int x = 0; x < 4; x++) {
                    nv[idx] = new Vector3(xs[x], ys[y], 0f);
                    nu[idx] = new Vector2(us[x], vs[y]);
                    idx++;
                }
            }

            int[] indices = new int[54];
            int t = 0;
            for (int y = 0; y < 3; y++) {
                for (int x = 0; x < 3; x++) {
                    // For cell (x, y), i0 is bottom-left, i1 bottom-right, i3 top-left and i2
                    // top-right; 9 cells times 2 triangles times 3 indices gives 54.
                    int i0 = y * 4 + x, i1 = i0 + 1;
                    int i2 = i0 + 5, i3 = i0 + 4;
                    indices[t++] = i0; indices[t++] = i3; indices[t++] = i2;
                    indices[t++] = i2; indices[t++] = i1; indices[t++] = i0;
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = "FrameNineSlice";
            mesh.vertices = nv;
            mesh.uv = nu;
            mesh.triangles = indices;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            Mesh prior = layer.Filter.sharedMesh;
            // The outgoing mesh is freed if it is our previous grid or a sprite script's generated
            // mesh; a plain layer's original is kept for RestoreAll.
            if (prior != null && prior != mesh && (prior == layer.OurMesh || layer.HasSpriteScript))
                Destroy(prior);

            // Also frees an older grid of ours that is no longer on the filter.
            if (layer.OurMesh != null && layer.OurMesh != prior)
                Destroy(layer.OurMesh);
            layer.Filter.sharedMesh = mesh;
            layer.OurMesh = mesh;
            // Recording the scale lets UpdateLayer skip frames where it hasn't changed.
            layer.LastScale = rootScale;
        }

        private void RestoreAll()
        {
            foreach (Layer layer in m_layers)
            {
                if (layer.OurMesh != null)
                {
                    if (layer.Filter != null)
                    {
                        // Sprite-backed layers are regenerated by their scripts rather than from
                        // OriginalMesh.
                        if (layer.Sprite != null)
                        {
                            layer.OurMesh = null;
                            layer.Sprite.RebuildMesh();
                        }
                        else if (layer.InSprite != null)
                        {
                            layer.OurMesh = null;
                            layer.InSprite.CreateMesh();
                        }
                        else if (layer.Filter.sharedMesh == layer.OurMesh && layer.OriginalMesh != null)
                        {
                            layer.Filter.sharedMesh = layer.OriginalMesh;
                        }
                    }
                    if (layer.OurMesh != null)
                    {
                        Destroy(layer.OurMesh);
                        layer.OurMesh = null;
                    }
                    // Zeroing LastScale stops the unchanged-scale shortcut in UpdateLayer from
                    // skipping the next build.
                    layer.LastScale = Vector3.zero;
                }
            }
        }

        // One entry per enumerated MeshFilter.
        private class Layer {
            public MeshFilter Filter;
            public Sprite Sprite;
            public INSerializedSprite InSprite;
            /// <summary>
            /// Captured by UpdateLayer the first time it sees a mesh on the filter.
            /// </summary>
            public Mesh OriginalMesh;
            /// <summary>
            /// The mesh this component created for the layer and currently owns; null when there is
            /// none.
            /// </summary>
            public Mesh OurMesh;
            /// <summary>
            /// True when the layer's mesh comes from a sprite script, which RestoreAll asks to
            /// regenerate it.
            /// </summary>
            public bool HasSpriteScript { get { return Sprite != null || InSprite != null; } }
            /// <summary>
            /// Scale the current grid was built for; zero when nothing is built.
            /// </summary>
            public Vector3 LastScale = Vector3.zero;
            public bool UniformStretch;  // decided once: this layer keeps the normal quad-stretch path
            public bool MatchRoot;       // non-root layer adopted the root's span once
            public bool Resolved;        // once true the layer skips the stretch detection
        }
    }
}
