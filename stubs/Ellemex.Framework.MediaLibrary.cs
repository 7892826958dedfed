// Stand-in for the host's media library (Ellemex.Framework.MediaLibrary): the library's entities kept
// in memory, in sets that LINQ queries run against, and the adapter through which all work on the
// library runs, one piece at a time. A test or the example fills the sets, as the host's indexer
// would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Threading;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.MediaLibrary.SmmComponents;

namespace Ellemex.Framework.MediaLibrary
{
    public enum SlideshowKind
    {
        Manually = 1,
    }

    public enum SmartAlbumMediaKindType
    {
        Picture,
        Video,
        Movie,
        TVShow,
    }

    public enum SmartAlbumTagType
    {
        Person,
        Location,
        Normal,
    }

    /// <summary>A media file known to the library. Duration is in ticks.</summary>
    public class File
    {
        public long PKFile { get; set; }
        public long FKFolder { get; set; }
        public Uri Uri { get; set; }
        /// <summary>The name without its extension.</summary>
        public string FileName { get; set; }
        public string Extension { get; set; }
        public MediaKind MediaKind { get; set; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public string AlbumArtist { get; set; }
        public string Album { get; set; }
        public string Genre { get; set; }
        public int? TrackNumber { get; set; }
        public int? DiskNumber { get; set; }
        public long? Duration { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public float AspectRatio { get; set; }
        public long FileSize { get; set; }
        public int Rating { get; set; }
        public bool? IsFavorite { get; set; }
        public bool? IsHidden { get; set; }
        public int? StateInternal { get; set; }
        public DateTime FileCreationTime { get; set; }
        public DateTime FileModificationTime { get; set; }
        public DateTime? ItemCreationTime { get; set; }
        public DateTime? LastPlayedTime { get; set; }
        public DateTime RecordAddedTime { get; set; }
    }

    public class Folder
    {
        public long PKFolder { get; set; }
        public long FKDrive { get; set; }
        public string FolderName { get; set; }
    }

    public class Drive
    {
        public long PKDrive { get; set; }
        public string DriveName { get; set; }
    }

    public class Person2
    {
        public string PersonName { get; set; }
    }

    public class MovieAndTVShow
    {
        public long PKMovieAndTVShow { get; set; }
        public string Name { get; set; }
        public string TMDBId { get; set; }
        public string Posters { get; set; }
    }

    public class MovieAndTVShowFile
    {
        public long FKMovieAndTVShow { get; set; }
        public long FKFile { get; set; }
        public string Season { get; set; }
        public string Episode { get; set; }
    }

    public class TVShowSeason
    {
        public long FKMovieAndTVShow { get; set; }
        public string Season { get; set; }
        public string Name { get; set; }
        public string TMDBId { get; set; }
        public string Posters { get; set; }
    }

    public class TVShowEpisode
    {
        public long PKTVShowEpisode { get; set; }
        public long FKMovieAndTVShow { get; set; }
        public string Season { get; set; }
        public string Episode { get; set; }
        public string TMDBId { get; set; }
        public string Posters { get; set; }
    }

    public class SmartAlbum
    {
        public long PKSmartAlbum { get; set; }
        public string Name { get; set; }
        public int AlbumType { get; set; }
        public int MediaKindType { get; set; }
    }

    public class SmartAlbumTag
    {
        public long FKSmartAlbum { get; set; }
        public int TagType { get; set; }
    }

    /// <summary>A slideshow. Id is the key of the library file that stands for it (its thumbnail);
    /// SlideDuration is in ticks.</summary>
    public class Slideshow
    {
        public long PKSlideshow { get; set; }
        public long Id { get; set; }
        public string Name { get; set; }
        public int Kind { get; set; }
        public long? SlideDuration { get; set; }
        public DateTime? CreationTime { get; set; }
        public DateTime? ModificationTime { get; set; }
    }

    public class Playlist
    {
        public long PKPlaylist { get; set; }
        public string Name { get; set; }
        public int TypeAsNumber { get; set; }
    }

    public class PlaylistFile
    {
        public long FKPlaylist { get; set; }
        public long FKFile { get; set; }
    }

    /// <summary>An entity set in memory: a list that LINQ queries run against.</summary>
    public sealed class EntitySet<T> : IQueryable<T>
    {
        private readonly List<T> items = new List<T>();
        private readonly IQueryable<T> query;

        public EntitySet()
        {
            query = items.AsQueryable();
        }

        public Type ElementType => typeof(T);

        public Expression Expression => query.Expression;

        public IQueryProvider Provider => query.Provider;

        public void Add(T item) => items.Add(item);

        public bool Remove(T item) => items.Remove(item);

        public void Clear() => items.Clear();

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class MediaLibraryEntities
    {
        public EntitySet<File> File { get; } = new EntitySet<File>();
        public EntitySet<Folder> Folder { get; } = new EntitySet<Folder>();
        public EntitySet<Drive> Drive { get; } = new EntitySet<Drive>();
        public EntitySet<Person2> Person2 { get; } = new EntitySet<Person2>();
        public EntitySet<MovieAndTVShow> MovieAndTVShow { get; } = new EntitySet<MovieAndTVShow>();
        public EntitySet<MovieAndTVShowFile> MovieAndTVShowFile { get; } = new EntitySet<MovieAndTVShowFile>();
        public EntitySet<TVShowSeason> TVShowSeason { get; } = new EntitySet<TVShowSeason>();
        public EntitySet<TVShowEpisode> TVShowEpisode { get; } = new EntitySet<TVShowEpisode>();
        public EntitySet<SmartAlbum> SmartAlbum { get; } = new EntitySet<SmartAlbum>();
        public EntitySet<SmartAlbumTag> SmartAlbumTag { get; } = new EntitySet<SmartAlbumTag>();
        public EntitySet<Slideshow> Slideshow { get; } = new EntitySet<Slideshow>();
        public EntitySet<Playlist> Playlist { get; } = new EntitySet<Playlist>();
        public EntitySet<PlaylistFile> PlaylistFile { get; } = new EntitySet<PlaylistFile>();
    }

    public class MediaLibrary
    {
        public MediaLibraryEntities Entities { get; } = new MediaLibraryEntities();

        /// <summary>The URI of the library file whose key is the id, or null.</summary>
        public object GetReferenceUriById(long id)
        {
            return Entities.File.Where(f => f.PKFile == id).Select(f => f.Uri).FirstOrDefault();
        }

        internal File FindFile(Uri uri)
        {
            return Entities.File.FirstOrDefault(f => f.Uri != null && string.Equals(f.Uri.AbsoluteUri, uri.AbsoluteUri, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Runs work on one library, one piece at a time (a lock; work may call in again from
    /// inside). The priority is accepted and not used.</summary>
    public class LibraryAdapter
    {
        private readonly MediaLibrary library;
        private readonly object guard = new object();

        public LibraryAdapter(MediaLibrary library)
        {
            this.library = library ?? throw new ArgumentNullException(nameof(library));
            GlobalThumbnailProvider = new ThumbnailProvider(this);
        }

        public ThumbnailProvider GlobalThumbnailProvider { get; }

        public T Invoke<T>(Func<MediaLibrary, T> func, DispatcherPriority priority)
        {
            lock (guard)
            {
                return func(library);
            }
        }

        public void Invoke(Action<MediaLibrary> action, DispatcherPriority priority)
        {
            lock (guard)
            {
                action(library);
            }
        }
    }

    /// <summary>Thumbnails of the library's objects: a picture is its own thumbnail (its bytes);
    /// other kinds have none (null).</summary>
    public class ThumbnailProvider
    {
        private readonly LibraryAdapter adapter;

        internal ThumbnailProvider(LibraryAdapter adapter)
        {
            this.adapter = adapter;
        }

        public Stream GetThumbnailStream(IThumbnailQuery query)
        {
            Uri uri;
            if (query == null || !PathMapper.TryGetUri(query.ObjectId, out uri) || !uri.IsFile || !System.IO.File.Exists(uri.LocalPath))
            {
                return null;
            }
            File file = adapter.Invoke(ml => ml.FindFile(uri), DispatcherPriority.Normal);
            MediaKind kind = file != null ? file.MediaKind : FileExtensions.GuessMediaKindByExtension(uri.LocalPath);
            return kind == MediaKind.Image ? new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read) : null;
        }
    }
}
