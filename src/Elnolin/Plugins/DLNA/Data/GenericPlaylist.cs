using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices.ComTypes;
using Nero.Framework.MediaLibrary;
using Nero.Framework.SmmBasics;
using NMCoFoundationLib;
using Nero.MediaLibrary;
using System.Threading;

namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// Server version of NeroMediaLibraryPlaylist
    /// </summary>
    public class GenericPlaylist : IGenericMediaItem
    {
        /// <summary>
        /// Gets the NMMediaLibraryPlaylist.
        /// </summary>
        /// <value>The playlist.</value>
        public Playlist Playlist { get; private set; }

        /// <summary>
        /// A playlist is exposed as a container with a name and an id. Every other property is a
        /// fixed default.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private LibraryAdapter libraryAdapter;

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericPlaylist"/> class.
        /// </summary>
        /// <param name="playlist">The playlist.</param>
        public GenericPlaylist(Playlist playlist)
        {
            if (playlist == null)
            {
                throw new ArgumentNullException("playlist");
            }

            this.Playlist = playlist;

            // A missing adapter is only traced here, unlike GenericFile, which rethrows. The field
            // then stays null.
            try{
                this.libraryAdapter = LibraryAdapter.FromThread(Thread.CurrentThread);
            }
            catch (SmmException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericPlaylist"/> class.
        /// </summary>
        /// <param name="playlist">The playlist.</param>
        /// <param name="libAdapter">The library adapter.</param>
        public GenericPlaylist(Playlist playlist, LibraryAdapter libAdapter)
        {
            if (playlist == null)
            {
                throw new ArgumentNullException("playlist");
            }

            if (libAdapter == null)
            {
                throw new ArgumentNullException("libAdapter");
            }

            this.Playlist = playlist;
            this.libraryAdapter = libAdapter;
        }

        /// <summary>
        /// Gets the id.
        /// </summary>
        /// <value>The id.</value>
        public long Id
        {
            // Playlist is never null after construction, so no guard is needed.
            get { return this.Playlist.PKPlaylist; }
        }

        /// <summary>
        /// Gets the URI.
        /// </summary>
        /// <value>The URI.</value>
        public Uri Uri
        {
            get { return null; }
        }

        /// <summary>
        /// Gets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        public string FileName
        {
            get { return null; }
        }

        /// <summary>
        /// Gets the extension.
        /// </summary>
        /// <value>The extension.</value>
        public string Extension
        {
            get { return null; }
        }

        /// <summary>
        /// Gets the attributes.
        /// </summary>
        /// <value>The attributes.</value>
        public DirEntryAttrs Attributes
        {
            // Reported as Folder so that a playlist is treated as a container.
            get { return DirEntryAttrs.Folder; }
        }

        /// <summary>
        /// Gets the kind of the media.
        /// </summary>
        /// <value>The kind of the media.</value>
        public string MediaKind
        {
            get { return null; }
        }

        /// <summary>
        /// Gets the display name.
        /// </summary>
        /// <value>The display name.</value>
        public string DisplayName
        {
            get { return this.Playlist.Name; }
        }

        /// <summary>
        /// Gets the artist.
        /// </summary>
        /// <value>The artist.</value>
        public string Artist
        {
            get { return null; }
        }

        /// <summary>
        /// Gets the album artist.
        /// </summary>
        /// <value>The album artist.</value>
        public string AlbumArtist
        {
            get { return null; }
        }

        /// <summary>
        /// Gets the title.
        /// </summary>
        /// <value>The title.</value>
        public string Title
        {
            get { return this.DisplayName; }
        }

        /// <summary>
        /// Gets the album.
        /// </summary>
        /// <value>The album.</value>
        public string Album
        {
            get { return null; }
        }

        /// <summary>
        /// Gets the music genre.
        /// </summary>
        /// <value>The music genre.</value>
        public string Genre
        {
            get { return null; }
        }

        /// <summary>
        /// Gets the duration.
        /// </summary>
        /// <value>The duration.</value>
        public TimeSpan Duration
        {
            // A playlist reports TimeSpan.MinValue, whereas files and folders report
            // TimeSpan.Zero.
            get { return TimeSpan.MinValue; }
        }

        /// <summary>
        /// Gets the track number.
        /// </summary>
        /// <value>The track number.</value>
        public int TrackNumber
        {
            // The track number is 0 here, where files and folders use -1.
            get { return 0; }
        }

        /// <summary>
        /// Gets the rating.
        /// </summary>
        /// <value>The rating.</value>
        public int Rating
        {
            get { return 0; }
        }

        /// <summary>
        /// Gets the production year.
        /// </summary>
        /// <value>The production year.</value>
        public int ProductionYear
        {
            get { return 0; }
        }

        /// <summary>
        /// Gets the width.
        /// </summary>
        /// <value>The width.</value>
        public int Width
        {
            get { return 0; }
        }

        /// <summary>
        /// Gets the height.
        /// </summary>
        /// <value>The height.</value>
        public int Height
        {
            get { return 0; }
        }

        /// <summary>
        /// Gets the file creation time.
        /// </summary>
        /// <value>The file creation time.</value>
        public DateTime FileCreationTime
        {
            get { return DateTime.MinValue; }
        }

        /// <summary>
        /// Gets the file modification time.
        /// </summary>
        /// <value>The file modification time.</value>
        public DateTime FileModificationTime
        {
            get { return DateTime.MinValue; }
        }

        /// <summary>
        /// Gets the thumbnail URI.
        /// </summary>
        /// <value>The thumbnail URI.</value>
        public Uri ThumbnailUri
        {
            get { return null; }
        }

        /// <summary>
        /// Gets the size of the file.
        /// </summary>
        /// <value>The size of the file.</value>
        public long FileSize
        {
            get { return 0; }
        }

        /// <summary>
        /// Gets the MIME type.
        /// </summary>
        /// <value>The MIME type.</value>
        public string MimeType
        {
            get { return null; }
        }

        /// <summary>
        /// Gets the name of the event.
        /// </summary>
        /// <value>The name of the event.</value>
        public string EventName
        {
            get { return null; }
        }

        /// <summary>
        /// Gets the aspect ratio.
        /// </summary>
        /// <value>The aspect ratio.</value>
        public Single AspectRatio
        {
            get { return 0.0f; }
        }

        /// <summary>
        /// Gets disk number
        /// </summary>
        /// <value>The disk number.</value>
        public int DiskNumber
        {
            get 
            {
                return 0;
            }
        }

        /// <summary>
        /// Gets the stream.
        /// </summary>
        /// <returns>A <see cref="T:System.Runtime.InteropServices.ComTypes.IStream"/> interface that represents a stream for reading.</returns>
        public System.Runtime.InteropServices.ComTypes.IStream GetStream()
        {
            // Stream and metadata access throw NotImplementedException rather than returning null,
            // so they must not be called on playlists.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets the media metadata.
        /// </summary>
        /// <returns>A <see cref="NMCoFoundationLib.INMCFMediaObjectMetaData"/> interface that represents the media object Metadata.</returns>
        public INMCFMediaObjectMetaData GetMediaObjectMetadata()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sets the media object metadata.
        /// </summary>
        /// <param name="mediaData">media metadata.</param>
        public void SetMediaObjectMetadata(INMCFMediaObjectMetaData mediaData)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets the user editable property.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns>The current value of the property.</returns>
        public object GetUserEditableProperty(string propertyName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sets the user editable property.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="propertyValue">The value of the property.</param>
        public void SetUserEditableProperty(string propertyName, object propertyValue)
        {
            throw new NotImplementedException();
        }
    }
}
