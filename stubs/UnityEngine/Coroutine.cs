// Stand-in for Unity's coroutines and yield instructions; the player loop (Player.cs) resumes them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntil = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_WaitUntil) return true;
                m_WaitUntil = -1f;
                return false;
            }
        }
        public override void Reset() { m_WaitUntil = -1f; }
    }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Unity's AsyncOperation also has progress, priority and allowSceneActivation; here there
        /// is only isDone, which Complete sets.
        /// </summary>
        private bool m_IsDone;
        public bool isDone => m_IsDone;
        /// <summary>
        /// A handler added after Complete never runs here; Unity calls a handler added after
        /// completion at once.
        /// </summary>
        public event Action<AsyncOperation> completed;

        internal void Complete()
        {
            if (m_IsDone) return;
            m_IsDone = true;
            completed?.Invoke(this);
        }
    }

    /// <summary>A running routine: a stack of nested enumerators and what the top one waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        private readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal int m_SteppedFrame = -1;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }

        internal void Stop()
        {
            m_Done = true;
            m_Stack.Clear();
        }

        /// <summary>Runs until the next yield that waits, or the end.</summary>
        internal void Step()
        {
            m_SteppedFrame = Time.frameCount;
            m_Wait = null;
            while (!m_Done && m_Stack.Count > 0)
            {
                IEnumerator top = m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish();
                    return;
                }
                if (m_Done) return;
                if (!moved)
                {
                    m_Stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    m_Stack.Push(nested);
                    continue;
                }
                m_Wait = y;
                return;
            }
            Finish();
        }

        private void Finish()
        {
            m_Done = true;
            m_Stack.Clear();
            m_Owner?.m_Coroutines.Remove(this);
        }

        /// <summary>Whether the wait is over at the point of the frame that phase names.</summary>
        internal bool ReadyAt(Player.Phase phase)
        {
            if (m_Done) return false;
            switch (m_Wait)
            {
                case WaitForEndOfFrame _: return phase == Player.Phase.EndOfFrame;
                case WaitForFixedUpdate _: return phase == Player.Phase.AfterFixedUpdate;
                case Coroutine other: return phase == Player.Phase.AfterUpdate && other.m_Done;
                case AsyncOperation op: return phase == Player.Phase.AfterUpdate && op.isDone;
                default: return phase == Player.Phase.AfterUpdate && m_SteppedFrame != Time.frameCount;
            }
        }
    }
}
