// Stand-in for UnityEngine.GameObject: components, the active flags and the messages that
// follow them (Awake, OnEnable, OnDisable), and the component queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        private bool m_ActiveSelf = true;
        /// <summary>Set while a clone is being built, so no message runs before it is whole.</summary>
        internal bool m_UnderConstruction;

        /// <summary>
        /// Any int is kept here; Unity only accepts layers 0 to 31 and reports an error for others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is kept, and CompareTag is a plain string comparison; Unity only accepts tags
        /// defined in the project and reports an error for others.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false) { }

        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (Type t in components) AddComponent(t);
        }

        internal GameObject(string name, bool underConstruction)
        {
            this.name = name;
            m_UnderConstruction = underConstruction;
            var t = new Transform();
            t.m_GameObject = this;
            m_Components.Add(t);
            Player.RegisterGameObject(this);
        }

        public Transform transform => (Transform)m_Components[0];

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf) return false;
                Transform p = transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        /// <summary>Whether messages may run for it: active, alive and whole.</summary>
        internal bool IsLive => activeInHierarchy && !IsUnderConstruction;

        internal bool IsUnderConstruction
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (t.gameObject.m_UnderConstruction) return true;
                return false;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            var before = HierarchyStates();
            m_ActiveSelf = value;
            ApplyHierarchyChange(before);
        }

        // ------------------------------------------------------------ hierarchy activation

        /// <summary>Live state of every object of this hierarchy before a change.</summary>
        internal List<KeyValuePair<GameObject, bool>> HierarchyStates()
        {
            var list = new List<KeyValuePair<GameObject, bool>>();
            CollectStates(transform, list);
            return list;
        }

        private static void CollectStates(Transform t, List<KeyValuePair<GameObject, bool>> list)
        {
            list.Add(new KeyValuePair<GameObject, bool>(t.gameObject, t.gameObject.IsLive));
            for (int i = 0; i < t.childCount; i++) CollectStates(t.GetChild(i), list);
        }

        /// <summary>Sends Awake/OnEnable to what became live and OnDisable to what stopped.</summary>
        internal static void ApplyHierarchyChange(List<KeyValuePair<GameObject, bool>> before)
        {
            foreach (var pair in before)
            {
                GameObject go = pair.Key;
                bool now = go.IsLive;
                if (pair.Value && !now) go.Deactivated();
                else if (!pair.Value && now) go.Activated();
            }
        }

        internal void Activated()
        {
            foreach (Component c in m_Components.ToArray())
                if (c is MonoBehaviour mb && !c.m_Destroyed) mb.BecameLive();
        }

        private void Deactivated()
        {
            foreach (Component c in m_Components.ToArray())
                if (c is MonoBehaviour mb && !c.m_Destroyed) mb.StoppedBeingLive();
        }

        /// <summary>After a clone or a load: messages for the whole hierarchy, parents first.</summary>
        internal void AwakenHierarchy()
        {
            var all = HierarchyStates();
            foreach (var pair in all) pair.Key.m_UnderConstruction = false;
            foreach (var pair in all)
                if (pair.Key.IsLive) pair.Key.Activated();
        }

        // ------------------------------------------------------------ components

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transform)) return transform;
                return ReplaceTransform(componentType);
            }
            foreach (Type required in RequiredComponents(componentType))
                if (GetComponent(required) == null) AddComponent(required);
            var c = (Component)ObjectCloner.NewInstance(componentType);
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour mb && IsLive) mb.BecameLive();
            return c;
        }

        internal void AddComponentSilently(Component c)
        {
            c.m_GameObject = this;
            if (c is Transform t) { Transform old = transform; old.MoveStateTo(t); m_Components[0] = t; Player.TransformReplaced(old, t); }
            else m_Components.Add(c);
        }

        private Transform ReplaceTransform(Type type)
        {
            var t = (Transform)ObjectCloner.NewInstance(type);
            t.m_GameObject = this;
            Transform old = transform;
            old.MoveStateTo(t);
            m_Components[0] = t;
            Player.TransformReplaced(old, t);
            return t;
        }

        private static IEnumerable<Type> RequiredComponents(Type type)
        {
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (rc.m_Type0 != null) yield return rc.m_Type0;
            }
        }

        internal void RemoveComponent(Component c) => m_Components.Remove(c);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t) results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            Component own = GetComponent(type);
            if (own != null) return own;
            Transform t = transform;
            for (int i = 0; i < t.childCount; i++)
            {
                Component found = t.GetChild(i).gameObject.GetComponentInChildren(type, includeInactive);
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(transform, includeInactive, results);
        }

        private static void CollectInChildren<T>(Transform t, bool includeInactive, List<T> results)
        {
            GameObject go = t.gameObject;
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components)
                if (!c.m_Destroyed && c is T item) results.Add(item);
            for (int i = 0; i < t.childCount; i++) CollectInChildren(t.GetChild(i), includeInactive, results);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null && !found.Equals(null)) return found;
            }
            return default(T);
        }

        public bool CompareTag(string tag) => this.tag == tag;

        /// <summary>The active object of that name, or a path of names from a root.</summary>
        public static GameObject Find(string name)
        {
            string path = name.TrimStart('/');
            foreach (GameObject go in Player.AllGameObjects())
            {
                if (!go.activeInHierarchy) continue;
                string full = go.transform.GetPath();
                if (full == path) return go;
                if (!name.StartsWith("/") && (path.IndexOf('/') < 0 ? go.name == path : full.EndsWith("/" + path))) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.CreatePrimitiveMesh(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return go;
        }

        // ------------------------------------------------------------ destruction

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            bool wasLive = IsLive;
            Transform t = transform;
            for (int i = t.childCount - 1; i >= 0; i--) t.GetChild(i).gameObject.DestroyNow();
            if (wasLive) Deactivated();
            m_Destroyed = true;
            for (int i = m_Components.Count - 1; i >= 1; i--) m_Components[i].DestroyNow();
            t.Detach();
            t.m_Destroyed = true;
            Player.UnregisterGameObject(this);
        }
    }
}
