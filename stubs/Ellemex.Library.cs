// Stand-in for the host's base library (Ellemex.Library): file checks, a COM IStream over a .NET
// stream, the shell's names of folders, and a binding that follows a property path.
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace Ellemex.Library
{
    public static class FileOperations
    {
        /// <summary>True when a file can be created, written, read back and deleted in the folder.</summary>
        public static bool CheckFolderReadWriteAccess(string folder)
        {
            try
            {
                string probe = Path.Combine(folder, Path.GetRandomFileName());
                System.IO.File.WriteAllText(probe, string.Empty);
                System.IO.File.ReadAllText(probe);
                System.IO.File.Delete(probe);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                return false;
            }
        }
    }

    /// <summary>A COM IStream that reads, writes and seeks the .NET stream it is given.</summary>
    public sealed class StreamAdapter : IStream
    {
        private readonly Stream stream;

        public StreamAdapter(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>Kept for the host's check of adapters that are never disposed.</summary>
        public bool IgnoreObjectNotDisposed { get; set; }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int total = 0;
            int read;
            while (total < cb && (read = stream.Read(pv, total, cb - total)) > 0)
            {
                total += read;
            }
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, total);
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
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while (total < cb && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, cb - total))) > 0)
            {
                pstm.Write(buffer, read, IntPtr.Zero);
                total += read;
            }
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt64(pcbRead, total);
            }
            if (pcbWritten != IntPtr.Zero)
            {
                Marshal.WriteInt64(pcbWritten, total);
            }
        }

        public void Commit(int grfCommitFlags)
        {
            stream.Flush();
        }

        public void Revert()
        {
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new STATSTG
            {
                type = 2, // STGTY_STREAM
                cbSize = stream.Length,
                grfMode = stream.CanWrite ? (stream.CanRead ? 2 : 1) : 0, // STGM_READWRITE, STGM_WRITE, STGM_READ
            };
        }

        public void Clone(out IStream ppstm)
        {
            throw new NotSupportedException();
        }
    }
}

namespace Ellemex.Library
{
    public static class ShellHelper
    {
        /// <summary>The folder's path as the shell shows it: the folders here have no localized names, so the path itself.</summary>
        public static string GetLocalizedFolderName(string path)
        {
            return path;
        }
    }

    public class PropertyChangedEventArgs<T> : EventArgs
    {
        public PropertyChangedEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public T OldValue { get; }

        public T NewValue { get; }
    }

    /// <summary>
    /// Follows the value at the end of a dotted property path from the source: each object on the
    /// path that reports its changes is watched. ValueChanged is raised when the value changed, the
    /// sender being the object whose property changed.
    /// </summary>
    public sealed class PropertyBinding<T> : IDisposable
    {
        private readonly string[] names;
        private readonly object[] sources;
        private T value;

        public PropertyBinding(object source, string path)
        {
            names = path.Split('.');
            sources = new object[names.Length];
            Attach(0, source);
            value = Read();
        }

        public event EventHandler<PropertyChangedEventArgs<T>> ValueChanged;

        public T Value => value;

        public void Dispose()
        {
            Attach(0, null);
        }

        private void Attach(int level, object source)
        {
            for (int i = level; i < names.Length; i++)
            {
                if (sources[i] is INotifyPropertyChanged old)
                {
                    old.PropertyChanged -= Source_PropertyChanged;
                }
                sources[i] = source;
                if (source is INotifyPropertyChanged watched)
                {
                    watched.PropertyChanged += Source_PropertyChanged;
                }
                source = i + 1 < names.Length ? GetValue(source, names[i]) : null;
            }
        }

        private T Read()
        {
            object last = GetValue(sources[names.Length - 1], names[names.Length - 1]);
            return last is T typed ? typed : default(T);
        }

        private void Source_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            int level = Array.IndexOf(sources, sender);
            if (level < 0 || (!string.IsNullOrEmpty(e.PropertyName) && e.PropertyName != names[level]))
            {
                return;
            }
            if (level + 1 < names.Length)
            {
                Attach(level + 1, GetValue(sender, names[level]));
            }
            T oldValue = value;
            value = Read();
            if (!Equals(oldValue, value))
            {
                ValueChanged?.Invoke(sender, new PropertyChangedEventArgs<T>(oldValue, value));
            }
        }

        private static object GetValue(object source, string name)
        {
            PropertyInfo property = source?.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            return property?.GetValue(source);
        }
    }
}

namespace Ellemex.Library.ImageEditOperation
{
    public static class OperationFactory
    {
        public static object CreateOperation(string id)
        {
            return ((ImageProcessLib.INMImageOperationFactory)new ImageProcessLib.ImageOperationFactoryClass()).CreateOperation(id);
        }
    }
}
