// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: the script messages
// (Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy) and coroutines,
// driven by the player loop (Player.cs).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }

        internal override string GetName() => (object)m_GameObject != null ? m_GameObject.name : base.GetName();
        internal override void SetName(string value) { if ((object)m_GameObject != null) m_GameObject.name = value; else base.SetName(value); }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            OnDestroying();
            m_Destroyed = true;
            m_GameObject?.RemoveComponent(this);
        }

        /// <summary>What a component does as it goes (a behaviour's OnDisable and OnDestroy).</summary>
        internal virtual void OnDestroying() { }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                bool before = isActiveAndEnabled;
                m_Enabled = value;
                bool after = isActiveAndEnabled;
                if (before != after) EnabledChanged(after);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.IsLive;

        internal virtual void EnabledChanged(bool nowEnabled) { }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_Started;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        /// <summary>The object became active in the hierarchy (or was added to an active one).</summary>
        internal void BecameLive()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                Player.RegisterBehaviour(this);
                Player.SendMessageTo(this, "Awake");
                if (m_Destroyed || !m_GameObject.IsLive) return;
            }
            if (enabled) Player.SendMessageTo(this, "OnEnable");
        }

        internal void StoppedBeingLive()
        {
            StopAllCoroutines();
            if (enabled && m_Awoken) Player.SendMessageTo(this, "OnDisable");
        }

        internal override void EnabledChanged(bool nowEnabled)
        {
            if (!m_Awoken) return;
            Player.SendMessageTo(this, nowEnabled ? "OnEnable" : "OnDisable");
        }

        internal override void OnDestroying()
        {
            if (isActiveAndEnabled && m_Awoken) Player.SendMessageTo(this, "OnDisable");
            StopAllCoroutines();
            if (m_Awoken) Player.SendMessageTo(this, "OnDestroy");
            Player.UnregisterBehaviour(this);
        }

        // ------------------------------------------------------------ coroutines

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
            m_Coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_Coroutines.ToArray()) co.Stop();
            m_Coroutines.Clear();
        }
    }
}
