using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices.ComTypes;
using NMCoFoundationLib;

namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// Server version of NeroMediaLibraryFolder
    /// </summary>
    public class GenericFolder : IGenericMediaItem
    {
        /// <summary>
        /// A folder is identified by URI only and has no library entity, so most metadata
        /// properties return fixed defaults.
        /// </summary>
        private Uri folderUri;
        private string FolderName { get; set; }
        private DirEntryAttrs attributes = DirEntryAttrs.Folder;

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericFolder"/> class.
        /// </summary>
        /// <param name="folderUri">The folder URI.</param>
        public GenericFolder(Uri folderUri)
        {
            if (null == folderUri)
            {
                throw new ArgumentNullException("folderUri");
            }

            // FolderName stays null with this constructor, so DisplayName is taken from the last
            // URI segment.
            this.folderUri = folderUri;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericFolder"/> class.
        /// </summary>
        /// <param name="parentPath">The parent path.</param>
        /// <param name="folderName">Name of the folder.</param>
        [SuppressMessage("Microsoft.Design", "CA1057:StringUriOverloadsCallSystemUriOverloads")]
        public GenericFolder(string parentPath, string folderName)
        {
            if (string.IsNullOrEmpty(parentPath))
            {
                throw new ArgumentNullException("parentPath");
            }

            if (string.IsNullOrEmpty(folderName))
            {
                throw new ArgumentNullException("folderName");
            }

            this.FolderName = folderName;
            this.folderUri = new Uri(string.Format(CultureInfo.InvariantCulture, "{0}/{1}", parentPath, folderName));          
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericFolder"/> class.
        /// </summary>
        /// <param name="folderUri">The folder URI.</param>
        /// <param name="folderName">Name of the folder.</param>
        public GenericFolder(Uri folderUri, string folderName)
        {
            if (null == folderUri)
            {
                throw new ArgumentNullException("folderUri");
            }

            if (string.IsNullOrEmpty(folderName))
            {
                throw new ArgumentNullException("folderName");
            }

            this.FolderName = folderName;
            this.folderUri = folderUri;
        }

        /// <summary>
        /// Gets the id.
        /// </summary>
        /// <value>The id.</value>
        public long Id
        {
            // Folders have no database id, so -1 is always returned.
            get { return -1; }
        }

        /// <summary>
        /// Gets the URI.
        /// </summary>
        /// <value>The URI.</value>
        public Uri Uri
        {
            get
            {
                return this.folderUri;
            }
        }

        /// <summary>
        /// Gets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        public string FileName
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the extension.
        /// </summary>
        /// <value>The extension.</value>
        public string Extension
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the attributes.
        /// </summary>
        /// <value>The attributes.</value>
        public DirEntryAttrs Attributes
        {
            get
            {
                return this.attributes;
            }
        }

        /// <summary>
        /// Gets the kind of the media.
        /// </summary>
        /// <value>The kind of the media.</value>
        public string MediaKind
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the display name.
        /// </summary>
        /// <value>The display name.</value>
        public string DisplayName
        {
            get
            {
                // An explicit folder name takes precedence over the URI.
                if (!string.IsNullOrEmpty(this.FolderName))
                {
                    return this.FolderName;
                }

                // Uri.Segments requires an absolute URI and throws InvalidOperationException for a
                // relative one.
                if ((null != this.folderUri) && (this.folderUri.Segments.Length > 0))
                {
                    string folderName = this.folderUri.Segments[this.folderUri.Segments.Length - 1].TrimEnd('/');
                    // Escapes are decoded, so "My%20Songs" becomes "My Songs".
                    folderName = System.Uri.UnescapeDataString(folderName);
                    return folderName;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the artist.
        /// </summary>
        /// <value>The artist.</value>
        public string Artist
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the album artist.
        /// </summary>
        /// <value>The album artist.</value>
        public string AlbumArtist
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the title.
        /// </summary>
        /// <value>The title.</value>
        public string Title
        {
            get
            {
                return this.DisplayName;
            }
        }

        /// <summary>
        /// Gets the album.
        /// </summary>
        /// <value>The album.</value>
        public string Album
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the music genre.
        /// </summary>
        /// <value>The music genre.</value>
        public string Genre
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the duration.
        /// </summary>
        /// <value>The duration.</value>
        public TimeSpan Duration
        {
            get
            {
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Gets the track number.
        /// </summary>
        /// <value>The track number.</value>
        public int TrackNumber
        {
            get
            {
                // -1 matches GenericFile's value for an unknown track number.
                return -1;
            }
        }

        /// <summary>
        /// Gets the rating.
        /// </summary>
        /// <value>The rating.</value>
        public int Rating
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Gets the production year.
        /// </summary>
        /// <value>The production year.</value>
        public int ProductionYear
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Gets the width.
        /// </summary>
        /// <value>The width.</value>
        public int Width
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Gets the height.
        /// </summary>
        /// <value>The height.</value>
        public int Height
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Gets the file creation time.
        /// </summary>
        /// <value>The file creation time.</value>
        public DateTime FileCreationTime
        {
            get
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Gets the file modification time.
        /// </summary>
        /// <value>The file modification time.</value>
        public DateTime FileModificationTime
        {
            get
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Gets the thumbnail URI.
        /// </summary>
        /// <value>The thumbnail URI.</value>
        public Uri ThumbnailUri
        {
            get
            {
                return null;
            }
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
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the name of the event.
        /// </summary>
        /// <value>The name of the event.</value>
        public string EventName
        {
            get
            {
                return null;
            }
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
            // A folder has no stream or metadata, and both return null. GenericPlaylist throws
            // NotImplementedException for the same calls.
            return null;
        }

        /// <summary>
        /// Gets the media metadata.
        /// </summary>
        /// <returns>A <see cref="NMCoFoundationLib.INMCFMediaObjectMetaData"/> interface that represents the media object Metadata.</returns>
        public INMCFMediaObjectMetaData GetMediaObjectMetadata()
        {
            return null;
        }

        /// <summary>
        /// Sets the media object metadata.
        /// </summary>
        /// <param name="mediaData">media metadata.</param>
        public void SetMediaObjectMetadata(INMCFMediaObjectMetaData mediaData)
        {
            // Setters and user properties throw NotImplementedException.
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
