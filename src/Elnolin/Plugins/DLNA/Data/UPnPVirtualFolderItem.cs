using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices.ComTypes;
using Ellemex.Framework.SmmContracts;
using Elnolin.Plugins.DLNA.Helper;

namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// A container the provider makes up, such as a menu entry, a month of the timeline or a TV
    /// show. It has no resources of its own. A TV show or season folder shows the poster of its
    /// show or season as its thumbnail.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn")]
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
    public class UPnPVirtualFolderItem : IUPnPMediaItem, IDisposable
    {
        private const string DefaultUPnPMediaClass = "object.container";

        public UPnPVirtualFolderItem(Uri uri, string name)
            : this(uri, name, null)
        {
        }

        /// <summary>
        /// A null upnpClass gives a plain "object.container".
        /// </summary>
        public UPnPVirtualFolderItem(Uri uri, string name, string upnpClass)
        {
            Uri = uri;
            DisplayName = name;
            UPnPMediaClass = upnpClass ?? DefaultUPnPMediaClass;
            ModificationTime = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            ContainerType = DLNAStreamHelper.TVShowType.None;
        }

        public Uri Uri { get; private set; }

        public string UPnPMediaClass { get; private set; }

        public string DisplayName { get; private set; }

        public DateTime ModificationTime { get; private set; }

        /// <summary>
        /// The key of the TV show a show or season folder stands for.
        /// </summary>
        public long MovieAndTVShow { get; set; }

        public DLNAStreamHelper.TVShowType ContainerType { get; set; }

        public string Season { get; set; }

        public int ResourceCount
        {
            get { return 0; }
        }

        public IStream OpenThumbnailAsStream(int width, int height, ThumbnailSize size)
        {
            switch (ContainerType)
            {
                case DLNAStreamHelper.TVShowType.TVShows:
                    return DLNAStreamHelper.GetTVShowPoster(MovieAndTVShow);
                case DLNAStreamHelper.TVShowType.Season:
                    return DLNAStreamHelper.GetSeasonPoster(MovieAndTVShow, Season);
                default:
                    return null;
            }
        }

        public IStream OpenResourceAsStream(int index, string fileName, out int flag)
        {
            flag = -1;
            return null;
        }

        public IObjectMetadata GetObjectMetadata(int index)
        {
            return null;
        }

        public bool GetIsTranscoded(int index)
        {
            return false;
        }

        public bool GetIsHLS(int index)
        {
            return false;
        }

        public void Dispose()
        {
        }
    }
}
