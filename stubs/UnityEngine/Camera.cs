// Stand-in for UnityEngine.Camera: orthographic projection between world, viewport and screen
// computed for real (nothing is rendered).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> s_cameras = new List<Camera>();

        public Camera() { lock (s_cameras) s_cameras.Add(this); }

        /// <summary>
        /// Every camera here projects orthographically. Unity's Camera also has a perspective mode,
        /// chosen by orthographic and fieldOfView, which this stub lacks.
        /// </summary>
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public Rect pixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);
        public float aspect => pixelRect.height > 0f ? pixelRect.width / pixelRect.height : 1f;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in Live()) if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public static Camera[] allCameras => Live().ToArray();

        private static List<Camera> Live()
        {
            var list = new List<Camera>();
            lock (s_cameras)
            {
                s_cameras.RemoveAll(c => c.m_Destroyed);
                foreach (Camera c in s_cameras) if (c.isActiveAndEnabled) list.Add(c);
            }
            list.Sort((a, b) => a.depth.CompareTo(b.depth));
            return list;
        }

        private Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        private Vector3 ToWorld(Vector3 local) => transform.position + transform.rotation * local;
        private float HalfHeight => orthographicSize;
        private float HalfWidth => orthographicSize * aspect;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = ToLocal(position);
            return new Vector3(l.x / HalfWidth * 0.5f + 0.5f, l.y / HalfHeight * 0.5f + 0.5f, l.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
            => ToWorld(new Vector3((position.x - 0.5f) * 2f * HalfWidth, (position.y - 0.5f) * 2f * HalfHeight, position.z));

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            Rect r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector3 v = ScreenToViewportPoint(position);
            return new Ray(ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane)), transform.forward);
        }
    }
}
