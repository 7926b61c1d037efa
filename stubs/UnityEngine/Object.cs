// Stand-in for UnityEngine.Object: identity, Unity's "fake null" after Destroy, Destroy,
// Instantiate (a clone of the serialized state) and the object queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int s_nextInstanceId = 1;
        private readonly int m_InstanceID = s_nextInstanceId++;
        private string m_Name = "";
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal bool m_DestroyPending;

        public HideFlags hideFlags { get; set; }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";

        public int GetInstanceID() => m_InstanceID;

        /// <summary>True while the object is alive: not null and not destroyed.</summary>
        public static implicit operator bool(Object exists) => !IsNull(exists);

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null), yNull = ReferenceEquals(y, null);
            if (xNull && yNull) return true;
            if (yNull) return x.m_Destroyed;
            if (xNull) return y.m_Destroyed;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_Destroyed;
        }

        public override int GetHashCode() => m_InstanceID;

        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        // ------------------------------------------------------------ destruction

        public static void Destroy(Object obj)
        {
            // Unity also has Destroy(obj, t), which waits t seconds; this stub offers no delayed
            // overload.
            if (IsNull(obj) || obj.m_DestroyPending) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            obj.m_DestroyPending = true;
            Player.ScheduleDestroy(obj);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // allowDestroyingAssets is ignored here, while Unity refuses to destroy an asset
            // unless it is true.
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        /// <summary>Runs the destruction: components first get OnDisable and OnDestroy.</summary>
        internal virtual void DestroyNow()
        {
            m_Destroyed = true;
        }

        /// <summary>No scene is loaded here after the first: nothing to keep.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ------------------------------------------------------------ instantiation

        public static T Instantiate<T>(T original) where T : Object => (T)CloneWith(original, null, false, null, null);
        /// <summary>
        /// Unity also has Instantiate overloads taking a position and rotation. None is offered
        /// here, so these calls always pass null for CloneWith's position and rotation.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneWith(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneWith(original, parent, worldPositionStays, null, null);

        private static Object CloneWith(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            try { return CloneObject(original, parent, worldPositionStays, position, rotation); }
            finally { Profiling.Recorder.Sample("Instantiate", start); }
        }

        private static Object CloneObject(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            GameObject sourceObject = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceObject == null)
            {
                Object copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone = ObjectCloner.CloneHierarchy(sourceObject, map);
            clone.name = sourceObject.name + "(Clone)";
            Transform t = clone.transform;
            if (parent != null) t.SetParentSilently(parent, false);
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            if (parent != null && worldPositionStays && !position.HasValue)
            {
                Transform src = sourceObject.transform;
                t.position = src.position;
                t.rotation = src.rotation;
            }
            clone.AwakenHierarchy();
            return original is GameObject ? clone : (Object)map[original];
        }

        /// <summary>Copy of a non-scene object (mesh, material, texture, ScriptableObject).</summary>
        internal virtual Object CloneAsset()
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            Object copy = (Object)ObjectCloner.NewInstance(GetType());
            ObjectCloner.CopyFields(this, copy, map);
            return copy;
        }

        // ------------------------------------------------------------ queries

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            foreach (Object o in Player.FindAll(type, includeInactive)) return o;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Player.FindAll(typeof(T), includeInactive)) list.Add((T)o);
            return list.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity also has CreateInstance(string className); this stub takes only a type.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)ObjectCloner.NewInstance(type);
            Player.RegisterAsset(so);
            Player.SendMessageTo(so, "Awake");
            Player.SendMessageTo(so, "OnEnable");
            return so;
        }
    }
}
