// Stand-in for UnityEngine.Transform: the parent/child hierarchy and local/world
// position, rotation and scale, computed for real.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Vector3 m_LocalPosition;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;
        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal List<Transform> m_Children = new List<Transform>();

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        /// <summary>
        /// Setting forward here takes the shortest arc from the world forward axis
        /// (FromToRotation). Unity instead uses Quaternion.LookRotation, which keeps the up axis
        /// upright, so the roll can differ.
        /// </summary>
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.FromToRotation(Vector3.forward, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return m_Parent == null ? local : m_Parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = m_Parent == null ? p : m_Parent.InverseTransformPoint(p);
            return DivideScale(Quaternion.Inverse(m_LocalRotation) * (local - m_LocalPosition), m_LocalScale);
        }

        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 local = m_LocalRotation * Vector3.Scale(m_LocalScale, v);
            return m_Parent == null ? local : m_Parent.TransformVector(local);
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 local = m_Parent == null ? v : m_Parent.InverseTransformVector(v);
            return DivideScale(Quaternion.Inverse(m_LocalRotation) * local, m_LocalScale);
        }

        private static Vector3 DivideScale(Vector3 v, Vector3 s)
            => new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);

        // ------------------------------------------------------------ hierarchy

        public Transform parent { get => m_Parent; set => SetParent(value, true); }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index) => m_Children[index];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_Parent) return;
            for (Transform t = p; t != null; t = t.m_Parent)
                if (t == this) { Debug.LogError("Cannot make a transform a child of itself."); return; }
            var before = m_GameObject.HierarchyStates();
            SetParentSilently(p, worldPositionStays);
            GameObject.ApplyHierarchyChange(before);
        }

        /// <summary>Reparents without messages (the caller sends them).</summary>
        internal void SetParentSilently(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            Detach();
            m_Parent = p;
            if (p != null) p.m_Children.Add(this);
            Player.RootsChanged(this, p == null);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                localScale = p == null ? scale : DivideScale(scale, p.lossyScale);
            }
        }

        internal void Detach()
        {
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = null;
        }

        /// <summary>Hands this transform's place to a replacement (RectTransform).</summary>
        internal void MoveStateTo(Transform t)
        {
            t.m_LocalPosition = m_LocalPosition;
            t.m_LocalRotation = m_LocalRotation;
            t.m_LocalScale = m_LocalScale;
            t.m_Parent = m_Parent;
            if (m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(this)] = t;
            t.m_Children = m_Children;
            foreach (Transform c in m_Children) c.m_Parent = t;
            m_Children = new List<Transform>();
            m_Parent = null;
            m_Destroyed = true;
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.m_Children)
                    if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
                if (t == p) return true;
            return false;
        }

        private List<Transform> Siblings => m_Parent != null ? m_Parent.m_Children : null;

        public void SetSiblingIndex(int index)
        {
            List<Transform> s = Siblings;
            if (s == null) { Player.SetRootIndex(this, index); return; }
            s.Remove(this);
            s.Insert(Mathf.Clamp(index, 0, s.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>Names from the root down, joined by '/'.</summary>
        internal string GetPath() => m_Parent == null ? name : m_Parent.GetPath() + "/" + name;

        /// <summary>
        /// Enumerates a copy of the children list taken at the call. Unity's enumerator reads
        /// GetChild by index as it goes, so reparenting children inside a foreach can visit
        /// different children there than here.
        /// </summary>
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }
}
