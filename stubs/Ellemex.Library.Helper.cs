// Stand-in for the host's library helper assembly (Ellemex.Library.Helper): a work queue on the
// thread pool, a queue bounded in length and a thread of its own that runs work in call order.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Threading;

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

    /// <summary>
    /// Runs each piece of work in call order on its own thread (a plain thread with a blocking
    /// queue, no WPF Dispatcher). BeginInvoke hands back no operation (null).
    /// </summary>
    public sealed class BackgroundThreadWithDispatcher
    {
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private readonly Thread thread;

        public BackgroundThreadWithDispatcher(string name, ApartmentState apartmentState)
        {
            thread = new Thread(Run) { Name = name, IsBackground = true };
            thread.SetApartmentState(apartmentState);
            thread.Start();
        }

        public DispatcherOperation BeginInvoke(Action action)
        {
            work.Add(action);
            return null;
        }

        /// <summary>Runs the work on this thread and waits for it; its exception is rethrown here.</summary>
        public void Invoke(Action action)
        {
            if (Thread.CurrentThread == thread)
            {
                action();
                return;
            }
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        error = ExceptionDispatchInfo.Capture(ex);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            error?.Throw();
        }

        /// <summary>The thread ends once the work already queued has run.</summary>
        public void Close()
        {
            work.CompleteAdding();
        }

        private void Run()
        {
            foreach (Action action in work.GetConsumingEnumerable())
            {
                action();
            }
        }
    }
}
