/*
 * Builds, once per process, a fixed tree of container Uris under a single nmh root, and keeps
 * static tables keyed by those Uris for display names, fixed container ids, UPnP media classes and
 * TV show posters. The static constructor creates each Uri by resolving a relative, escaped
 * segment against its parent, then fills the display-name and fixed-id tables. The lookup methods
 * only read these tables and return null or false when a Uri has no entry. Lookups match on Uri
 * equality, so callers must pass Uris equal to the ones built here. The poster table is filled
 * after construction through AddTVShowPosterToDictionary.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;

namespace Elnolin.Plugins.DLNA.Data
{
    internal static class UPnPUris
    {
        #region struct
        /// <summary>
        /// Poster data for one TV show container Uri, held by value. As a struct it is copied when
        /// stored, so changing the caller's variable after AddTVShowPosterToDictionary leaves the
        /// stored entry unchanged.
        /// </summary>
        public struct TVShowPoster
        {
            public string UPnPMediaClass { get; set; }
            public long MovieAndTVShow { get; set; }
            public string Season { get; set; }
        }
        internal static Uri Root;
        internal static Uri Videos;
        internal static Uri Photos;
        internal static Uri Music;
        internal static Uri Movies;
        internal static Uri TVShows;
        internal static Uri Photos_Timeline;
        internal static Uri Photos_Face;
        internal static Uri Photos_Place;
        internal static Uri Photos_AITags;
        internal static Uri Photos_Marked;
        internal static Uri Photos_Rated;
        internal static Uri Photos_Rated_1Star;
        internal static Uri Photos_Rated_2Star;
        internal static Uri Photos_Rated_3Star;
        internal static Uri Photos_Rated_4Star;
        internal static Uri Photos_Rated_5Star;
        internal static Uri Photos_RecentlyAdded;
        internal static Uri Photos_RecentlyModified;
        internal static Uri Photos_SmartAlbum;
        internal static Uri Photos_Album;
        internal static Uri Photos_PersonGroup;
        /// <summary>
        /// Video sub-containers reuse many photo segment names under Videos; Recently played stands
        /// where photos have Recently modified.
        /// </summary>
        internal static Uri Videos_Timeline;
        internal static Uri Videos_Marked;
        internal static Uri Videos_Place;
        internal static Uri Videos_Rated;
        internal static Uri Videos_Rated_1Star;
        internal static Uri Videos_Rated_2Star;
        internal static Uri Videos_Rated_3Star;
        internal static Uri Videos_Rated_4Star;
        internal static Uri Videos_Rated_5Star;
        internal static Uri Videos_RecentlyAdded;
        internal static Uri Videos_RecentlyPlayed;
        internal static Uri Videos_SmartAlbum;
        internal static Uri Videos_Album;
        /// <summary>
        /// Movie and TV show sub-containers use the same segment names except for the first, All
        /// movies versus All TVShows.
        /// </summary>
        internal static Uri Movies_AllMovies;
        internal static Uri Movies_Marked;
        internal static Uri Movies_RecentlyAdded;
        internal static Uri Movies_RecentlyViewed;
        internal static Uri Movies_LatelyReleased;
        internal static Uri Movies_Watchlist;
        internal static Uri TVShows_AllTVShows;
        internal static Uri TVShows_Marked;
        internal static Uri TVShows_RecentlyAdded;
        internal static Uri TVShows_RecentlyViewed;
        internal static Uri TVShows_LatelyReleased;
        internal static Uri TVShows_Watchlist;
        /// <summary>
        /// Every field from Music_Albums to Music_Playlist also receives a fixed container id in
        /// the static constructor.
        /// </summary>
        internal static Uri Music_Albums;
        internal static Uri Music_Artists;
        internal static Uri Music_Genres;
        internal static Uri Music_Titles;
        internal static Uri Music_Marked;
        internal static Uri Music_Rated;
        internal static Uri Music_Rated_1Star;
        internal static Uri Music_Rated_2Star;
        internal static Uri Music_Rated_3Star;
        internal static Uri Music_Rated_4Star;
        internal static Uri Music_Rated_5Star;
        internal static Uri Music_RecentlyAdded;
        internal static Uri Music_RecentlyPlayed;
        internal static Uri Music_Playlist;
        internal static Uri Slideshows;
        internal static Uri Folder;
        internal static Uri Videos_Folder;
        internal static Uri Photos_Folder;
        internal static Uri Music_Folder;
        internal static Uri Movies_Folder;
        internal static Uri TVShows_Folder;
        internal static Uri AllFiles;

        internal static Uri TemporaryItems;

        private static Dictionary<Uri, string> dictUriToDisplayName = new Dictionary<Uri, string>();
        /// <summary>
        /// Maps a container Uri to its fixed container id string; only Root and the Music
        /// sub-containers are entered.
        /// </summary>
        private static Dictionary<Uri, string> dictUriToFixedContainerId = new Dictionary<Uri, string>();
        /// <summary>
        /// Maps a container Uri to a UPnP media class string, read by GetUPnPMediaClassForUri.
        /// </summary>
        private static Dictionary<Uri, string> dictUriToUPnPMediaClass = new Dictionary<Uri, string>();
        /// <summary>
        /// Poster entries keyed by Uri, added after construction; the first entry stored for a Uri
        /// is the one kept.
        /// </summary>
        private static Dictionary<Uri, TVShowPoster> dictUriTVShowPoster = new Dictionary<Uri, TVShowPoster>();
        #endregion

        #region Constructor
        /// <summary>
        /// Runs once, before the first use of any member of the class. Each parent Uri is assigned
        /// before any child that resolves against it, because new Uri(base, relative) throws
        /// ArgumentNullException while base is still null.
        /// </summary>
        static UPnPUris()
        {
            // Empty authority and path /, so each child segment lands directly below that slash.
            UPnPUris.Root = new Uri("nmh:///");

            UPnPUris.Videos = new Uri(UPnPUris.Root, Uri.EscapeUriString("Videos/"));
            UPnPUris.Photos = new Uri(UPnPUris.Root, Uri.EscapeUriString("Photos/"));
            UPnPUris.Music = new Uri(UPnPUris.Root, Uri.EscapeUriString("Music/"));
            UPnPUris.Movies = new Uri(UPnPUris.Root, Uri.EscapeUriString("Movies/"));
            UPnPUris.TVShows = new Uri(UPnPUris.Root, Uri.EscapeUriString("TVShows/"));

            UPnPUris.Photos_Timeline = new Uri(UPnPUris.Photos, Uri.EscapeUriString("Timeline/"));
            UPnPUris.Photos_Face = new Uri(UPnPUris.Photos, Uri.EscapeUriString("Faces/"));
            UPnPUris.Photos_Place = new Uri(UPnPUris.Photos, Uri.EscapeUriString("Places/"));
            UPnPUris.Photos_AITags = new Uri(UPnPUris.Photos, Uri.EscapeUriString("AITags/"));
            UPnPUris.Photos_Marked = new Uri(UPnPUris.Photos, Uri.EscapeUriString("Marked/"));
            UPnPUris.Photos_Rated = new Uri(UPnPUris.Photos, Uri.EscapeUriString("Rated/"));
            UPnPUris.Photos_Rated_1Star = new Uri(UPnPUris.Photos_Rated, Uri.EscapeUriString("1-Star/"));
            UPnPUris.Photos_Rated_2Star = new Uri(UPnPUris.Photos_Rated, Uri.EscapeUriString("2-Star/"));
            UPnPUris.Photos_Rated_3Star = new Uri(UPnPUris.Photos_Rated, Uri.EscapeUriString("3-Star/"));
            UPnPUris.Photos_Rated_4Star = new Uri(UPnPUris.Photos_Rated, Uri.EscapeUriString("4-Star/"));
            UPnPUris.Photos_Rated_5Star = new Uri(UPnPUris.Photos_Rated, Uri.EscapeUriString("5-Star/"));
            UPnPUris.Photos_RecentlyAdded = new Uri(UPnPUris.Photos, Uri.EscapeUriString("Recently added/"));
            UPnPUris.Photos_RecentlyModified = new Uri(UPnPUris.Photos, Uri.EscapeUriString("Recently modified/"));
            UPnPUris.Photos_SmartAlbum = new Uri(UPnPUris.Photos, Uri.EscapeUriString("Smart albums/"));
            UPnPUris.Photos_Album = new Uri(UPnPUris.Photos, Uri.EscapeUriString("Albums/"));
            UPnPUris.Photos_PersonGroup = new Uri(UPnPUris.Photos, Uri.EscapeUriString("Person group/"));

            UPnPUris.Videos_Timeline = new Uri(UPnPUris.Videos, Uri.EscapeUriString("Timeline/"));
            UPnPUris.Videos_Marked = new Uri(UPnPUris.Videos, Uri.EscapeUriString("Marked/"));
            UPnPUris.Videos_Place = new Uri(UPnPUris.Videos, Uri.EscapeUriString("Places/"));
            UPnPUris.Videos_Rated = new Uri(UPnPUris.Videos, Uri.EscapeUriString("Rated/"));
            UPnPUris.Videos_Rated_1Star = new Uri(UPnPUris.Videos_Rated, Uri.EscapeUriString("1-Star/"));
            UPnPUris.Videos_Rated_2Star = new Uri(UPnPUris.Videos_Rated, Uri.EscapeUriString("2-Star/"));
            UPnPUris.Videos_Rated_3Star = new Uri(UPnPUris.Videos_Rated, Uri.EscapeUriString("3-Star/"));
            UPnPUris.Videos_Rated_4Star = new Uri(UPnPUris.Videos_Rated, Uri.EscapeUriString("4-Star/"));
            UPnPUris.Videos_Rated_5Star = new Uri(UPnPUris.Videos_Rated, Uri.EscapeUriString("5-Star/"));
            UPnPUris.Videos_RecentlyAdded = new Uri(UPnPUris.Videos, Uri.EscapeUriString("Recently added/"));
            UPnPUris.Videos_RecentlyPlayed = new Uri(UPnPUris.Videos, Uri.EscapeUriString("Recently played/"));
            UPnPUris.Videos_SmartAlbum = new Uri(UPnPUris.Videos, Uri.EscapeUriString("Smart albums/"));
            UPnPUris.Videos_Album = new Uri(UPnPUris.Videos, Uri.EscapeUriString("Albums/"));

            // Movies and TV shows have no Rated branch, so all their children resolve directly
            // against the category Uri.
            UPnPUris.Movies_AllMovies = new Uri(UPnPUris.Movies, Uri.EscapeUriString("All movies/"));
            UPnPUris.Movies_Marked = new Uri(UPnPUris.Movies, Uri.EscapeUriString("Marked/"));
            UPnPUris.Movies_RecentlyAdded = new Uri(UPnPUris.Movies, Uri.EscapeUriString("Recently added/"));
            UPnPUris.Movies_RecentlyViewed = new Uri(UPnPUris.Movies, Uri.EscapeUriString("Recently viewed/"));
            UPnPUris.Movies_LatelyReleased = new Uri(UPnPUris.Movies, Uri.EscapeUriString("Lately released/"));
            UPnPUris.Movies_Watchlist = new Uri(UPnPUris.Movies, Uri.EscapeUriString("Watchlist/"));

            UPnPUris.TVShows_AllTVShows = new Uri(UPnPUris.TVShows, Uri.EscapeUriString("All TVShows/"));
            UPnPUris.TVShows_Marked = new Uri(UPnPUris.TVShows, Uri.EscapeUriString("Marked/"));
            UPnPUris.TVShows_RecentlyAdded = new Uri(UPnPUris.TVShows, Uri.EscapeUriString("Recently added/"));
            UPnPUris.TVShows_RecentlyViewed = new Uri(UPnPUris.TVShows, Uri.EscapeUriString("Recently viewed/"));
            UPnPUris.TVShows_LatelyReleased = new Uri(UPnPUris.TVShows, Uri.EscapeUriString("Lately released/"));
            UPnPUris.TVShows_Watchlist = new Uri(UPnPUris.TVShows, Uri.EscapeUriString("Watchlist/"));

            UPnPUris.Music_Albums = new Uri(UPnPUris.Music, Uri.EscapeUriString("Albums/"));
            UPnPUris.Music_Artists = new Uri(UPnPUris.Music, Uri.EscapeUriString("Artists/"));
            UPnPUris.Music_Genres = new Uri(UPnPUris.Music, Uri.EscapeUriString("Genres/"));
            UPnPUris.Music_Titles = new Uri(UPnPUris.Music, Uri.EscapeUriString("Titles/"));
            UPnPUris.Music_Marked = new Uri(UPnPUris.Music, Uri.EscapeUriString("Marked/"));
            UPnPUris.Music_Rated = new Uri(UPnPUris.Music, Uri.EscapeUriString("Rated/"));
            UPnPUris.Music_Rated_1Star = new Uri(UPnPUris.Music_Rated, Uri.EscapeUriString("1-Star/"));
            UPnPUris.Music_Rated_2Star = new Uri(UPnPUris.Music_Rated, Uri.EscapeUriString("2-Star/"));
            UPnPUris.Music_Rated_3Star = new Uri(UPnPUris.Music_Rated, Uri.EscapeUriString("3-Star/"));
            UPnPUris.Music_Rated_4Star = new Uri(UPnPUris.Music_Rated, Uri.EscapeUriString("4-Star/"));
            UPnPUris.Music_Rated_5Star = new Uri(UPnPUris.Music_Rated, Uri.EscapeUriString("5-Star/"));
            UPnPUris.Music_RecentlyAdded = new Uri(UPnPUris.Music, Uri.EscapeUriString("Recently added/"));
            UPnPUris.Music_RecentlyPlayed = new Uri(UPnPUris.Music, Uri.EscapeUriString("Recently played/"));
            UPnPUris.Music_Playlist = new Uri(UPnPUris.Music, Uri.EscapeUriString("Playlists/"));
            UPnPUris.Slideshows = new Uri(UPnPUris.Root, Uri.EscapeUriString("Slide Shows/"));
            UPnPUris.Folder = new Uri(UPnPUris.Root, Uri.EscapeUriString("Folder/"));
            // Same Folder segment under each category; each base differs, so no two of these Uris
            // are equal.
            UPnPUris.Videos_Folder = new Uri(UPnPUris.Videos, Uri.EscapeUriString("Folder/"));
            UPnPUris.Photos_Folder = new Uri(UPnPUris.Photos, Uri.EscapeUriString("Folder/"));
            UPnPUris.Music_Folder = new Uri(UPnPUris.Music, Uri.EscapeUriString("Folder/"));
            UPnPUris.Movies_Folder = new Uri(UPnPUris.Movies, Uri.EscapeUriString("Folder/"));
            UPnPUris.TVShows_Folder = new Uri(UPnPUris.TVShows, Uri.EscapeUriString("Folder/"));
            UPnPUris.AllFiles = new Uri(UPnPUris.Root, Uri.EscapeUriString("All Files/"));
            UPnPUris.TemporaryItems = new Uri(UPnPUris.Root, Uri.EscapeUriString("Temporary/"));

            // Every key must be added only once, because Dictionary.Add throws on a duplicate. An
            // exception here would fail the static constructor, and the whole type would then be
            // unusable for the rest of the process. Root, TemporaryItems and the other Uris not
            // listed here get no display name, so
            // GetDisplayNameForUri returns null for them.
            dictUriToDisplayName.Add(UPnPUris.Photos, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_PHOTOS);
            dictUriToDisplayName.Add(UPnPUris.Videos, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_VIDEOS);
            dictUriToDisplayName.Add(UPnPUris.Movies, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_MOVIES);
            dictUriToDisplayName.Add(UPnPUris.TVShows, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_TVSHOWS);

            // Photos_Timeline and Videos_Timeline both map to TIMELINE; GetDisplayNameForUri
            // returns the same text for each, and only the Uri tells them apart.
            dictUriToDisplayName.Add(UPnPUris.Photos_Timeline, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_TIMELINE);
            dictUriToDisplayName.Add(UPnPUris.Photos_Face, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_FACES);
            dictUriToDisplayName.Add(UPnPUris.Photos_AITags, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_AITAGS);
            dictUriToDisplayName.Add(UPnPUris.Photos_Place, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_PLACES);
            // One resource string may be the value for several keys; MARKED serves Photos, Videos,
            // Movies, TVShows and Music. Only the keys must be unique.
            dictUriToDisplayName.Add(UPnPUris.Photos_Marked, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_MARKED);
            dictUriToDisplayName.Add(UPnPUris.Photos_Rated, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RATED);
            dictUriToDisplayName.Add(UPnPUris.Photos_Rated_1Star, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ONESTAR);
            dictUriToDisplayName.Add(UPnPUris.Photos_Rated_2Star, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_TWOSTAR);
            dictUriToDisplayName.Add(UPnPUris.Photos_Rated_3Star, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_THREESTAR);
            dictUriToDisplayName.Add(UPnPUris.Photos_Rated_4Star, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_FOURSTAR);
            dictUriToDisplayName.Add(UPnPUris.Photos_Rated_5Star, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_FIVESTAR);
            dictUriToDisplayName.Add(UPnPUris.Photos_RecentlyAdded, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RECENTLYADDED);
            dictUriToDisplayName.Add(UPnPUris.Photos_RecentlyModified, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RECENTLYMODIFIED);
            dictUriToDisplayName.Add(UPnPUris.Photos_SmartAlbum, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_SMARTALBUMS);
            dictUriToDisplayName.Add(UPnPUris.Photos_Album, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ALBUMS);
            dictUriToDisplayName.Add(UPnPUris.Photos_PersonGroup, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_PERSONGROUP);

            dictUriToDisplayName.Add(UPnPUris.Videos_Timeline, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_TIMELINE);
            dictUriToDisplayName.Add(UPnPUris.Videos_Place, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_PLACES);
            dictUriToDisplayName.Add(UPnPUris.Videos_Marked, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_MARKED);
            dictUriToDisplayName.Add(UPnPUris.Videos_Rated, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RATED);
            dictUriToDisplayName.Add(UPnPUris.Videos_Rated_1Star, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ONESTAR);
            dictUriToDisplayName.Add(UPnPUris.Videos_Rated_2Star, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_TWOSTAR);
            dictUriToDisplayName.Add(UPnPUris.Videos_Rated_3Star, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_THREESTAR);
            dictUriToDisplayName.Add(UPnPUris.Videos_Rated_4Star, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_FOURSTAR);
            dictUriToDisplayName.Add(UPnPUris.Videos_Rated_5Star, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_FIVESTAR);
            dictUriToDisplayName.Add(UPnPUris.Videos_RecentlyAdded, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RECENTLYADDED);
            dictUriToDisplayName.Add(UPnPUris.Videos_RecentlyPlayed, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RECENTLYPLAYED);
            dictUriToDisplayName.Add(UPnPUris.Videos_SmartAlbum, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_SMARTALBUMS);
            dictUriToDisplayName.Add(UPnPUris.Videos_Album, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ALBUMS);

            dictUriToDisplayName.Add(UPnPUris.Movies_AllMovies, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ALLMOVIES);
            dictUriToDisplayName.Add(UPnPUris.Movies_Marked, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_MARKED);
            dictUriToDisplayName.Add(UPnPUris.Movies_RecentlyAdded, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RECENTLYADDED);
            dictUriToDisplayName.Add(UPnPUris.Movies_RecentlyViewed, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RECENTLYVIEWED);
            dictUriToDisplayName.Add(UPnPUris.Movies_LatelyReleased, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_LATELYRELEASED);
            dictUriToDisplayName.Add(UPnPUris.Movies_Watchlist, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_WATCHLIST);

            dictUriToDisplayName.Add(UPnPUris.TVShows_AllTVShows, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ALLTVSHOWS);
            dictUriToDisplayName.Add(UPnPUris.TVShows_Marked, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_MARKED);
            dictUriToDisplayName.Add(UPnPUris.TVShows_RecentlyAdded, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RECENTLYADDED);
            dictUriToDisplayName.Add(UPnPUris.TVShows_RecentlyViewed, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RECENTLYVIEWED);
            dictUriToDisplayName.Add(UPnPUris.TVShows_LatelyReleased, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_LATELYRELEASED);
            dictUriToDisplayName.Add(UPnPUris.TVShows_Watchlist, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_WATCHLIST);

            // The order of Add calls does not affect lookups; what matters is that no key repeats.
            dictUriToDisplayName.Add(UPnPUris.Music, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_MUSIC);
            dictUriToDisplayName.Add(UPnPUris.Music_Albums, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ALBUMS);
            dictUriToDisplayName.Add(UPnPUris.Music_Artists, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ARTISTS);
            dictUriToDisplayName.Add(UPnPUris.Music_Genres, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_GENRES);
            dictUriToDisplayName.Add(UPnPUris.Music_Titles, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_TITLES);
            dictUriToDisplayName.Add(UPnPUris.Music_Marked, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_MARKED);
            dictUriToDisplayName.Add(UPnPUris.Music_Rated, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RATED);
            dictUriToDisplayName.Add(UPnPUris.Music_Rated_1Star, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ONESTAR);
            dictUriToDisplayName.Add(UPnPUris.Music_Rated_2Star, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_TWOSTAR);
            dictUriToDisplayName.Add(UPnPUris.Music_Rated_3Star, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_THREESTAR);
            dictUriToDisplayName.Add(UPnPUris.Music_Rated_4Star, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_FOURSTAR);
            dictUriToDisplayName.Add(UPnPUris.Music_Rated_5Star, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_FIVESTAR);
            dictUriToDisplayName.Add(UPnPUris.Music_RecentlyAdded, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RECENTLYADDED);
            dictUriToDisplayName.Add(UPnPUris.Music_RecentlyPlayed, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RECENTLYPLAYED);
            dictUriToDisplayName.Add(UPnPUris.Music_Playlist, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_PLAYLISTS);
            dictUriToDisplayName.Add(UPnPUris.Slideshows, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_SLIDESHOWS);
            // A literal rather than a resource string, so this name is the same whatever the
            // resources contain.
            dictUriToDisplayName.Add(UPnPUris.AllFiles, "All Files");
            // All six Folder containers map to the same FOLDER string.
            dictUriToDisplayName.Add(UPnPUris.Folder, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_FOLDER);
            dictUriToDisplayName.Add(UPnPUris.Videos_Folder, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_FOLDER);
            dictUriToDisplayName.Add(UPnPUris.Photos_Folder, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_FOLDER);
            dictUriToDisplayName.Add(UPnPUris.Music_Folder, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_FOLDER);
            dictUriToDisplayName.Add(UPnPUris.Movies_Folder, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_FOLDER);
            dictUriToDisplayName.Add(UPnPUris.TVShows_Folder, Elnolin.Plugins.DLNA.Resources.Strings.IDS_PLUGIN_DLNA_SERVER_FOLDER_FOLDER);

            // Only Root and the fourteen Music sub-containers get a fixed id. The Music container
            // itself and Music_Folder have none, so GetFixedContainerIdForUri returns null for
            // them.
            dictUriToFixedContainerId.Add(UPnPUris.Root, "com.ellemex.fixedcontainer.root");
            dictUriToFixedContainerId.Add(UPnPUris.Music_Albums, "com.ellemex.fixedcontainer.musicalbums");
            dictUriToFixedContainerId.Add(UPnPUris.Music_Artists, "com.ellemex.fixedcontainer.musicartists");
            dictUriToFixedContainerId.Add(UPnPUris.Music_Genres, "com.ellemex.fixedcontainer.musicgenres");
            // The id text need not follow the field name: Music_Titles maps to an id ending in
            // allmusic.
            dictUriToFixedContainerId.Add(UPnPUris.Music_Titles, "com.ellemex.fixedcontainer.allmusic");
            dictUriToFixedContainerId.Add(UPnPUris.Music_Marked, "com.ellemex.fixedcontainer.musicmarked");
            dictUriToFixedContainerId.Add(UPnPUris.Music_Rated, "com.ellemex.fixedcontainer.musicrated");
            dictUriToFixedContainerId.Add(UPnPUris.Music_Rated_1Star, "com.ellemex.fixedcontainer.music1star");
            dictUriToFixedContainerId.Add(UPnPUris.Music_Rated_2Star, "com.ellemex.fixedcontainer.music2star");
            dictUriToFixedContainerId.Add(UPnPUris.Music_Rated_3Star, "com.ellemex.fixedcontainer.music3star");
            dictUriToFixedContainerId.Add(UPnPUris.Music_Rated_4Star, "com.ellemex.fixedcontainer.music4star");
            dictUriToFixedContainerId.Add(UPnPUris.Music_Rated_5Star, "com.ellemex.fixedcontainer.music5star");
            dictUriToFixedContainerId.Add(UPnPUris.Music_RecentlyAdded, "com.ellemex.fixedcontainer.lastaddedmusic");
            dictUriToFixedContainerId.Add(UPnPUris.Music_RecentlyPlayed, "com.ellemex.fixedcontainer.lastlistenedmusic");
            dictUriToFixedContainerId.Add(UPnPUris.Music_Playlist, "com.ellemex.fixedcontainer.musicplaylists");
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Returns the display name entered by the static constructor, or null when the Uri has
        /// none, such as Root or TemporaryItems; TryGetValue leaves the out value null on a miss. A
        /// null uri makes TryGetValue throw ArgumentNullException.
        /// </summary>
        public static string GetDisplayNameForUri(Uri uri)
        {
            string displayName = null;
            dictUriToDisplayName.TryGetValue(uri, out displayName);
            return displayName;
        }

        /// <summary>
        /// This method is used to get the fixed container for the uri
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public static string GetFixedContainerIdForUri(Uri uri)
        {
            // Same lookup pattern as GetDisplayNameForUri. It returns null for any Uri other than
            // Root and the Music sub-containers, and throws ArgumentNullException for a null uri.
            string fixedContainerId = null;
            dictUriToFixedContainerId.TryGetValue(uri, out fixedContainerId);
            return fixedContainerId;
        }
        /// <summary>
        /// This method is used to get the Fixed Container Uris
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<Uri> GetFixedContainerUris()
        {
            // Returns the table's key collection itself rather than a copy: the fifteen Uris that
            // have ids. Dictionary does not promise an enumeration order.
            return dictUriToFixedContainerId.Keys;
        }

        public static string GetUPnPMediaClassForUri(Uri uri)
        {
            // Returns the media class stored for the Uri, or null when the table holds none for
            // it; a null uri throws ArgumentNullException.
            string upnpMediaClass = null;
            dictUriToUPnPMediaClass.TryGetValue(uri, out upnpMediaClass);
            return upnpMediaClass;
        }

        /// <summary>
        /// These suppressions cover the unused ex variable and the catch of the base Exception
        /// type.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "ex")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static void AddTVShowPosterToDictionary(Uri uri, TVShowPoster poster)
        {
            try
            {
                // Dictionary.Add throws on a key already present and on a null uri, and the empty
                // catch swallows both. The first poster for a Uri therefore stays, and later ones
                // for it are dropped without notice.
                dictUriTVShowPoster.Add(uri, poster);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns true with the stored poster when the Uri has one. Otherwise it returns false
        /// with poster set to default(TVShowPoster), whose strings are null and whose
        /// MovieAndTVShow is 0. A null uri throws ArgumentNullException.
        /// </summary>
        public static bool GetTVShowPosterByUri(Uri uri, out TVShowPoster poster)
        {
            if (dictUriTVShowPoster.TryGetValue(uri, out poster))
            {
                return true;
            }
            return false;
        }
        #endregion
    }
}
