/*
 * Swaps a frame part's flat quad for a triangle or arch whenever PartPhysicsOverride reports a
 * non-zero frame shape for the part, and undoes every change when that shape returns to 0. Each
 * LateUpdate compares CurrentShape with the cached m_shape. A change, or OnShapeApplied resetting
 * m_shape to -1, makes Build regenerate the rim, glass and collider from the quad captured in
 * m_source, while a drop to 0 calls Restore. FrameNineSlice checks IsActiveOn and stands aside
 * while a shape is active, so the two don't edit the mesh at the same time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innovation
{
    // Replaces a frame part's quad with a triangle or arch outline: a rim band drawn as quads, an
    // inner glass polygon on the Foreground/Background children, and a convex MeshCollider in
    // place of the BoxCollider. Driven from LateUpdate, watching the part's MeshFilter.sharedMesh.
    public sealed class FrameShape : MonoBehaviour
    {
        /// <summary>
        /// Rim width as a fraction of the quad's smaller side, and of the texture span for the
        /// rim's UV strip.
        /// </summary>
        private const float Band = 0.13f;
        /// <summary>
        /// Number of edges on the arc; the path holds one more point than this.
        /// </summary>
        private const int ArcSegments = 32;

        private MeshFilter m_filter;
        private Sprite m_sprite;
        /// <summary>
        /// The quad captured before any change; Build reads its bounds, and Restore puts it back
        /// when there is no Sprite.
        /// </summary>
        private Mesh m_source;
        private Mesh m_visual;
        /// <summary>
        /// -1 before the first LateUpdate or after OnShapeApplied, forcing a Build, or a single
        /// Restore when the shape is 0.
        /// </summary>
        private int m_shape = -1;
        private int m_childCount = -1;
        private BoxCollider m_box;
        private MeshCollider m_collider;
        private Mesh m_collisionMesh;
        /// <summary>
        /// Parallel arrays indexed Foreground then Background: the filters, their meshes from
        /// Awake, and the glass meshes built here.
        /// </summary>
        private MeshFilter[] m_glassFilters;
        private Mesh[] m_glassSources;
        private Mesh[] m_glassMeshes;

        public static bool IsActiveOn(Transform t)
        {
            // A null transform or a missing component counts as inactive.
            FrameShape shape = t != null ? t.GetComponent<FrameShape>() : null;
            return shape != null && shape.CurrentShape != 0;
        }

        private int CurrentShape
        {
            get
            {
                BasePart part = GetComponent<BasePart>();
                PartPhysicsOverride po = PartPhysicsOverride.Find(part);
                // Shape is 0 when the override is missing or the part can't use frame shapes.
                if (po == null || !PartPhysicsOverride.IsFrameShapeAvailable(part)) return 0;
                return po.FrameShape;
            }
        }

        private void Awake()
        {
            m_filter = GetComponent<MeshFilter>();
            m_sprite = GetComponent<Sprite>();
            m_box = GetComponent<BoxCollider>();
            m_collider = GetComponent<MeshCollider>();
            // The glass meshes are only handled when both the "Foreground" and "Background" children exist.
            Transform foreground = transform.Find("Foreground");
            Transform background = transform.Find("Background");
            if (foreground != null && background != null)
            {
                m_glassFilters = new MeshFilter[] { foreground.GetComponent<MeshFilter>(), background.GetComponent<MeshFilter>() };
                m_glassSources = new Mesh[m_glassFilters.Length];
                m_glassMeshes = new Mesh[m_glassFilters.Length];
                for (int i = 0; i < m_glassFilters.Length; i++)
                {
                    if (m_glassFilters[i] != null)
                        m_glassSources[i] = m_glassFilters[i].sharedMesh;
                }
            }
            // Instance subscription, removed again in OnDestroy.
            PartPhysicsOverride.ShapeApplied += OnShapeApplied;
        }

        private void OnDestroy()
        {
            PartPhysicsOverride.ShapeApplied -= OnShapeApplied;
            Restore();
            if (m_collisionMesh != null)
                Destroy(m_collisionMesh);
        }

        private void OnShapeApplied(BasePart part)
        {
            // Only this part's event matters; the reset to -1 rebuilds on the next LateUpdate,
            // picking up a new lossy scale for the band.
            if (part != GetComponent<BasePart>()) return;
            m_shape = -1;
        }

        private void LateUpdate()
        {
            int shape = CurrentShape;
            if (shape == 0)
            {
                // Restores once on the change to 0; this also runs on the first frame, since
                // m_shape starts at -1, and re-enables the BoxCollider.
                if (m_shape != 0)
                    Restore();
                m_shape = 0;
                return;
            }
            // Both are needed: Build draws into the filter, disables the box and reads its depth.
            if (m_filter == null || m_box == null) return;

            if (m_source == null)
            {
                Mesh m = m_filter.sharedMesh;
                // Waits until the filter shows a four-vertex quad; captured once and kept until
                // Restore clears it.
                if (m == null || m.vertexCount != 4) return;
                m_source = m;
            }

            if (shape != m_shape || m_visual == null)
            {
                Build(shape);
                m_shape = shape;
            }
        }

        private void Restore()
        {
            // The mesh is only replaced if ours is still showing, so a mesh set by something else
            // survives.
            if (m_filter != null && m_visual != null && m_filter.sharedMesh == m_visual)
            {
                if (m_sprite != null)
                    m_sprite.RebuildMesh();
                else
                    m_filter.sharedMesh = m_source;
            }
            if (m_visual != null)
                Destroy(m_visual);
            m_visual = null;
            if (m_glassFilters != null)
            {
                for (int i = 0; i < m_glassFilters.Length; i++)
                {
                    if (m_glassFilters[i] != null && m_glassSources[i] != null)
                        m_glassFilters[i].sharedMesh = m_glassSources[i];
                    if (m_glassMeshes[i] != null)
                        Destroy(m_glassMeshes[i]);
                    m_glassMeshes[i] = null;
                }
            }
            // Physics goes back to the box.
            if (m_box != null)
                m_box.enabled = true;
            if (m_collider != null)
                m_collider.enabled = false;
            // Clearing the source makes the next activation capture whatever quad is showing at
            // that point.
            m_source = null;
            m_shape = 0;
        }

        // Shape 1: right triangle over the quad's bounds. Otherwise: a half-circle arc on the quad's
        // bottom edge. The inner outline is offset inward by a band of 13% of the quad's smaller side,
        // divided by the larger lossy scale axis.
        private void Build(int shape)
        {
            if (m_source == null) return;
            Vector3[] v = m_source.vertices;
            Vector2[] u = m_source.uv;
            if (v.Length != 4 || u.Length != 4) return;
            // Bounds come from vertices 0 and 2, so the quad must have its minimum corner at index
            // 0 and its maximum at index 2.
            float minX = v[0].x, maxX = v[2].x, minY = v[0].y, maxY = v[2].y;
            float minU = u[0].x, maxU = u[2].x, minV = u[0].y, maxV = u[2].y;

            List<Vector2> path = new List<Vector2>();
            if (shape == 1)
            {
                // Counter-clockwise, with the right angle at top-left (minX, maxY) and the
                // hypotenuse from bottom-left to top-right.
                path.Add(new Vector2(minX, minY));
                path.Add(new Vector2(maxX, maxY));
                path.Add(new Vector2(minX, maxY));
            }
            else
            {
                // Arc centred on the bottom edge with radius half the width, so its height is
                // halfWidth whatever the quad's height; i = 0 gives (maxX, minY), i = 32 gives
                // (minX, minY), and the closing edge between them forms the base.
                float halfWidth = (maxX - minX) * 0.5f;
                float centerX = (minX + maxX) * 0.5f;
                for (int i = 0; i <= ArcSegments; i++)
                {
                    float angle = Mathf.PI * i / ArcSegments;
                    path.Add(new Vector2(centerX + halfWidth * Mathf.Cos(angle), minY + halfWidth * Mathf.Sin(angle)));
                }
            }

            float largerScale = Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Abs(transform.lossyScale.y));
            // Example: a 1x2 quad with lossy scale (2, 1) gives 1 * 0.13 / 2 = 0.065 local units,
            // which is 0.13 world units along x. The 0.001 floor avoids division by zero.
            float amount = Mathf.Min(maxX - minX, maxY - minY) * Band / Mathf.Max(largerScale, 0.001f);
            Vector2[] inner = OffsetInward(path, amount);

            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            for (int i = 0; i < path.Count; i++)
            {
                // Each outline edge, including the closing one, gets four unshared vertices, so
                // UVs don't have to agree at the corners.
                int next = (i + 1) % path.Count;
                Vector2 outer0 = path[i];
                Vector2 outer1 = path[next];
                Vector2 inner1 = inner[next];
                Vector2 inner0 = inner[i];
                float rimU = 0f;
                float plateU = 1f;
                // For mostly horizontal edges, U runs along the edge across the full texture width
                // and V covers a strip barU tall from minV; other edges swap the axes.
                float barU = Mathf.Abs(outer1.x - outer0.x) > Mathf.Abs(outer1.y - outer0.y) ? (maxV - minV) * Band : (maxU - minU) * Band;
                bool verticalSpan = Mathf.Abs(outer1.x - outer0.x) > Mathf.Abs(outer1.y - outer0.y);
                Vector2[] quad = new Vector2[] { outer0, outer1, inner1, inner0 };
                float[] uPos = new float[] { rimU, plateU, plateU, rimU };
                for (int j = 0; j < 4; j++)
                {
                    float y = j < 2 ? 0f : 1f;
                    uvs.Add(verticalSpan
                        ? new Vector2(Mathf.Lerp(minU, maxU, uPos[j]), Mathf.Lerp(minV, minV + barU, y))
                        : new Vector2(Mathf.Lerp(minU, minU + barU, y), Mathf.Lerp(minV, maxV, uPos[j])));
                    verts.Add(quad[j]);
                }
                // Two triangles over outer0, outer1, inner1, inner0.
                int bl = verts.Count - 4;
                tris.Add(bl); tris.Add(bl + 1); tris.Add(bl + 2);
                tris.Add(bl + 2); tris.Add(bl + 3); tris.Add(bl);
            }

            if (m_visual != null)
                Destroy(m_visual);
            m_visual = new Mesh { name = "FrameShapeVisual" };
            m_visual.SetVertices(verts);
            m_visual.SetUVs(0, uvs);
            m_visual.SetTriangles(tris, 0);
            m_visual.RecalculateNormals();
            m_visual.RecalculateBounds();
            m_filter.sharedMesh = m_visual;
            BuildGlass(inner);

            // The box is replaced by a MeshCollider of the outer outline, extruded to the box's
            // depth.
            m_box.enabled = false;
            BuildCollider(path, m_box.size.z);
        }

        private void BuildGlass(Vector2[] polygon)
        {
            if (m_glassFilters == null) return;
            for (int i = 0; i < m_glassFilters.Length; i++)
            {
                MeshFilter filter = m_glassFilters[i];
                if (filter == null) continue;
                Vector3[] verts = new Vector3[polygon.Length];
                Vector2[] uv = new Vector2[polygon.Length];
                for (int j = 0; j < polygon.Length; j++)
                {
                    verts[j] = new Vector3(polygon[j].x, polygon[j].y, 0f);
                    // Vertex 0 samples U = 0 and all others U = 1, at mid height.
                    uv[j] = new Vector2(j == 0 ? 0f : 1f, 0.5f);
                }
                // A fan from vertex 0 over the inner outline: one triangle for the triangle shape,
                // 31 for the 33-point arch.
                int[] tris = new int[(polygon.Length - 2) * 3];
                for (int j = 0; j < polygon.Length - 2; j++)
                {
                    tris[j * 3] = 0;
                    tris[j * 3 + 1] = j + 1;
                    tris[j * 3 + 2] = j + 2;
                }
                if (m_glassMeshes[i] != null)
                    Destroy(m_glassMeshes[i]);
                Mesh mesh = new Mesh { name = "FrameShapeGlass" };
                mesh.vertices = verts;
                mesh.uv = uv;
                mesh.triangles = tris;
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                m_glassMeshes[i] = mesh;
                filter.sharedMesh = mesh;
            }
        }

        private static Vector2[] OffsetInward(List<Vector2> p, float amount)
        {
            Vector2[] result = new Vector2[p.Count];
            for (int i = 0; i < p.Count; i++)
            {
                Vector2 prev = p[(i + p.Count - 1) % p.Count];
                Vector2 current = p[i];
                Vector2 next = p[(i + 1) % p.Count];
                Vector2 edgeA = (current - prev).normalized;
                Vector2 edgeB = (next - current).normalized;
                // Left-hand normals point inward because both paths run counter-clockwise.
                Vector2 normalA = new Vector2(-edgeA.y, edgeA.x);
                Vector2 normalB = new Vector2(-edgeB.y, edgeB.x);
                Vector2 direction = (normalA + normalB).normalized;
                // Dividing by the cosine between the bisector and the edge normal keeps both
                // adjacent edges exactly amount away: at a right-angle corner the dot is 0.707, so
                // the point moves 1.414 × amount. The 0.2 floor caps the move at 5 × amount at
                // very sharp corners.
                float denominator = Mathf.Max(0.2f, Vector2.Dot(direction, normalA));
                result[i] = current + direction * (amount / denominator);
            }
            return result;
        }

        private void BuildCollider(List<Vector2> p, float depth)
        {
            if (m_collider == null)
                m_collider = gameObject.AddComponent<MeshCollider>();

            int n = p.Count;
            Vector3[] verts = new Vector3[n * 2];
            // Vertices 0..n-1 form the back face at -depth/2, and n..2n-1 the front face at
            // +depth/2.
            for (int i = 0; i < n; i++)
            {
                verts[i] = new Vector3(p[i].x, p[i].y, -depth / 2f);
                verts[i + n] = new Vector3(p[i].x, p[i].y, depth / 2f);
            }
            List<int> tris = new List<int>();
            // Both caps are fans from their first vertex, wound in opposite directions.
            for (int i = 1; i < n - 1; i++)
            {
                tris.Add(0); tris.Add(i + 1); tris.Add(i);
                tris.Add(n); tris.Add(n + i); tris.Add(n + i + 1);
            }
            for (int i = 0; i < n; i++)
            {
                int next = (i + 1) % n;
                tris.Add(i); tris.Add(next); tris.Add(next + n);
                tris.Add(next + n); tris.Add(i + n); tris.Add(i);
            }

            if (m_collisionMesh != null)
                Destroy(m_collisionMesh);
            m_collisionMesh = new Mesh { name = "FrameShapeCollider" };
            m_collisionMesh.vertices = verts;
            m_collisionMesh.triangles = tris.ToArray();
            m_collisionMesh.RecalculateBounds();
            m_collider.sharedMesh = null;
            m_collider.sharedMesh = m_collisionMesh;
            // Marked convex; the collider is then enabled in place of the box.
            m_collider.convex = true;
            m_collider.enabled = true;
        }
    }
}
