using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Nero.Framework.MediaLibrary;
using Nero.Framework.SmmContracts;
using NMCoFoundationLib;
using NMDataServicesLib;
using Nero.MediaLibrary;
using System.Windows.Threading;
using System.Threading;

namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// Generic file
    /// </summary>
    public class GenericFile : IGenericMediaItem
    {
        /// <summary>
        /// Wraps one library File as a media item. Every File-backed property has a fixed fallback
        /// for when File is null.
        /// </summary>
        private LibraryAdapter libraryAdapter;
        private File File { get; set; }
        private System.Uri fileUri;
        private Uri thumbnailUri;
        /// <summary>
        /// A file item always reports File. Nothing reassigns this field.
        /// </summary>
        private DirEntryAttrs attributes = DirEntryAttrs.File;
        private INMCFMediaObjectMetaData mediaMetadata;
        /// <summary>
        /// Initializes a new instance of the <see cref="GenericFile"/> class.
        /// </summary>
        /// <param name="file">The file.</param>
        public GenericFile(File file)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }

            this.File = file;
            try
            {
                // The adapter is taken from the calling thread, so this constructor must run on a
                // thread that has a library adapter. Any failure is rethrown unchanged.
                this.libraryAdapter = LibraryAdapter.FromThread(Thread.CurrentThread);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericFile"/> class.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="libAdapter">The library adapter.</param>
        public GenericFile(File file, LibraryAdapter libAdapter)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }

            if (libAdapter == null)
            {
                throw new ArgumentNullException("libAdapter");
            }

            this.File = file;
            this.libraryAdapter = libAdapter;
        }

        /// <summary>
        /// Gets the id.
        /// </summary>
        /// <value>The id.</value>
        public long Id
        {
            get
            {
                if (this.File == null)
                {
                    return -1;
                }

                return this.File.PKFile;
            }
        }

        /// <summary>
        /// Gets the URI.
        /// </summary>
        /// <value>The URI.</value>
        public Uri Uri
        {
            get
            {
                // Resolved once through the adapter and then cached. A null result is not cached,
                // so the Invoke repeats on every read until a value exists.
                if (null == this.fileUri)
                {
                    this.libraryAdapter.Invoke(
                        () =>
                        {
                            this.fileUri = this.File != null ? this.File.Uri : null;
                        },
                        DispatcherPriority.Normal);
                }

                return this.fileUri;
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
                if (this.File == null)
                {
                    return null;
                }

                return this.File.FileName;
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
                if (this.File == null)
                {
                    return null;
                }

                return this.File.Extension;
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
                if (this.File == null)
                {
                    return null;
                }

                return this.File.MediaKindString;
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
                if (this.File != null)
                {
                    // A null or empty Title falls back to FileName.
                    if (string.IsNullOrEmpty(this.File.Title))
                    {
                        return this.File.FileName;
                    }
                    else
                    {
                        return this.File.Title;
                    }
                }
                else
                {
                    // Reached only without a File. It reads Uri, which goes through the adapter.
                    return this.Uri.ToString();
                }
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
                if (this.File == null)
                {
                    return null;
                }

                return this.File.Artist;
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
                if (this.File == null)
                {
                    return null;
                }

                return this.File.AlbumArtist;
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
                if (this.File == null)
                {
                    // Without a File, Title uses DisplayName instead of returning null.
                    return this.DisplayName;
                }

                return this.File.Title;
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
                if (this.File == null)
                {
                    return null;
                }

                return this.File.Album;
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
                if (this.File == null)
                {
                    return null;
                }

                return this.File.Genre;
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
                if ((this.File != null) && (this.File.Duration != null))
                {
                    // Duration is stored as ticks. For example, 30,000,000 ticks is 3 seconds.
                    return TimeSpan.FromTicks(this.File.Duration.Value);
                }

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
                if ((this.File != null) && (this.File.TrackNumber != null))
                {
                    return this.File.TrackNumber.Value;
                }

                // An unknown track number is -1, not 0 as for the other numeric fallbacks.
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
                if (this.File == null)
                {
                    return 0;
                }

                return this.File.Rating;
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
                if ((this.File != null) && (this.File.ProductionYear != null))
                {
                    return this.File.ProductionYear.Value;
                }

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
                if ((this.File != null) && (this.File.Width != null))
                {
                    return this.File.Width.Value;
                }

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
                if ((this.File != null) && (this.File.Height != null))
                {
                    return this.File.Height.Value;
                }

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
                if (this.File == null)
                {
                    return DateTime.MinValue;
                }

                return this.File.FileCreationTime;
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
                if (this.File == null)
                {
                    return DateTime.MinValue;
                }

                return this.File.FileModificationTime;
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
                // Once a non-null thumbnail URI has been built it is reused. A null result is
                // recomputed on every read.
                if (null != this.thumbnailUri)
                {
                    return this.thumbnailUri;
                }

                // The thumbnail path is keyed by File.Guid. Without a File, adapter, Uri or Guid
                // there is no thumbnail.
                if ((File == null) || (this.libraryAdapter == null) || (null == File.Uri) || string.IsNullOrEmpty(File.Guid))
                {
                    return null;
                }

                // Size is always Normal here, so the size test below always holds.
                ThumbnailSize size = ThumbnailSize.Normal;
                string thumbnailPath = this.libraryAdapter.GetThumbnailPath(File.Guid, size);

                // Falls back to the D160 thumbnail when the Normal one does not exist. The
                // fallback path is not checked for existence.
                if ((!Nero.Library.FileOperations.Exists(thumbnailPath)) && (size == ThumbnailSize.Normal))
                {
                    thumbnailPath = this.libraryAdapter.GetThumbnailPath(File.Guid, ThumbnailSize.D160);
                }

                // new Uri needs an absolute path and throws UriFormatException otherwise.
                thumbnailUri = string.IsNullOrEmpty(thumbnailPath) ? null : new Uri(thumbnailPath);

                return thumbnailUri;
            }
        }

        /// <summary>
        /// Gets the size of the file.
        /// </summary>
        /// <value>The size of the file.</value>
        public long FileSize
        {
            get
            {
                if (this.File == null)
                {
                    return 0;
                }

                return this.File.FileSize;
            }
        }

        /// <summary>
        /// Gets the MIME type.
        /// </summary>
        /// <value>The MIME type.</value>
        public string MimeType
        {
            get
            {
                // Always null for this type.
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
                if (this.File == null)
                {
                    return null;
                }

                return this.File.EventName;
            }
        }

        /// <summary>
        /// Gets the aspect ratio.
        /// </summary>
        /// <value>The aspect ratio.</value>
        public float AspectRatio
        {
            get
            {
                if (this.File == null)
                {
                    return 0f;
                }

                return this.File.AspectRatio;
            }
        }

        /// <summary>
        /// Gets disk number
        /// </summary>
        /// <value>The disk number.</value>
        public int DiskNumber
        {
            get 
            {
                if ((this.File != null) && (this.File.DiskNumber != null))
                {
                    return this.File.DiskNumber.Value;
                }

                return 0;
            }
        }

        /// <summary>
        /// Gets the stream.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Runtime.InteropServices.ComTypes.IStream"/> interface that represents a stream for reading.
        /// </returns>
        public IStream GetStream()
        {
            if (this.File == null)
            {
                return null;
            }

            IStream stream;
            // Opens the file for reading with mode 0. A negative HRESULT yields null rather than
            // an exception.
            if (NativeMethods.SHCreateStreamOnFile(this.Uri.LocalPath, 0, out stream) < 0)
            {
                return null;
            }

            return stream;
        }

        /// <summary>
        /// Gets the media metadata.
        /// </summary>
        /// <returns>
        /// A <see cref="NMCoFoundationLib.INMCFMediaObjectMetaData"/> interface that represents the media object Metadata.
        /// </returns>
        public INMCFMediaObjectMetaData GetMediaObjectMetadata()
        {
            // Metadata is cached after the first success. A failed lookup is retried on the next
            // call.
            if (this.mediaMetadata != null)
            {
                return this.mediaMetadata;
            }

            if (this.File != null)
            {
                INMDSUriAccessFactory mediaObjectFactory = new NMDSUriAccessFactoryClass();
                // Opens the local file through the accessor named by the string. The result is
                // usable only if it implements INMDSGetObjectMetaData.
                object mediaMetaData = mediaObjectFactory.OpenUriAs(this.Uri.LocalPath, "NMDS.Accessor.GetObjectMetaData");

                INMDSGetObjectMetaData getObjectMetaData = mediaMetaData as INMDSGetObjectMetaData;

                // The factory is released as soon as the accessor is obtained, and the accessor
                // once it has answered.
                Marshal.ReleaseComObject(mediaObjectFactory);
                mediaObjectFactory = null;

                // Get the media meta data.
                if (getObjectMetaData != null)
                {
                    // The flag 8u is passed through unchanged.
                    this.mediaMetadata = getObjectMetaData.GetObjectMetaData(8u);
                    if (Marshal.IsComObject(getObjectMetaData)) Marshal.ReleaseComObject(getObjectMetaData);
                }
            }

            return this.mediaMetadata;
        }

        /// <summary>
        /// Sets the media object metadata.
        /// </summary>
        /// <param name="mediaData">media metadata.</param>
        public void SetMediaObjectMetadata(INMCFMediaObjectMetaData mediaData)
        {
            // Writing metadata and user properties is not supported on this type. These calls
            // throw NotImplementedException.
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
