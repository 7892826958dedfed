// Stand-in for the host's media library layer (Ellemex.MediaLibrary): a media item as the host's
// screens show it, the libraries the host keeps, and the metadata components (the metadata of a file,
// read from its library entry or from the file itself; ids of media paths).
using System;
using System.Collections.Generic;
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
