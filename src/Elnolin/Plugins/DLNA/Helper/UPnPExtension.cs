/*
 * Converts between DateTime and _FILETIME values split into high and low 32-bit halves, and adds
 * small helpers for _LARGE_INTEGER and empty sequences. File times produced here pass through
 * CheckFileTime, which turns each zero half into 0xFFFFFFFF, and reading that value back gives
 * DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Ellemex.Framework.MediaLibrary.Helper;
using NMCoFoundationLib;

namespace Elnolin.Plugins.DLNA.Helper
{
    internal static class UPnPExtension
    {
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal static DateTime FileTimeToDateTime(this _FILETIME fileTime)
        {
            DateTime time = DateTime.MinValue;

            try
            {
                // The high half fills the upper 32 bits. With both halves at 0xFFFFFFFF the sum is
                // -1, which FromFileTime rejects, so the catch keeps MinValue.
                time = DateTime.FromFileTime(((long)fileTime.dwHighDateTime << 32) + fileTime.dwLowDateTime);
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }

            return time;
        }

        internal static _FILETIME DateTimeToFileTime(this DateTime dateTime)
        {
            _FILETIME fileTime = new _FILETIME();

            // MinValue becomes a struct with both halves set to 0xFFFFFFFF.
            if (DateTime.MinValue == dateTime)
            {
                return fileTime.CheckFileTime();
            }

            long time = dateTime.ToFileTime();
            fileTime.dwHighDateTime = (uint)(time >> 32);
            fileTime.dwLowDateTime = (uint)(time & 0xFFFFFFFF);

            return fileTime.CheckFileTime();
        }
        
        /// <summary>
        /// Replaces each half that is zero with 0xFFFFFFFF, whether the whole struct is zero or
        /// only one word is.
        /// </summary>
        internal static _FILETIME CheckFileTime(this _FILETIME fileTime)
        {
            if (fileTime.dwHighDateTime == 0x0)
            {
                fileTime.dwHighDateTime = 0xFFFFFFFF;
            }

            if (fileTime.dwLowDateTime == 0x0)
            {
                fileTime.dwLowDateTime = 0xFFFFFFFF;
            }

            return fileTime;
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal static long LargeIntToLong(this _LARGE_INTEGER largeInt)
        {
            return largeInt.QuadPart;
        }

        internal static bool IsNullOrEmpty<T>(this IEnumerable<T> query)
        {
            // A null sequence counts as empty, and Any stops at the first element.
            return (null == query) || (!query.Any());
        }
    }
}
