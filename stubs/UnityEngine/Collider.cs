// Stand-in for Unity's colliders. No physics engine: a collider has a shape and world bounds
// (computed for real) that the raycasts of Physics test.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>World-space bounds of the shape.</summary>
        public virtual Bounds bounds => TransformBounds(transform, Vector3.zero, Vector3.zero);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !bounds.IntersectRay(ray, out float d) || d > maxDistance) return false;
            // Only distance and collider are filled here; Unity's RaycastHit also carries the hit
            // point, the normal and more.
            hitInfo = new RaycastHit { distance = d, collider = this };
            return true;
        }

        /// <summary>The axis-aligned world box around a local box of that center and size.</summary>
        internal static Bounds TransformBounds(Transform t, Vector3 center, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            var b = new Bounds(t.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
            return b;
        }
    }

    public class PhysicMaterial : Object { }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => TransformBounds(transform, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                return new Bounds(transform.TransformPoint(center), new Vector3(r, r, r) * 2f);
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        public override Bounds bounds
        {
            get
            {
                Vector3 size = new Vector3(radius * 2f, radius * 2f, radius * 2f);
                size[direction] = Mathf.Max(height, radius * 2f);
                return TransformBounds(transform, center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Stored only: nothing here reads convex. In Unity, setting it makes the collider use a
        /// convex hull of the mesh.
        /// </summary>
        public bool convex { get; set; }
        public override Bounds bounds
            => sharedMesh == null ? base.bounds : TransformBounds(transform, sharedMesh.bounds.center, sharedMesh.bounds.size);
    }

    public struct RaycastHit
    {
        public float distance { get; set; }
        public Collider collider { get; set; }
    }
}
