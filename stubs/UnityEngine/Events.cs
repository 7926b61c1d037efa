// Stand-in for UnityEngine.Events: UnityEvent with the listeners added at run time (not copied by
// Instantiate, as in Unity).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] private readonly List<UnityAction> m_Listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_Listeners.Add(call);
        public void RemoveListener(UnityAction call) => m_Listeners.Remove(call);
        public void RemoveAllListeners() => m_Listeners.Clear();

        /// <summary>Calls each listener in the order added.</summary>
        public void Invoke()
        {
            foreach (UnityAction call in m_Listeners.ToArray()) call();
        }
    }
}
