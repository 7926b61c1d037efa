/*
 * Provides chained lexical scopes for variable lookup and assignment, plus exceptions that act as
 * break, continue and return signals; the break and continue signals are single shared instances,
 * while the return signal carries its value in a field.
 */
using System;
using System.Collections.Generic;

namespace Innovation.OmniBlock
{
    // 词法作用域，使用链式结构：
    // 查找时沿链上溯，赋值时优先在最近的定义位置赋值，找不到则在当前作用域定义。
    public sealed class PyScope
    {
        public readonly PyScope Parent;
        /// <summary>
        /// Ordinal comparison keeps names case-sensitive and culture-independent.
        /// </summary>
        public readonly Dictionary<string, PyValue> Vars = new Dictionary<string, PyValue>(StringComparer.Ordinal);

        public PyScope(PyScope parent = null)
        {
            Parent = parent;
        }

        /// <summary>
        /// Searches outward from this scope, so inner bindings shadow outer ones; if no scope has
        /// the name, value is set to null.
        /// </summary>
        public bool TryGet(string name, out PyValue value)
        {
            for (var s = this; s != null; s = s.Parent)
            {
                if (s.Vars.TryGetValue(name, out value)) return true;
            }
            value = null;
            return false;
        }

        public void SetLocal(string name, PyValue value)
        {
            Vars[name] = value;
        }

        /// <summary>
        /// Rebinds in the nearest scope that holds the name: with x only in the root, assigning
        /// from a child updates the root, and an unknown name is created here.
        /// </summary>
        public void Assign(string name, PyValue value)
        {
            for (var s = this; s != null; s = s.Parent)
            {
                if (s.Vars.ContainsKey(name))
                {
                    s.Vars[name] = value;
                    return;
                }
            }
            Vars[name] = value;
        }

        public PyScope Root
        {
            get
            {
                var s = this;
                while (s.Parent != null) s = s.Parent;
                return s;
            }
        }
    }

    internal sealed class PyBreakSignal : Exception
    {
        public static readonly PyBreakSignal Instance = new PyBreakSignal();
    }

    internal sealed class PyContinueSignal : Exception
    {
        public static readonly PyContinueSignal Instance = new PyContinueSignal();
    }

    internal sealed class PyReturnSignal : Exception
    {
        public PyValue Value;
    }
}
