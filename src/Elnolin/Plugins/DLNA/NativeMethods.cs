/*
 * Declares the shlwapi.dll entry points that wrap a file or a byte array as a COM IStream, plus
 * the mode and flag bits they take. Each call reports failure through its return value rather than
 * through the last Win32 error.
 */
using System.Security;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Elnolin.Plugins.DLNA
{
	internal static class NativeMethods
	{
		#region P/Invoke

		/// <summary>
		/// Access bits are ORed into grfMode; STGM_READ is 0, so read access is what remains when
		/// no write bit is set.
		/// </summary>
		public const uint STGM_READ = 0x00000000;
		public const uint STGM_WRITE = 0x00000001;
		public const uint STGM_READWRITE = 0x00000002;
		public const uint STGM_CREATE = 0x00001000;
		/// <summary>
		/// Unlike the uint access flags, these share flags are int, so ORing them into a uint
		/// grfMode needs a cast.
		/// </summary>
		public const int STGM_SHARE_DENY_WRITE = 0x00000020;
		public const int STGM_SHARE_DENY_NONE = 0x00000040;

		/// <summary>
		/// Passed as flagsAndAttributes to SHCreateStreamOnFileEx.
		/// </summary>
		public const uint FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000;

		/// <summary>
		/// Returns an HRESULT; ppstm holds the stream only when it signals success.
		/// </summary>
		[SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		[DllImport("shlwapi.dll", SetLastError = false, CharSet = CharSet.Unicode, EntryPoint = "SHCreateStreamOnFile", CallingConvention = CallingConvention.StdCall)]
		public static extern int SHCreateStreamOnFile(string pszFile, uint grfMode, out IStream ppstm);

		[SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		[DllImport("shlwapi.dll", SetLastError = false, CharSet = CharSet.Unicode, EntryPoint = "SHCreateStreamOnFileEx", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		public extern static int SHCreateStreamOnFileEx(
			[MarshalAs(UnmanagedType.LPWStr)] string pszFile, uint grfMode, uint flagsAndAttributes,
			[MarshalAs(UnmanagedType.Bool)] bool createFile, IStream tremplateStream, out IStream ppstm);

		[SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		[DllImport("shlwapi.dll", SetLastError = false, CharSet = CharSet.Unicode, EntryPoint = "SHCreateMemStream", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		public static extern IStream SHCreateMemStream(byte[] pInit, uint cbInit);

		#endregion
	}
}
