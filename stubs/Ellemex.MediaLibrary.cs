// Stand-in for the host's media library layer (Ellemex.MediaLibrary): a media item as the host's
// screens show it (and the view model of a library file that is one), the libraries the host keeps,
// the groupings and display modes of browsed items, and the metadata components (the metadata of a
// file, read from its library entry or from the file itself; ids of media paths).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;

namespace Ellemex.MediaLibrary
{
    public interface IUIMediaItem
    {
        Uri Uri { get; }
        string DisplayName { get; }
        string Artist { get; }
        string Album { get; }
        string MimeType { get; }
        MediaKind MediaKind { get; }
        TimeSpan Duration { get; }
        float AspectRatio { get; }
        int Width { get; }
        int Height { get; }
    }

    /// <summary>A media item as the library keeps it.</summary>
    public interface IMediaItem
    {
        MediaKind MediaKind { get; }
        bool IsHidden { get; }
        bool IsDeleted { get; }
        bool IsFileRemoved { get; }
    }

    /// <summary>A file of a library, as the browsing pages show it.</summary>
    public class LibraryItemViewModel : IUIMediaItem, IMediaItem, INotifyPropertyChanged
    {
        private readonly global::Ellemex.Framework.MediaLibrary.File file;

        public LibraryItemViewModel(global::Ellemex.Framework.MediaLibrary.File file)
        {
            this.file = file ?? throw new ArgumentNullException(nameof(file));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        internal long Key => file.PKFile;

        public Uri Uri => file.Uri;
        public string DisplayName => string.IsNullOrEmpty(file.Title) ? file.FileName : file.Title;
        public string Artist => file.Artist;
        public string Album => file.Album;
        public string MimeType => FileExtensions.GuessMimeType(RawFileName);
        public MediaKind MediaKind => file.MediaKind;
        public TimeSpan Duration => TimeSpan.FromTicks(file.Duration ?? 0);
        public float AspectRatio => file.AspectRatio;
        public int Width => file.Width ?? 0;
        public int Height => file.Height ?? 0;

        /// <summary>The name of the file, with its extension.</summary>
        public string RawFileName => file.FileName + file.Extension;

        /// <summary>The event the item belongs to: the library keeps no events, so none.</summary>
        public string EventName => string.Empty;

        public bool IsHidden => file.IsHidden == true;

        /// <summary>Set when the file left the library.</summary>
        public bool IsDeleted { get; internal set; }

        public bool IsFileRemoved => Uri != null && Uri.IsFile && !System.IO.File.Exists(Uri.LocalPath);

        /// <summary>The thumbnail sized to the view: a picture is its own.</summary>
        public Uri AutoSizeThumbnail => MediaKind == MediaKind.Image ? Uri : null;

        /// <summary>The view's thumbnail size changed: the thumbnail is read again.</summary>
        public void RefreshAutoSizeThumbnails()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoSizeThumbnail)));
        }
    }

    public enum MediaItemGroupingMode
    {
        None = 0,
        Directory = 1,
        ByDirectory = Directory,
    }

    public enum MediaItemDisplayMode
    {
        Thumbnails = 0,
        Details = 1,
    }

    public enum ImageEditMode
    {
        Normal = 0,
    }

    /// <summary>Groups media items by the folder of their file.</summary>
    public class FolderGroupDescription : GroupDescription
    {
        public override object GroupNameFromItem(object item, int level, CultureInfo culture)
        {
            var mediaItem = item as IUIMediaItem;
            return mediaItem?.Uri == null ? string.Empty : Path.GetDirectoryName(mediaItem.Uri.LocalPath);
        }
    }

    public static class MediaLibraries
    {
        /// <summary>The library of this computer's media.</summary>
        public static LibraryAdapter LocalLibrary { get; } = new LibraryAdapter(new global::Ellemex.Framework.MediaLibrary.MediaLibrary());

        /// <summary>The library of the media found on connected devices.</summary>
        public static LibraryAdapter DeviceLibrary { get; } = new LibraryAdapter(new global::Ellemex.Framework.MediaLibrary.MediaLibrary());
    }
}

namespace Ellemex.MediaLibrary.SmmComponents
{
    public static class GlobalMetadataProvider
    {
        public static IObjectMetadata GetMetadata(IMediaPath path, IPropertyKey[] keys, DateTime lastWriteTime)
        {
            return GetMetadata(path, keys, lastWriteTime, GmdsUpdate.Lazy);
        }

        /// <summary>The metadata of the file at the path, from its entry in the local library when
        /// there is one, else from the file itself; null when neither exists. Everything known is
        /// returned, whatever keys are asked for; each call builds a new copy.</summary>
        public static IObjectMetadata GetMetadata(IMediaPath path, IPropertyKey[] keys, DateTime lastWriteTime, GmdsUpdate update)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            Uri uri = path.Uri;
            global::Ellemex.Framework.MediaLibrary.File entry = MediaLibraries.LocalLibrary.Invoke(ml => ml.FindFile(uri), DispatcherPriority.Normal);
            FileInfo info = uri.IsFile ? new FileInfo(uri.LocalPath) : null;
            if (entry == null && (info == null || !info.Exists))
            {
                return null;
            }

            string name = info != null ? info.Name : Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath));
            MediaKind kind = entry != null ? entry.MediaKind : FileExtensions.GuessMediaKindByExtension(name);
            string kindName = kind == MediaKind.Image ? "IMAGE" : kind == MediaKind.Audio ? "AUDIO" : kind == MediaKind.Video ? "VIDEO" : null;

            IObjectMetadata metadata = GlobalMetadataStore.CreateEmptyObjectMetadata();
            IPropertyContainer general = metadata.GeneralMetadata;
            Set(general, PredefinedPropertyKey.FileName, name);
            Set(general, PredefinedPropertyKey.FileExtension, Path.GetExtension(name));
            Set(general, PredefinedPropertyKey.FolderName, info != null ? info.DirectoryName : null);
            Set(general, PredefinedPropertyKey.MimeType, FileExtensions.GuessMimeType(name));
            Set(general, PredefinedPropertyKey.General_DerivedKind, kindName);
            Set(general, PredefinedPropertyKey.UpnpClass,
                kind == MediaKind.Image ? "object.item.imageItem.photo" : kind == MediaKind.Audio ? "object.item.audioItem.musicTrack" : kind == MediaKind.Video ? "object.item.videoItem" : "object.item");
            string title = entry != null && !string.IsNullOrEmpty(entry.Title) ? entry.Title : Path.GetFileNameWithoutExtension(name);
            Set(general, PredefinedPropertyKey.Title, title);
            Set(general, PredefinedPropertyKey.TitleSort, title);

            bool exists = info != null && info.Exists;
            if (entry != null)
            {
                Set(general, PredefinedPropertyKey.Artist, entry.Artist);
                Set(general, PredefinedPropertyKey.AlbumArtist, entry.AlbumArtist);
                Set(general, PredefinedPropertyKey.Album, entry.Album);
                Set(general, PredefinedPropertyKey.Genre, entry.Genre);
                if (entry.TrackNumber.HasValue)
                {
                    general.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.TrackNumber), entry.TrackNumber.Value);
                }
                general.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.Rating), entry.Rating);
                if (entry.Duration.HasValue)
                {
                    general.SetDouble(PropertyKeyFactory.Create(PredefinedPropertyKey.Duration), TimeSpan.FromTicks(entry.Duration.Value).TotalSeconds);
                }
            }
            long size = entry != null && entry.FileSize > 0 ? entry.FileSize : exists ? info.Length : 0;
            general.SetInt64(PropertyKeyFactory.Create(PredefinedPropertyKey.Size), size);
            general.SetTimestamp(PropertyKeyFactory.Create(PredefinedPropertyKey.FileCreationTime), entry != null ? entry.FileCreationTime : info.CreationTimeUtc, true);
            general.SetTimestamp(PropertyKeyFactory.Create(PredefinedPropertyKey.FileModificationTime), entry != null ? entry.FileModificationTime : info.LastWriteTimeUtc, true);

            if (kindName != null)
            {
                IPropertyContainer stream = new PropertyContainer();
                stream.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.StreamType), kindName);
                if (entry != null && entry.Width.HasValue && entry.Height.HasValue)
                {
                    stream.SetDimension(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoDimensions), new Dimension { Width = entry.Width.Value, Height = entry.Height.Value });
                }
                if (entry != null && entry.AspectRatio > 0)
                {
                    stream.SetDouble(PropertyKeyFactory.Create(PredefinedPropertyKey.AspectRatio), entry.AspectRatio);
                }
                metadata.AppendStream(stream);
            }
            return metadata;
        }

        private static void Set(IPropertyContainer container, PredefinedPropertyKey key, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                container.SetString(PropertyKeyFactory.Create(key), value);
            }
        }
    }

    public static class GlobalMetadataStore
    {
        public static IObjectMetadata CreateEmptyObjectMetadata()
        {
            return new ObjectMetadata();
        }

        private sealed class ObjectMetadata : IObjectMetadata
        {
            private readonly List<IPropertyContainer> streams = new List<IPropertyContainer>();

            public IPropertyContainer GeneralMetadata { get; } = new PropertyContainer();

            public int StreamCount => streams.Count;

            public IPropertyContainer GetStreamMetadata(int index)
            {
                return index >= 0 && index < streams.Count ? streams[index] : null;
            }

            public bool HasStreamMetadata() => streams.Count > 0;

            public void AppendStream(IPropertyContainer stream)
            {
                streams.Add(stream ?? throw new ArgumentNullException(nameof(stream)));
            }
        }
    }

    /// <summary>Gives each media path an object id, the same id for the same path.</summary>
    public static class PathMapper
    {
        private static readonly object Guard = new object();
        private static readonly Dictionary<string, long> Ids = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<long, Uri> Uris = new Dictionary<long, Uri>();

        public static long GetObjectId(IMediaPath path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            lock (Guard)
            {
                long id;
                if (!Ids.TryGetValue(path.Uri.AbsoluteUri, out id))
                {
                    id = Ids.Count + 1;
                    Ids.Add(path.Uri.AbsoluteUri, id);
                    Uris.Add(id, path.Uri);
                }
                return id;
            }
        }

        internal static bool TryGetUri(long id, out Uri uri)
        {
            lock (Guard)
            {
                return Uris.TryGetValue(id, out uri);
            }
        }
    }
}
