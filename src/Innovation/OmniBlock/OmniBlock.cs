/*
 * Holds one command block's saved settings (its Python source, trigger, interval, permission,
 * enabled flag and optional grid anchor) next to runtime state that NonSerialized keeps out of
 * serialization. EnsureRuntime creates the interpreter, data dictionary and log on first need, and
 * ResetRuntimeState drops or clears them. GetCompiledModule keeps one parsed tree that is reused
 * while the source text stays exactly the same. NewId builds ids from a strictly increasing tick
 * value plus a random suffix, and OmniBlockLogRing keeps only the newest entries up to its
 * capacity.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innovation.OmniBlock
{
    // 「活着的那一小块」：命令方块。每个方块独立的一份 Python 代码 + 触发方式 + 权限等级 + 一块独立数据字典。
    public sealed class OmniBlock
    {
        /// <summary>
        /// FindBlockById matches this ordinally, and SyncAnchoredBlocks uses it to pair tags read
        /// from parts with entries already in the manager's list.
        /// </summary>
        public string Id = string.Empty;          // 跨处保持一致，找回用
        public string Name = "命令方块";
        public string Code = string.Empty;        // Python 源码
        public OmniTrigger Trigger;
        /// <summary>
        /// FixedUpdate treats any value below 1 as 1, while TriggerLabel shows the raw number.
        /// </summary>
        public int EveryN = 5;                    // EveryNFrames 用，物理帧数
        public OmniPermission Permission = OmniPermission.Control;
        public bool Enabled = true;

        /// <summary>
        /// When set, the three coordinates are compared with a part's CoordX, CoordY and LayerIndex
        /// to find the part this block belongs to.
        /// </summary>
        public bool HasAnchor;                    // 是否绑定到载具上的一个固定网格格
        public int AnchorX;
        public int AnchorY;
        public int AnchorLayer = 1;

        // ---------------------------------------------------------------------
        // 运行时状态（不序列化，存档默认就不带这些 NonSerialized 字段）
        // ---------------------------------------------------------------------
        [NonSerialized] public PyInterpreter Interpreter;
        [NonSerialized] public PyValue DataDict;              // 这个方块自己的字典节点
        [NonSerialized] public BasePart AnchorPart;           // 绑定的原部件（每次绑定/恢复时刷新）
        /// <summary>
        /// Reset to 0 after each successful run; when it reaches the manager's
        /// ErrorDisableThreshold, AutoDisabled is set.
        /// </summary>
        [NonSerialized] public int ErrorStreak;               // 连续出错计数
        [NonSerialized] public string LastError;
        [NonSerialized] public bool StartFired;
        [NonSerialized] public int FrameCounter;              // EveryNFrames 计数（FixedUpdate 里）
        [NonSerialized] public bool AutoDisabled;             // 连续出错过多后自动停用
        [NonSerialized] public float CreatedRealtime;

        // 日志环形缓冲（最近 N 条）
        [NonSerialized] public OmniBlockLogRing Log;

        // ---------------------------------------------------------------------
        // 已解析的语法树缓存
        // ---------------------------------------------------------------------
        // Code 解析只在第一帧 / 源码变化时做一次，后续每帧直接执行这棵 PyStmtList —— 省掉每帧 GC 的 AST 节点。
        [NonSerialized] private string m_compiledSource;
        /// <summary>
        /// Paired with m_compiledSource: the tree is valid only for that exact source string.
        /// </summary>
        [NonSerialized] private PyStmtList m_compiledModule;

        /// <summary>取编译好的模块：Code 变了就重新解析（原来的解析错误也从这里抛出），否则直接复用。</summary>
        public PyStmtList GetCompiledModule()
        {
            // Ordinal comparison, so any change to Code, even whitespace, forces a re-parse.
            if (m_compiledModule != null && string.Equals(m_compiledSource, Code, StringComparison.Ordinal))
            {
                return m_compiledModule;
            }
            // If Parse throws, neither field is assigned, so the mismatch remains and every later
            // call parses again and rethrows the error instead of caching it.
            m_compiledModule = PyParser.Parse(Code);
            m_compiledSource = Code;
            return m_compiledModule;
        }

        /// <summary>源码被代码面板改写时调用：下一帧重新解析成新语法树。</summary>
        public void InvalidateCompiledModule()
        {
            m_compiledModule = null;
            m_compiledSource = null;
        }

        private static readonly object s_idLock = new object();
        private static readonly System.Random s_idRandom = new System.Random();
        private static long s_lastIdTicks;

        public static string NewId()
        {
            lock (s_idLock)
            {
                long ticks = DateTime.UtcNow.Ticks;
                // Keeps ticks strictly increasing under the lock: two calls that both read tick T
                // produce T and T+1.
                if (ticks <= s_lastIdTicks) ticks = s_lastIdTicks + 1;
                s_lastIdTicks = ticks;
                // Drops the first six hex digits of the tick value and appends a random value from
                // 0 to 0xFFF, written as one to three hex digits.
                return "b" + ticks.ToString("x").Substring(6) + s_idRandom.Next(0, 0x1000).ToString("x");
            }
        }

        public void EnsureRuntime()
        {
            if (Interpreter == null)
            {
                Interpreter = new PyInterpreter();
            }
            // A DataDict that exists but is not a dict is replaced with a fresh empty one.
            if (DataDict == null || DataDict.Type != PyType.Dict)
            {
                DataDict = PyValue.NewDict();
            }
            if (Log == null)
            {
                Log = new OmniBlockLogRing(120);
            }
        }

        public void ResetRuntimeState()
        {
            // Only runtime state is reset: saved fields and CreatedRealtime stay as they are, and
            // the Log object is kept but emptied.
            Interpreter = null;
            DataDict = null;
            ErrorStreak = 0;
            LastError = null;
            StartFired = false;
            FrameCounter = 0;
            AutoDisabled = false;
            AnchorPart = null;
            // 语法树缓存只跟源码走，新一局顺手清掉。
            InvalidateCompiledModule();
            if (Log != null) Log.Clear();
        }

        public string TriggerLabel()
        {
            switch (Trigger)
            {
                case OmniTrigger.EveryFixed: return "每物理帧";
                case OmniTrigger.EveryFrame: return "每帧";
                case OmniTrigger.OnStart: return "启动时";
                case OmniTrigger.EveryNFrames: return "每 " + EveryN + " 物理帧";
                case OmniTrigger.OnTouch: return "点击触发";
                default: return "手动";
            }
        }

        public string PermissionLabel()
        {
            switch (Permission)
            {
                case OmniPermission.Read: return "只读";
                case OmniPermission.Control: return "控制";
                default: return "世界";
            }
        }
    }

    // 环形日志（最近 N 条）
    public sealed class OmniBlockLogRing
    {
        public enum Level { Info, Warn, Error }

        public struct Entry
        {
            public float Time;
            public Level Level;
            public string Text;
        }

        private readonly int m_capacity;
        private readonly List<Entry> m_entries = new List<Entry>();

        public OmniBlockLogRing(int capacity)
        {
            m_capacity = capacity;
        }

        public IReadOnlyList<Entry> Entries => m_entries;

        public void Add(Level level, string text)
        {
            // Each entry is stamped with real time since startup, so entries keep advancing even
            // when game time is paused.
            m_entries.Add(new Entry { Time = Time.realtimeSinceStartup, Level = level, Text = text });
            if (m_entries.Count > m_capacity)
            {
                // Trims from the front, so the oldest entries go first; with capacity 120, the
                // 121st Add removes the entry at index 0.
                m_entries.RemoveRange(0, m_entries.Count - m_capacity);
            }
        }

        public void Clear()
        {
            m_entries.Clear();
        }
    }
}
