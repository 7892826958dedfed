// Stand-in for the host's library helper assembly (Ellemex.Library.Helper): a work queue on the
// thread pool and a queue bounded in length.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Ellemex.Library.Helper
{
    public static class SimpleTaskThreadPool
    {
        public static void QueueUserWorkItem(Action action)
        {
            ThreadPool.QueueUserWorkItem(_ => action());
        }

        /// <summary>The name only labels the work; it runs as the unnamed overload does.</summary>
        public static void QueueUserWorkItem(string name, Action action)
        {
            QueueUserWorkItem(action);
        }
    }

    /// <summary>A queue that drops its oldest items to keep at most the given number.</summary>
    public class LimitedQueue<T> : Queue<T>
    {
        private readonly int limit;

        public LimitedQueue(int limit)
        {
            this.limit = limit;
        }

        public new void Enqueue(T item)
        {
            base.Enqueue(item);
            while (Count > limit)
            {
                Dequeue();
            }
        }
    }
}
