// Stand-in for the host's basics assembly (Ellemex.Framework.SmmBasics): the path of a media object,
// the kind and MIME type that a file extension stands for, and access to objects behind a URI.
using System;
using System.Collections.Generic;
using System.IO;
using Ellemex.Framework.SmmContracts.MediaLibrary;

namespace Ellemex.Framework.SmmBasics
{
    public interface IMediaPath
    {
        Uri Uri { get; }
    }

    public class MediaPath : IMediaPath
    {
        /// <summary>The flag is not used by the stand-in.</summary>
        public MediaPath(Uri uri, bool flag)
        {
            Uri = uri ?? throw new ArgumentNullException(nameof(uri));
        }

        public Uri Uri { get; }
    }

    public static class FileExtensions
    {
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" }, { ".gif", "image/gif" },
            { ".bmp", "image/bmp" }, { ".tif", "image/tiff" }, { ".tiff", "image/tiff" },
            { ".mp3", "audio/mpeg" }, { ".wav", "audio/wav" }, { ".wma", "audio/x-ms-wma" }, { ".m4a", "audio/mp4" },
            { ".aac", "audio/aac" }, { ".flac", "audio/flac" }, { ".ogg", "audio/ogg" },
            { ".mp4", "video/mp4" }, { ".m4v", "video/mp4" }, { ".mkv", "video/x-matroska" }, { ".avi", "video/avi" },
            { ".wmv", "video/x-ms-wmv" }, { ".mpg", "video/mpeg" }, { ".mpeg", "video/mpeg" }, { ".ts", "video/mp2t" },
            { ".m2ts", "video/mp2t" }, { ".mov", "video/quicktime" }, { ".webm", "video/webm" },
        };

        public static MediaKind GuessMediaKindByExtension(string path)
        {
            string mimeType = GuessMimeType(path);
            if (mimeType == null)
            {
                return MediaKind.None;
            }
            if (mimeType.StartsWith("image/", StringComparison.Ordinal))
            {
                return MediaKind.Image;
            }
            return mimeType.StartsWith("audio/", StringComparison.Ordinal) ? MediaKind.Audio : MediaKind.Video;
        }

        /// <summary>The MIME type for the path's extension, or null for an extension not known.</summary>
        internal static string GuessMimeType(string path)
        {
            string mimeType;
            return MimeTypes.TryGetValue(Path.GetExtension(path ?? string.Empty), out mimeType) ? mimeType : null;
        }
    }

    public static class UriAccessFactory
    {
        /// <summary>Opens the object behind the URI through the accessor T. No accessor is
        /// registered with the stand-in, so the answer is always null.</summary>
        public static T OpenUriAs<T>(Uri uri) where T : class
        {
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }
            return null;
        }
    }
}
