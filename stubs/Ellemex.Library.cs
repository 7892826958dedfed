// Stand-in for the host's base library (Ellemex.Library): file checks and a COM IStream over a .NET
// stream.
using System;
using System.IO;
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
