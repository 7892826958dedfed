/*
 * Wraps one media item as the server's object-info interface, forwarding names, times, URIs,
 * streams and per-resource flags to that item. Every member that touches the item catches any
 * exception, traces it through MHStackTrace and returns a neutral value, so a failing item does
 * not throw into the caller. CopyMetaData and CopyPropertyContainer convert resource metadata into
 * the server's own container type on first request, and the result is cached per index. When a
 * virtual URI is set, it takes precedence over the item's own URI as the source URI, and
 * GetFixedContainerId tests it against the fixed container URIs.
 */
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmContracts;
using NMCoFoundationLib;
using NMMediaServerLib;
using NMUPnPServicesLib;
using Elnolin.Plugins.DLNA.Helper;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;

namespace Elnolin.Plugins.DLNA.Data
{
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn")]
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
    public class UPnPData : INMMSObjectInfo
    {
        /// <summary>
        /// Lazily filled cache with one slot per resource index. It is created from the item's
        /// ResourceCount at the first metadata request, and each slot is filled when its index is
        /// first asked for.
        /// </summary>
        private INMCFMediaObjectMetaData[] m_metadata = null;

        public IUPnPMediaItem MediaItem { get; private set; }
        /// <summary>
        /// The item is required. virtualUri may be null, in which case SourceUri falls back to the
        /// item's own URI.
        /// </summary>
        public UPnPData(IUPnPMediaItem item, Uri virtualUri)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            MediaItem = item;
            VirtualUri = virtualUri;
        }

        #region INMMSObjectInfo Members
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public String UPnPMediaClass
        {
            get
            {
                try
                {
                    return MediaItem.UPnPMediaClass;
                }
                catch (Exception e)
                {
                    MHStackTrace.Instance.Trace(e);
                    // A failing read is reported as an empty media class rather than thrown.
                    return "";
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public String DisplayName
        {
            get
            {
                try
                {
                    return MediaItem.DisplayName;
                }
                catch (Exception e)
                {
                    MHStackTrace.Instance.Trace(e);
                    return "";
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public Int32 ResourceCount
        {
            get
            {
                try
                {
                    return MediaItem.ResourceCount;
                }
                catch (Exception e)
                {
                    MHStackTrace.Instance.Trace(e);
                    // A failing item reports zero resources.
                    return 0;
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public INMCFMediaObjectMetaData get_MediaObjectMetaData(Int32 lIndex)
        {
            try
            {
                if (m_metadata == null)
                {
                    // The array is sized once from ResourceCount. For example, a count of 3 gives
                    // slots 0 to 2, and any other lIndex throws inside the try, so the caller gets
                    // null after the trace.
                    m_metadata = new INMCFMediaObjectMetaData[MediaItem.ResourceCount];
                }
                if (m_metadata[lIndex] == null)
                {
                    // Each index is converted only once; later calls return the same cached
                    // object.
                    m_metadata[lIndex] = CopyMetaData(MediaItem.GetObjectMetadata(lIndex));
                }
                return m_metadata[lIndex];
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }
            return null;
        }

        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "MetaData")]
        public static INMCFMediaObjectMetaData CopyMetaData(IObjectMetadata source)
        {
            // Always returns a new container; a null source yields an empty one.
            INMCFMediaObjectMetaData result = new NMCFMediaObjectMetaDataFactoryClass().CreateContainer();
            if (source != null)
            {
                CopyPropertyContainer(source.GeneralMetadata, result.GetGeneralMetaData());
                // Each source stream gets a new target stream appended before it is filled, so
                // stream i exists when it is fetched at index i. For example, a source with 2
                // streams calls AddStream twice and copies into streams 0 and 1.
                for (int i = 0; i < source.StreamCount; i++)
                {
                    result.AddStream(-1);
                    CopyPropertyContainer(source.GetStreamMetadata(i), result.GetStreamMetaData(i));
                }
            }
            return result;
        }

        [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
        private static void CopyPropertyContainer(IPropertyContainer source, INMCFPropertyContainer target)
        {
            // The typed setters used below belong to the second container interface, reached by
            // casting the target.
            INMCFPropertyContainer2 target2 = target as INMCFPropertyContainer2;
            // Values are matched by their exact boxed type and written under the key's LegacyId.
            // Null values and any type not listed below are skipped without error.
            foreach (var key in source.PropertyList)
            {
                var value = source.TryGetObject(key);
                if (value != null)
                {
                    if (value is string)
                    {
                        target2.SetString(key.LegacyId, value as String);
                    }
                    else if (value is Dimension)
                    {
                        var v = (Dimension)value;
                        // A dimension is stored as its width and height pair.
                        target2.SetDimension(key.LegacyId, v.Width, v.Height);
                    }
                    else if (value is Double)
                    {
                        target2.SetDouble(key.LegacyId, (Double)value);
                    }
                    else if (value is Int64)
                    {
                        target2.SetInt64(key.LegacyId, (Int64)value);
                    }
                    else if (value is Int32)
                    {
                        target2.SetLong(key.LegacyId, (Int32)value);
                    }
                    else if (value is DateTime)
                    {
                        // Timestamps are stored as file-time values produced by the
                        // DateTimeToFileTime helper.
                        target2.SetTimeStamp(key.LegacyId, ((DateTime)value).DateTimeToFileTime());
                    }
                    else if (value is Boolean)
                    {
                        target2.SetBoolean(key.LegacyId, (Boolean)value);
                    }
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public DateTime ModifiedTime
        {
            get
            {
                try
                {
                    return MediaItem.ModificationTime;
                }
                catch (Exception e)
                {
                    MHStackTrace.Instance.Trace(e);
                    // The fallback is the current local time, so a failing item reports itself as
                    // just modified.
                    return DateTime.Now;
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public String OriginalUri
        {
            get
            {
                try
                {
                    // A missing item URI yields an empty string rather than null.
                    return MediaItem.Uri == null ? String.Empty : MediaItem.Uri.AbsoluteUri;
                }
                catch (Exception e)
                {
                    MHStackTrace.Instance.Trace(e);
                    return String.Empty;
                }
            }
        }

        public Uri VirtualUri { get; set; }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public String SourceUri
        {
            get
            {
                try
                {
                    // Uses the virtual URI when one is set. Otherwise it uses OriginalUri, which
                    // is itself empty when the item has no URI.
                    return VirtualUri == null ? OriginalUri : VirtualUri.AbsoluteUri;
                }
                catch (Exception e)
                {
                    MHStackTrace.Instance.Trace(e);
                    return "";
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public String GetFixedContainerId(out Boolean pbMayContainFixedContainerIds)
        {
            try
            {
                // The flag is true when at least one fixed container URI, other than the virtual
                // URI itself, lies beneath the virtual URI. The returned id is whatever the helper
                // maps the virtual URI to. Any exception here, including one from IsBaseOf, gives
                // false and an empty id.
                pbMayContainFixedContainerIds = UPnPUris.GetFixedContainerUris().Where(item => (this.VirtualUri != item)).Where(item => this.VirtualUri.IsBaseOf(item)).Any();
                return UPnPUris.GetFixedContainerIdForUri(this.VirtualUri);
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
                pbMayContainFixedContainerIds = false;
                return "";
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public IStream OpenResourceAsStream(Int32 lIndex, String bstrFileName, out Int32 lFlag)
        {
            // Preset so that lFlag has a value on the failure path, where the caller gets a null
            // stream.
            lFlag = -1;
            try
            {
                return MediaItem.OpenResourceAsStream(lIndex, bstrFileName, out lFlag);
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
                return null;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public IStream OpenThumbnailAsStream(Int32 nWidth, Int32 nHeight)
        {
            try
            {
                // Forwards the requested width and height together with one fixed ThumbnailSize
                // value.
                return MediaItem.OpenThumbnailAsStream(nWidth, nHeight, ThumbnailSize.w90DR_h60DR);
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
                return null;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public bool get_IsTranscoded(int nIndex)
        {
            // The transcode flag, like the HLS flag below, falls back to false when the item
            // throws.
            try
            {
                return MediaItem.GetIsTranscoded(nIndex);
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
                return false;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public bool get_IsHLS(int nIndex)
        {
            try
            {
                return MediaItem.GetIsHLS(nIndex);
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
                return false;
            }
        }
        #endregion
    }
}
