using System;
using System.Collections.Generic;

namespace Innovation.Net
{
    /// <summary>
    /// Nested "current contraption" scope.
    ///
    /// Instead of threading the contraption through every API, the caller enters
    /// a scope and everything downstream asks <see cref="Current"/>.
    ///
    /// Scopes nest (contraption A's script calls a function on contraption B),
    /// hence a stack. The stack is a plain static list shared by all callers.
    /// </summary>
    public static class ContraptionScope<T> where T : class
    {
        /// <summary>Maximum nesting depth. Deeper is treated as an Enter/Exit mismatch.</summary>
        public const int MaxDepth = 16;

        /// <summary>
        /// Static fields exist once per closed generic type, so each T has its own stack. The list
        /// is not thread-local, so all threads share it.
        /// </summary>
        private static readonly List<T> s_stack = new List<T>(4);

        /// <summary>The innermost contraption in the scope stack, or null when none is in scope.</summary>
        public static T Current
        {
            get { return s_stack.Count > 0 ? s_stack[s_stack.Count - 1] : null; }
        }

        /// <summary>True if at least one contraption is in scope.</summary>
        public static bool IsScoped
        {
            get { return s_stack.Count > 0; }
        }

        /// <summary>Current nesting depth, for diagnostics.</summary>
        public static int Depth
        {
            get { return s_stack.Count; }
        }

        /// <summary>Pushes a contraption onto the scope stack.</summary>
        /// <param name="contraption">Must not be null.</param>
        public static ScopeToken Enter(T contraption)
        {
            if (contraption == null)
                throw new ArgumentNullException("contraption");
            // The check runs before Add, so the stack never holds more than MaxDepth entries; the
            // seventeenth nested Enter throws.
            if (s_stack.Count >= MaxDepth)
                throw new InvalidOperationException(
                    "载具作用域嵌套超过 " + MaxDepth + " 层：说明某处压栈后没有弹出（Enter/Exit 不配对）。继续下去会让'当前载具'永久错位，所以在这里就暴露出来。");
            s_stack.Add(contraption);
            return new ScopeToken(contraption);
        }

        /// <summary>Pops the innermost scope. The argument must match it, otherwise Enter/Exit are mismatched.</summary>
        public static void Exit(T contraption)
        {
            if (s_stack.Count == 0)
                throw new InvalidOperationException("载具作用域: 栈已空却调用了 Exit —— Enter/Exit 不配对。");
            int top = s_stack.Count - 1;
            // This compares references, so an equal but distinct object does not match. On a
            // mismatch the stack is left unchanged.
            if (!ReferenceEquals(s_stack[top], contraption))
                throw new InvalidOperationException(
                    "载具作用域: Exit 的对象与栈顶不一致 —— Enter/Exit 不配对或顺序颠倒。（这种错误若被容忍，会让'当前载具'悄悄错位，表现为随机操作错对象。）");
            s_stack.RemoveAt(top);
        }

        /// <summary>
        /// The contraption currently in scope, or <paramref name="fallback"/> when nothing is.
        /// </summary>
        public static T Resolve(T fallback)
        {
            T current = Current;
            return current != null ? current : fallback;
        }

        /// <summary>
        /// Disposable token returned by <see cref="Enter"/>, used with a using statement so scopes
        /// cannot leak on an early return or a throwing call.
        /// </summary>
        public struct ScopeToken : IDisposable
        {
            private readonly T m_contraption;

            internal ScopeToken(T contraption)
            {
                m_contraption = contraption;
            }

            /// <summary>Pops this token's scope.</summary>
            public void Dispose()
            {
                // A default ScopeToken holds null, so disposing it does nothing. Disposing the
                // same token twice calls Exit twice, and the second call throws unless that object
                // is again on top.
                if (m_contraption != null)
                    Exit(m_contraption);
            }
        }
    }
}
