// Stand-in for the media server engine's COM foundation library (NMCoFoundationLib): file times, event
// queues and subscriptions, string lists, metadata containers and sequential streams.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace NMCoFoundationLib
{
    public struct _FILETIME
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    }

    public struct _LARGE_INTEGER
    {
        public long QuadPart;
    }

    /// <summary>What a subscriber hands in with its queue; events carry it back.</summary>
    public interface INMCFEventContext
    {
    }

    public interface INMCFEvent
    {
        object GetContext();
    }

    public interface INMCFNamedEvent : INMCFEvent
    {
        string GetName();
    }

    public interface INMCFEventQueue
    {
        bool HasEvents();

        /// <summary>Takes the oldest event off the queue; null when it is empty.</summary>
        INMCFEvent PeekEvent();
    }

    public interface INMCFEventSubscription
    {
        void Unsubscribe();
    }

    public interface INMCFConstStringList
    {
        int GetCount();
        string GetItem(int index);
    }

    public interface INMCFStringVariantDictionary
    {
        object GetValue(string key);
    }

    public interface INMCFStringVariantDictionaryEnumerator
    {
        uint Count { get; }
        string GetKey();
        object GetValue();
        bool MoveNext();
    }

    public interface INMCFPropertyContainer
    {
        /// <summary>The value stored under the property id, or null.</summary>
        object GetValue(int id);
    }

    public interface INMCFPropertyContainer2 : INMCFPropertyContainer
    {
        void SetString(int id, string value);
        void SetDimension(int id, int width, int height);
        void SetDouble(int id, double value);
        void SetInt64(int id, long value);
        void SetLong(int id, int value);
        void SetTimeStamp(int id, _FILETIME value);
        void SetBoolean(int id, bool value);
    }

    public interface INMCFMediaObjectMetaData
    {
        INMCFPropertyContainer GetGeneralMetaData();

        /// <summary>Inserts an empty stream container at the index; a negative index appends.</summary>
        void AddStream(int index);

        INMCFPropertyContainer GetStreamMetaData(int index);
    }

    public interface ISequentialStream
    {
        void Read(byte[] pv, uint cb, out uint pcbRead);
        void Write(byte[] pv, uint cb, out uint pcbWritten);
    }

    /// <summary>A queue of events, safe to post to and drain from different threads.</summary>
    public class NMCFEventQueueClass : INMCFEventQueue
    {
        private readonly Queue<INMCFEvent> events = new Queue<INMCFEvent>();

        public bool HasEvents()
        {
            lock (events)
            {
                return events.Count > 0;
            }
        }

        public INMCFEvent PeekEvent()
        {
            lock (events)
            {
                return events.Count > 0 ? events.Dequeue() : null;
            }
        }

        public void PostEvent(INMCFEvent item)
        {
            lock (events)
            {
                events.Enqueue(item);
            }
        }
    }

    public class NMCFNamedEventClass : INMCFNamedEvent
    {
        private readonly string name;
        private readonly object context;

        public NMCFNamedEventClass(string name, object context)
        {
            this.name = name;
            this.context = context;
        }

        public string GetName()
        {
            return name;
        }

        public object GetContext()
        {
            return context;
        }
    }

    public class NMCFConstStringListClass : INMCFConstStringList
    {
        private readonly List<string> items;

        public NMCFConstStringListClass(IEnumerable<string> items)
        {
            this.items = new List<string>(items);
        }

        public int GetCount()
        {
            return items.Count;
        }

        public string GetItem(int index)
        {
            return items[index];
        }
    }

    public class NMCFPropertyContainerClass : INMCFPropertyContainer2
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public object GetValue(int id)
        {
            values.TryGetValue(id, out object value);
            return value;
        }

        public void SetString(int id, string value) { values[id] = value; }

        /// <summary>Kept as "WIDTHxHEIGHT", the form of a DIDL-Lite resolution.</summary>
        public void SetDimension(int id, int width, int height) { values[id] = width + "x" + height; }

        public void SetDouble(int id, double value) { values[id] = value; }

        public void SetInt64(int id, long value) { values[id] = value; }

        public void SetLong(int id, int value) { values[id] = value; }

        public void SetTimeStamp(int id, _FILETIME value) { values[id] = value; }

        public void SetBoolean(int id, bool value) { values[id] = value; }
    }

    public class NMCFMediaObjectMetaDataClass : INMCFMediaObjectMetaData
    {
        private readonly NMCFPropertyContainerClass general = new NMCFPropertyContainerClass();
        private readonly List<NMCFPropertyContainerClass> streams = new List<NMCFPropertyContainerClass>();

        public INMCFPropertyContainer GetGeneralMetaData()
        {
            return general;
        }

        public void AddStream(int index)
        {
            if (index < 0 || index >= streams.Count)
            {
                streams.Add(new NMCFPropertyContainerClass());
            }
            else
            {
                streams.Insert(index, new NMCFPropertyContainerClass());
            }
        }

        public INMCFPropertyContainer GetStreamMetaData(int index)
        {
            return streams[index];
        }

        internal IEnumerable<INMCFPropertyContainer> AllContainers()
        {
            yield return general;
            foreach (var stream in streams)
            {
                yield return stream;
            }
        }
    }

    public class NMCFMediaObjectMetaDataFactoryClass
    {
        public INMCFMediaObjectMetaData CreateContainer()
        {
            return new NMCFMediaObjectMetaDataClass();
        }
    }

    /// <summary>The subscribers of one event source: each gets its own copy of what is posted.</summary>
    internal sealed class EventSubscribers
    {
        private readonly List<Subscription> subscriptions = new List<Subscription>();

        public INMCFEventSubscription Subscribe(INMCFEventQueue queue, INMCFEventContext context)
        {
            var subscription = new Subscription(this, queue, context);
            lock (subscriptions)
            {
                subscriptions.Add(subscription);
            }
            return subscription;
        }

        /// <summary>Posts the event that <paramref name="create"/> makes for each subscriber's context.</summary>
        public void Post(Func<object, INMCFEvent> create)
        {
            Subscription[] current;
            lock (subscriptions)
            {
                current = subscriptions.ToArray();
            }
            foreach (var subscription in current)
            {
                (subscription.Queue as NMCFEventQueueClass)?.PostEvent(create(subscription.Context));
            }
        }

        private sealed class Subscription : INMCFEventSubscription
        {
            private readonly EventSubscribers owner;

            public Subscription(EventSubscribers owner, INMCFEventQueue queue, INMCFEventContext context)
            {
                this.owner = owner;
                Queue = queue;
                Context = context;
            }

            public INMCFEventQueue Queue { get; }

            public INMCFEventContext Context { get; }

            public void Unsubscribe()
            {
                lock (owner.subscriptions)
                {
                    owner.subscriptions.Remove(this);
                }
            }
        }
    }

    /// <summary>A COM stream over a .NET stream, used by the engine's stand-ins to hand bytes back.</summary>
    internal sealed class ComStream : IStream, ISequentialStream
    {
        private readonly Stream stream;

        public ComStream(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>All bytes of a COM stream from its current position on.</summary>
        public static byte[] ReadAll(IStream source)
        {
            var result = new MemoryStream();
            var buffer = new byte[81920];
            IntPtr countPointer = Marshal.AllocHGlobal(sizeof(int));
            try
            {
                while (true)
                {
                    source.Read(buffer, buffer.Length, countPointer);
                    int count = Marshal.ReadInt32(countPointer);
                    if (count <= 0)
                    {
                        break;
                    }
                    result.Write(buffer, 0, count);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(countPointer);
            }
            return result.ToArray();
        }

        public static void WriteAll(IStream target, byte[] data)
        {
            target.Write(data, data.Length, IntPtr.Zero);
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int count = stream.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, count);
            }
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            stream.Write(pv, 0, cb);
            if (pcbWritten != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbWritten, cb);
            }
        }

        public void Read(byte[] pv, uint cb, out uint pcbRead)
        {
            pcbRead = (uint)stream.Read(pv, 0, (int)cb);
        }

        public void Write(byte[] pv, uint cb, out uint pcbWritten)
        {
            stream.Write(pv, 0, (int)cb);
            pcbWritten = cb;
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            long position = stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero)
            {
                Marshal.WriteInt64(plibNewPosition, position);
            }
        }

        public void SetSize(long libNewSize)
        {
            stream.SetLength(libNewSize);
        }

        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            var buffer = new byte[cb];
            int count = stream.Read(buffer, 0, (int)cb);
            pstm.Write(buffer, count, pcbWritten);
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt64(pcbRead, count);
            }
        }

        public void Commit(int grfCommitFlags)
        {
            stream.Flush();
        }

        public void Revert()
        {
        }

        /// <summary>
        /// LockRegion and UnlockRegion here do nothing and return normally, so a COM caller gets
        /// success. Under the IStream contract, a stream that does not support region locking fails
        /// these calls with STG_E_INVALIDFUNCTION.
        /// </summary>
        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
        }

        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new STATSTG { type = 2, cbSize = stream.Length };
        }

        /// <summary>
        /// Clone here always throws NotSupportedException, which a COM caller receives as a failed
        /// HRESULT. Under the IStream contract, Clone hands back a second stream over the same
        /// bytes with its own seek pointer.
        /// </summary>
        public void Clone(out IStream ppstm)
        {
            throw new NotSupportedException();
        }
    }
}
