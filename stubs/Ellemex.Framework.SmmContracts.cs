// Stand-in for the host's contracts assembly (Ellemex.Framework.SmmContracts): the kinds of media,
// object metadata (a general property container and one container per stream), property keys, and
// the thumbnail query. The host's files name one kind or key in several ways; those names share one
// value.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Ellemex.Framework.SmmContracts.MediaLibrary
{
    [System.Flags]
    public enum MediaKind
    {
        None = 0,
        Image = 1,
        Audio = 2,
        Video = 4,
        Picture = Image,
        Photo = Image,
        ImageFile = Image,
        image = Image,
        Music = Audio,
        Track = Audio,
        AudioFile = Audio,
        music = Audio,
        Movie = Video,
        VideoFile = Video,
        video = Video,
        all = Image | Audio | Video,
    }
}

namespace Ellemex.Framework.SmmContracts
{
    /// <summary>The properties of a media object. Duration is in seconds (double), sizes in bytes
    /// (long), dimensions are Dimension values, kinds are "VIDEO", "AUDIO" or "IMAGE".</summary>
    public enum PredefinedPropertyKey
    {
        FileName = 1,
        Property_FileName = FileName,
        FolderName,
        Property_FolderName = FolderName,
        FileExtension,
        Property_FileExtension = FileExtension,
        MimeType,
        Property_MimeType = MimeType,
        ContentType,
        Property_ContentType = ContentType,
        Title,
        Property_Title = Title,
        TitleSort,
        Album,
        Property_Album = Album,
        AlbumArtist,
        Property_AlbumArtist = AlbumArtist,
        Artist,
        Property_Artist = Artist,
        Author,
        Property_Creator = Author,
        Genre,
        Property_Genre = Genre,
        TrackNumber,
        Rating,
        Property_Rating = Rating,
        Duration,
        Property_Duration = Duration,
        FormatDuration,
        Size,
        File_Size = Size,
        Property_Size = Size,
        FormatSize,
        FileCreationTime,
        CreationDateTime = FileCreationTime,
        FileModificationTime,
        ModificationDateTime = FileModificationTime,
        Property_Modified = FileModificationTime,
        Property_Date,
        CameraDateTime,
        UpnpClass,
        ObjectClass = UpnpClass,
        UpnpArt,
        Thumbnail,
        Property_AlbumCoverBmp,
        FormatName,
        Format = FormatName,
        General_DerivedKind,
        Generator = General_DerivedKind,
        StreamType,
        Stream_DerivedKind = StreamType,
        VideoType,
        Codec = VideoType,
        VideoDimensions,
        Dimension = VideoDimensions,
        Resolution = VideoDimensions,
        Video_Resolution = VideoDimensions,
        SourcePixelDimension = VideoDimensions,
        Pixels,
        AspectRatio,
        FrameRate,
        Interlaced,
        IsHDVContent,
        Bitrate,
        MinBitrate,
        MaxBitrate,
        AudioChannels,
        Property_ChannelCount = AudioChannels,
        SamplingRate,
        SampleRate = SamplingRate,
        AudioSampleSize,
        SampleBitWidth = AudioSampleSize,
        AudioSamplesPerVideoFrame,
        Property_AudioPreview,
        Property_AudioSource,
        Property_BufferingState,
        Property_BufferWatermark,
        Property_MappingData,
        Property_ContentPath,
        Property_ContentID,
        Property_EncodingStatus,
        Property_EncodingQuality,
        Property_IsCorrupt,
        Property_IsEditable,
        Property_LibraryKey,
        Property_Offset,
        Property_ItemPath,
        Property_VirtualPath,
    }

    public enum ExtendedPropertyKey
    {
        BitDepth = 1,
        Rotation,
        Video_DurationDetermined,
        Property_Stream_aggregateKey,
    }

    /// <summary>How the metadata store treats its stored entry when asked.</summary>
    public enum GmdsUpdate
    {
        None = 0,
        DoNotUpdate = None,
        Lazy = 1,
        GMDSU_UPDATE_IF_NEEDED = Lazy,
        Preferred = Lazy,
        Wait = 2,
    }

    public enum ThumbnailSize
    {
        w90DR_h60DR,
        Large,
    }

    public enum ThumbnailExtraction
    {
        Exact,
        IfMissing,
    }

    public struct Dimension
    {
        public int Width { get; set; }

        public int Height { get; set; }
    }

    public interface IPropertyKey
    {
        /// <summary>The number the engine's COM metadata containers know this key by.</summary>
        int LegacyId { get; }
    }

    public static class PropertyKeyFactory
    {
        /// <summary>Predefined keys keep their number; extended keys are numbered from 0x10000.</summary>
        private const int ExtendedBase = 0x10000;

        public static IPropertyKey Create(PredefinedPropertyKey key)
        {
            return new PropertyKey((int)key);
        }

        public static IPropertyKey Create(ExtendedPropertyKey key)
        {
            return new PropertyKey(ExtendedBase + (int)key);
        }

        private sealed class PropertyKey : IPropertyKey, IEquatable<PropertyKey>
        {
            public PropertyKey(int legacyId)
            {
                LegacyId = legacyId;
            }

            public int LegacyId { get; }

            public bool Equals(PropertyKey other) => other != null && other.LegacyId == LegacyId;

            public override bool Equals(object obj) => Equals(obj as PropertyKey);

            public override int GetHashCode() => LegacyId;

            public override string ToString() => LegacyId.ToString(CultureInfo.InvariantCulture);
        }
    }

    public interface IPropertyContainer
    {
        IEnumerable<IPropertyKey> PropertyList { get; }

        bool HasProperty(IPropertyKey key);

        /// <summary>The value stored under the key, or null when there is none.</summary>
        object TryGetObject(IPropertyKey key);

        string GetString(IPropertyKey key);

        int GetInt32(IPropertyKey key);

        double GetDouble(IPropertyKey key);

        Dimension GetDimension(IPropertyKey key);

        void SetString(IPropertyKey key, string value);

        void SetInt32(IPropertyKey key, int value);

        void SetInt64(IPropertyKey key, long value);

        void SetDouble(IPropertyKey key, double value);

        void SetBoolean(IPropertyKey key, bool value);

        void SetDimension(IPropertyKey key, Dimension value);

        void SetTimestamp(IPropertyKey key, DateTime value, bool isUtc);
    }

    /// <summary>Values by key, in the order they were first set. The Get methods throw
    /// KeyNotFoundException for a key that has no value.</summary>
    public class PropertyContainer : IPropertyContainer
    {
        private readonly Dictionary<IPropertyKey, object> values = new Dictionary<IPropertyKey, object>();
        private readonly List<IPropertyKey> keys = new List<IPropertyKey>();

        public IEnumerable<IPropertyKey> PropertyList => keys.AsReadOnly();

        public bool HasProperty(IPropertyKey key) => values.ContainsKey(key);

        public object TryGetObject(IPropertyKey key)
        {
            object value;
            return values.TryGetValue(key, out value) ? value : null;
        }

        public string GetString(IPropertyKey key) => Convert.ToString(Get(key), CultureInfo.InvariantCulture);

        public int GetInt32(IPropertyKey key) => Convert.ToInt32(Get(key), CultureInfo.InvariantCulture);

        public double GetDouble(IPropertyKey key) => Convert.ToDouble(Get(key), CultureInfo.InvariantCulture);

        public Dimension GetDimension(IPropertyKey key) => (Dimension)Get(key);

        public void SetString(IPropertyKey key, string value) => Set(key, value);

        public void SetInt32(IPropertyKey key, int value) => Set(key, value);

        public void SetInt64(IPropertyKey key, long value) => Set(key, value);

        public void SetDouble(IPropertyKey key, double value) => Set(key, value);

        public void SetBoolean(IPropertyKey key, bool value) => Set(key, value);

        public void SetDimension(IPropertyKey key, Dimension value) => Set(key, value);

        /// <summary>The DateTime is kept as given.</summary>
        public void SetTimestamp(IPropertyKey key, DateTime value, bool isUtc) => Set(key, value);

        private object Get(IPropertyKey key)
        {
            object value;
            if (!values.TryGetValue(key, out value))
            {
                throw new KeyNotFoundException("No value for property " + key);
            }
            return value;
        }

        private void Set(IPropertyKey key, object value)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            if (!values.ContainsKey(key))
            {
                keys.Add(key);
            }
            values[key] = value;
        }
    }

    public interface IObjectMetadata
    {
        IPropertyContainer GeneralMetadata { get; }

        int StreamCount { get; }

        /// <summary>The container of the stream at the index, or null when there is no such stream.</summary>
        IPropertyContainer GetStreamMetadata(int index);

        bool HasStreamMetadata();

        void AppendStream(IPropertyContainer stream);
    }

    /// <summary>The object that a thumbnail is asked for, and how.</summary>
    public interface IThumbnailQuery
    {
        long ObjectId { get; }

        ThumbnailSize Size { get; }
    }

    public class ThumbnailQuery : IThumbnailQuery
    {
        public ThumbnailQuery(long objectId, DateTime modificationTime, ThumbnailSize size, GmdsUpdate update, ThumbnailExtraction extraction)
        {
            ObjectId = objectId;
            ModificationTime = modificationTime;
            Size = size;
            Update = update;
            Extraction = extraction;
        }

        public long ObjectId { get; }

        public DateTime ModificationTime { get; }

        public ThumbnailSize Size { get; }

        public GmdsUpdate Update { get; }

        public ThumbnailExtraction Extraction { get; }
    }
}
