// Stand-in for Unity's legacy Animation: clips of transform curves, played by the player loop
// after Update, forward or backward by the state's speed, and sampled onto the object and its
// children (linear between keys). A clip stops at its end (or at its start when played backward).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public sealed class AnimationCurve
    {
        private readonly Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys) { m_Keys = keys; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        /// <summary>
        /// Values are interpolated linearly between keys, where Unity shapes each segment with the
        /// keys' tangents; only curves made by Linear agree with Unity.
        /// </summary>
        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            for (int i = 1; i < m_Keys.Length; i++)
                if (time <= m_Keys[i].time)
                    return Mathf.Lerp(m_Keys[i - 1].value, m_Keys[i].value, (time - m_Keys[i - 1].time) / (m_Keys[i].time - m_Keys[i - 1].time));
            return m_Keys[m_Keys.Length - 1].value;
        }

        internal float EndTime => m_Keys.Length > 0 ? m_Keys[m_Keys.Length - 1].time : 0f;
    }

    public sealed class AnimationClip : Object
    {
        internal readonly List<(string Path, string Property, AnimationCurve Curve)> m_Curves = new List<(string, string, AnimationCurve)>();

        /// <summary>
        /// Not checked here; Unity's legacy Animation component does not play a clip unless it is
        /// marked legacy.
        /// </summary>
        public bool legacy { get; set; }
        public float length { get; private set; }

        /// <summary>Animates a Transform property (localPosition, localScale or localEulerAngles, then .x/.y/.z) of the object at that path.</summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            m_Curves.Add((relativePath, propertyName, curve));
            length = Mathf.Max(length, curve.EndTime);
        }

        internal void Sample(Transform root, float time)
        {
            foreach (var c in m_Curves)
            {
                Transform t = string.IsNullOrEmpty(c.Path) ? root : root.Find(c.Path);
                if (t == null) continue;
                string[] p = c.Property.Split('.');
                int axis = p[1] == "x" ? 0 : p[1] == "y" ? 1 : 2;
                float value = c.Curve.Evaluate(time);
                switch (p[0])
                {
                    case "localPosition": { Vector3 v = t.localPosition; v[axis] = value; t.localPosition = v; break; }
                    case "localScale": { Vector3 v = t.localScale; v[axis] = value; t.localScale = v; break; }
                    case "localEulerAngles": { Vector3 v = t.localEulerAngles; v[axis] = value; t.localEulerAngles = v; break; }
                }
            }
        }
    }

    public sealed class AnimationState
    {
        public string name { get; internal set; }
        public AnimationClip clip { get; internal set; }
        public bool enabled { get; set; }
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public float length => clip.length;
    }

    public sealed class Animation : Behaviour
    {
        private static readonly List<Animation> s_animations = new List<Animation>();
        [NonSerialized] private readonly List<AnimationState> m_States = new List<AnimationState>();

        public Animation() { lock (s_animations) s_animations.Add(this); }

        public AnimationState this[string name] => m_States.Find(s => s.name == name);

        public void AddClip(AnimationClip clip, string newName) => m_States.Add(new AnimationState { name = newName, clip = clip });

        public bool Play(string animation)
        {
            AnimationState state = this[animation];
            if (state == null) return false;
            foreach (AnimationState s in m_States) s.enabled = s == state;
            return true;
        }

        /// <summary>The player loop's animation step, after Update.</summary>
        internal static void StepAll(float deltaTime)
        {
            Animation[] all;
            lock (s_animations)
            {
                s_animations.RemoveAll(a => a.m_Destroyed);
                all = s_animations.ToArray();
            }
            foreach (Animation a in all)
            {
                if (!a.isActiveAndEnabled) continue;
                foreach (AnimationState s in a.m_States)
                {
                    if (!s.enabled) continue;
                    s.time += s.speed * deltaTime;
                    bool ended = s.speed >= 0f ? s.time >= s.length : s.time <= 0f;
                    s.clip.Sample(a.transform, Mathf.Clamp(s.time, 0f, s.length));
                    if (ended) { s.enabled = false; s.time = 0f; }
                }
            }
        }
    }
}
