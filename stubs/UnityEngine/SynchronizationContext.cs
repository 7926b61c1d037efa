// Stand-in for Unity's main-thread SynchronizationContext: while the player loop runs a frame it is
// the current context, so an await begun in a script resumes on the player loop; work posted from
// other threads waits in a queue that the player loop runs once a frame, after Update and its
// coroutines. Outside a frame the thread keeps whatever context it had.
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine
{
    internal sealed class UnitySynchronizationContext : SynchronizationContext
    {
        private static readonly UnitySynchronizationContext s_context = new UnitySynchronizationContext();
        private static readonly ConcurrentQueue<(SendOrPostCallback, object)> s_pending = new ConcurrentQueue<(SendOrPostCallback, object)>();
        private static Thread s_mainThread;

        /// <summary>Makes the calling thread the main thread and the context current; returns the one it replaces.</summary>
        internal static SynchronizationContext Enter()
        {
            SynchronizationContext previous = Current;
            s_mainThread = Thread.CurrentThread;
            SetSynchronizationContext(s_context);
            return previous;
        }

        public override void Post(SendOrPostCallback d, object state) => s_pending.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == s_mainThread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Post(_ => { try { d(state); } finally { done.Set(); } }, null);
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs the work posted so far; an exception is logged, as Unity does.</summary>
        internal static void RunPending()
        {
            int count = s_pending.Count;
            while (count-- > 0 && s_pending.TryDequeue(out var work))
            {
                try { work.Item1(work.Item2); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }

        internal static void Clear() => s_pending.Clear();
    }
}
