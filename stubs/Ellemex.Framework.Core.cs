// Stand-in for the host's core framework assembly (Ellemex.Framework.Core): a record of the objects
// of one kind that were created and are still alive, for finding leaks.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Ellemex.Framework.Core
{
    /// <summary>Weak references to the objects of a type that were created, for tracing how many live.</summary>
    public class LifetimeSurveyor<T> where T : class
    {
        private List<WeakReference> created;

        public void AddCreated(T item)
        {
            if (created == null)
            {
                Interlocked.CompareExchange(ref created, new List<WeakReference>(), null);
            }
            lock (created)
            {
                created.RemoveAll(reference => !reference.IsAlive);
                created.Add(new WeakReference(item));
                Debug.WriteLine("{0} alive: {1}", typeof(T).Name, created.Count);
            }
        }
    }
}
