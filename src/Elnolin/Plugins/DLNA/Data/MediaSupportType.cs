using System;

namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// The kinds of media the server publishes. The MediaKind_* and Media_Subtype_* names are the
    /// ones the settings are read under, and each shares its value with the plain name the folders
    /// test, so MediaKind_Picture is Photo and Media_Subtype_Movie is Movies.
    /// </summary>
    [Flags]
    public enum MediaSupportType
    {
        None = 0,
        Photo = 0x01,
        Video = 0x02,
        Music = 0x04,
        Movies = 0x08,
        TVShows = 0x10,
        All = Photo | Video | Music | Movies | TVShows,

        MediaKind_Picture = Photo,
        MediaKind_Video = Video,
        MediaKind_Audio = Music,
        Media_Subtype_Movie = Movies,
        Media_Subtype_TVShow = TVShows,
    }
}
