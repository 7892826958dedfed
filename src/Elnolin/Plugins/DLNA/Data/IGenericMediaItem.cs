using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices.ComTypes;
using NMCoFoundationLib;

namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// IGenericMediaItem
    /// </summary>
    public interface IGenericMediaItem
    {
        /// <summary>
        /// Gets the id.
        /// </summary>
        /// <value>The id.</value>
        Int64 Id { get; }

        /// <summary>
        /// Gets the URI.
        /// </summary>
        /// <value>The URI.</value>
        Uri Uri { get; }

        /// <summary>
        /// Gets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        string FileName { get; }

        /// <summary>
        /// Gets the extension.
        /// </summary>
        /// <value>The extension.</value>
        string Extension { get; }

        /// <summary>
        /// Gets the attributes.
        /// </summary>
        /// <value>The attributes.</value>
        DirEntryAttrs Attributes { get; }        

        /// <summary>
        /// Gets the kind of the media.
        /// </summary>
        /// <value>The kind of the media.</value>
        string MediaKind { get; }

        /// <summary>
        /// Gets the display name.
        /// </summary>
        /// <value>The display name.</value>
        String DisplayName { get; }

        /// <summary>
        /// Gets the artist.
        /// </summary>
        /// <value>The artist.</value>
        String Artist { get; }

        /// <summary>
        /// Gets the album artist.
        /// </summary>
        /// <value>The album artist.</value>
        String AlbumArtist { get; }

        /// <summary>
        /// Gets the title.
        /// </summary>
        /// <value>The title.</value>
        String Title { get; }

        /// <summary>
        /// Gets the album.
        /// </summary>
        /// <value>The album.</value>
        String Album { get; }

        /// <summary>
        /// Gets the music genre.
        /// </summary>
        /// <value>The music genre.</value>
        String Genre { get; }

        /// <summary>
        /// Gets the duration.
        /// </summary>
        /// <value>The duration.</value>
        TimeSpan Duration { get; }

        /// <summary>
        /// Gets the track number.
        /// </summary>
        /// <value>The track number.</value>
        Int32 TrackNumber { get; }

        /// <summary>
        /// Gets the rating.
        /// </summary>
        /// <value>The rating.</value>
        Int32 Rating { get; }

        /// <summary>
        /// Gets the production year.
        /// </summary>
        /// <value>The production year.</value>
        Int32 ProductionYear { get; }

        /// <summary>
        /// Gets the width.
        /// </summary>
        /// <value>The width.</value>
        Int32 Width { get; }

        /// <summary>
        /// Gets the height.
        /// </summary>
        /// <value>The height.</value>
        Int32 Height { get; }

        /// <summary>
        /// Gets the file creation time.
        /// </summary>
        /// <value>The file creation time.</value>
        DateTime FileCreationTime { get; }

        /// <summary>
        /// Gets the file modification time.
        /// </summary>
        /// <value>The file modification time.</value>
        DateTime FileModificationTime { get; }

        /// <summary>
        /// Gets the thumbnail URI.
        /// </summary>
        /// <value>The thumbnail URI.</value>
        Uri ThumbnailUri { get; }

        /// <summary>
        /// Gets the size of the file.
        /// </summary>
        /// <value>The size of the file.</value>
        Int64 FileSize { get; }

        /// <summary>
        /// Gets the MIME type.
        /// </summary>
        /// <value>The MIME type.</value>
        String MimeType { get; }

        /// <summary>
        /// Gets the name of the event.
        /// </summary>
        /// <value>The name of the event.</value>
        String EventName { get; }

        /// <summary>
        /// Gets the aspect ratio.
        /// </summary>
        /// <value>The aspect ratio.</value>
        Single AspectRatio { get; }

        /// <summary>
        /// Gets disk number
        /// </summary>
        /// <value>The disk number.</value>
        int DiskNumber { get; }

        /// <summary>
        /// Gets the stream.
        /// </summary>
        /// <returns>A <see cref="T:System.Runtime.InteropServices.ComTypes.IStream"/> interface that represents a stream for reading.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        IStream GetStream();

        /// <summary>
        /// Gets the media metadata.
        /// </summary>
        /// <returns>A <see cref="NMCoFoundationLib.INMCFMediaObjectMetaData"/> interface that represents the media object Metadata.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        INMCFMediaObjectMetaData GetMediaObjectMetadata();

        /// <summary>
        /// Sets the media object metadata.
        /// </summary>
        /// <param name="mediaData">media metadata.</param>
        void SetMediaObjectMetadata(INMCFMediaObjectMetaData mediaData);

        /// <summary>
        /// Gets the user editable property.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns>The current value of the property.</returns>
        object GetUserEditableProperty(string propertyName);

        /// <summary>
        /// Sets the user editable property.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="propertyValue">The value of the property.</param>
        void SetUserEditableProperty(string propertyName, object propertyValue);
    }
}
