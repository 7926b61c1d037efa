// Stand-in for the Unity player: the object registry and the player loop that the host drives
// frame by frame (Frame), with the script messages, coroutines, the legacy animations, the OnGUI
// pass, deferred Destroy and the [RuntimeInitializeOnLoadMethod] calls in Unity's order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Player
    {
        public enum Phase { AfterFixedUpdate, AfterUpdate, EndOfFrame }

        private static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        private static readonly List<Transform> s_roots = new List<Transform>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> s_assets = new List<Object>();
        private static readonly List<Object> s_destroyQueue = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Set by Application.Quit: the host ends its loop.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Called in each fixed step after FixedUpdate: the physics stand-in's step.</summary>
        internal static Action<float> s_physicsStep;

        // ------------------------------------------------------------ registry

        internal static void RegisterGameObject(GameObject go)
        {
            s_gameObjects.Add(go);
            s_roots.Add(go.transform);
        }

        internal static void UnregisterGameObject(GameObject go)
        {
            s_gameObjects.Remove(go);
            s_roots.Remove(go.transform);
        }

        internal static void RegisterAsset(Object o) => s_assets.Add(o);
        internal static void RegisterBehaviour(MonoBehaviour mb) => s_behaviours.Add(mb);
        internal static void UnregisterBehaviour(MonoBehaviour mb) => s_behaviours.Remove(mb);

        internal static void RootsChanged(Transform t, bool isRoot)
        {
            s_roots.Remove(t);
            if (isRoot) s_roots.Add(t);
        }

        internal static void SetRootIndex(Transform t, int index)
        {
            RootsChanged(t, false);
            s_roots.Insert(Mathf.Clamp(index, 0, s_roots.Count), t);
        }

        internal static void TransformReplaced(Transform old, Transform t)
        {
            int i = s_roots.IndexOf(old);
            if (i >= 0) s_roots[i] = t;
        }

        /// <summary>The root objects of the scene, in order.</summary>
        public static GameObject[] Roots() => s_roots.Select(t => t.m_GameObject).Where(go => !go.m_Destroyed && !go.IsUnderConstruction).ToArray();

        internal static IEnumerable<GameObject> AllGameObjects() => s_gameObjects.ToArray();

        /// <summary>Live objects: game objects, their components and the assets.</summary>
        public static long LiveObjectCount
        {
            get
            {
                long n = s_assets.Count;
                foreach (GameObject go in s_gameObjects) n += 1 + go.m_Components.Count;
                return n;
            }
        }

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (GameObject go in s_gameObjects.ToArray())
            {
                if (go.m_Destroyed || go.IsUnderConstruction || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) { yield return go; continue; }
                foreach (Component c in go.m_Components.ToArray())
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
            }
            foreach (Object o in s_assets.ToArray())
                if (!o.m_Destroyed && type.IsInstanceOfType(o)) yield return o;
        }

        // ------------------------------------------------------------ messages

        private static MethodInfo FindMethod(Type type, string name)
        {
            lock (s_methods)
            {
                if (s_methods.TryGetValue((type, name), out MethodInfo m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                {
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0 && !x.IsGenericMethodDefinition);
                    if (m != null) break;
                }
                s_methods[(type, name)] = m;
                return m;
            }
        }

        /// <summary>Calls the message if the object's script has it; an exception is logged, as Unity does.</summary>
        internal static object SendMessageTo(object target, string method)
        {
            MethodInfo m = FindMethod(target.GetType(), method);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        // ------------------------------------------------------------ destroy

        internal static void ScheduleDestroy(Object obj) => s_destroyQueue.Add(obj);

        private static void RunDestroys()
        {
            foreach (Object obj in s_destroyQueue.ToArray())
            {
                s_destroyQueue.Remove(obj);
                long start = System.Diagnostics.Stopwatch.GetTimestamp();
                obj.DestroyNow();
                Profiling.Recorder.Sample("Destroy", start);
            }
        }

        // ------------------------------------------------------------ the frame

        /// <summary>Runs one frame of the player loop, deltaTime seconds after the last, with Unity's main-thread context current.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            System.Threading.SynchronizationContext previous = UnitySynchronizationContext.Enter();
            try { RunFrame(deltaTime); }
            finally { System.Threading.SynchronizationContext.SetSynchronizationContext(previous); }
        }

        private static void RunFrame(float deltaTime)
        {
            Time.s_frameCount++;
            Profiling.Recorder.NextFrame();
            Time.s_unscaledDeltaTime = deltaTime;
            Time.s_unscaledTime += deltaTime;
            Time.s_deltaTime = Math.Min(deltaTime, Time.maximumDeltaTime) * Time.timeScale;
            Time.s_time += Time.s_deltaTime;

            RunStarts();
            while (Time.timeScale > 0f && Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-6f)
            {
                Time.s_fixedTime += Time.fixedDeltaTime;
                Time.s_inFixedStep = true;
                try
                {
                    ForEachLive("FixedUpdate");
                    s_physicsStep?.Invoke(Time.fixedDeltaTime);
                    ResumeCoroutines(Phase.AfterFixedUpdate);
                }
                finally
                {
                    Time.s_inFixedStep = false;
                }
            }

            RunStarts();
            ForEachLive("Update");
            ResumeCoroutines(Phase.AfterUpdate);
            Animation.StepAll(Time.s_deltaTime);
            UnitySynchronizationContext.RunPending();
            ForEachLive("LateUpdate");
            RunDestroys();
            GUI.Pass(() => ForEachLive("OnGUI"));
            ResumeCoroutines(Phase.EndOfFrame);
            Input.EndFrame();
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
            {
                if (mb.m_Started || !mb.isActiveAndEnabled) continue;
                mb.m_Started = true;
                if (SendMessageTo(mb, "Start") is IEnumerator routine && mb.isActiveAndEnabled) mb.StartCoroutine(routine);
            }
        }

        private static void ForEachLive(string message)
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
                if (mb.m_Started && mb.isActiveAndEnabled) SendMessageTo(mb, message);
        }

        private static void ResumeCoroutines(Phase phase)
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
            {
                if (mb.m_Destroyed || mb.m_Coroutines.Count == 0) continue;
                foreach (Coroutine co in mb.m_Coroutines.ToArray())
                    if (co.ReadyAt(phase)) co.Step();
            }
        }

        // ------------------------------------------------------------ start-up

        /// <summary>Calls the assembly's [RuntimeInitializeOnLoadMethod] methods of that load type.</summary>
        public static void RunInitializers(Assembly assembly, RuntimeInitializeLoadType loadType)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            // Types run in ordinal order of their full names, so the order is fixed here. Unity
            // guarantees no order among these methods.
            foreach (Type type in types.OrderBy(t => t.FullName, StringComparer.Ordinal))
            {
                foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attr == null || attr.loadType != loadType) continue;
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                }
            }
        }

        /// <summary>Destroys every object and restarts the clocks: a new, empty player.</summary>
        public static void Reset()
        {
            foreach (GameObject go in s_gameObjects.ToArray())
                if (!go.m_Destroyed && go.transform.parent == null) go.DestroyNow();
            foreach (Object o in s_assets) o.m_Destroyed = true;
            s_gameObjects.Clear();
            s_roots.Clear();
            s_behaviours.Clear();
            s_assets.Clear();
            s_destroyQueue.Clear();
            UnitySynchronizationContext.Clear();
            QuitRequested = false;
            Time.s_time = Time.s_fixedTime = Time.s_unscaledTime = 0f;
            Time.s_frameCount = 0;
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            Input.Clear();
        }
    }
}
