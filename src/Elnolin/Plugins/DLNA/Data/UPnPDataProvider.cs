/*
 * Builds the folder tree that this UPnP provider offers for browsing and search.
 * InitializeSearchFolders registers per folder URI its fixed subfolders, a query listing its
 * dynamic subfolders, a grouping that sorts files into them, a filter selecting its files and the
 * subfolders a search covers. The root's children come from a callback that reads the enabled
 * media types and the slideshow license when invoked, not once at registration. Items reached
 * outside the folders are published as a numbered, bounded set under the temporary folder, behind
 * a lock shared with that folder's listing, and library file ids map to virtual URIs under All
 * Files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using MediaController.PlayTo.DLNA;

namespace Elnolin.Plugins.DLNA.Data
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
    public sealed partial class UPnPDataProvider : IDisposable
    {
        // Constants
        private const int MaximumFoldersToUpdateDuringUpdateCycle = int.MaxValue;
        /// <summary>
        /// Day window passed to every Recently Added and Recently Played or Viewed filter below.
        /// </summary>
        private const int DefaultRecentlyDays = 28;
        /// <summary>
        /// 730 days is about two years: the window of the Lately Released folders.
        /// </summary>
        private const int DefaultRecentlyReleaseDays = 730;
        /// <summary>
        /// Passed together with the day window to every Recently and Lately Released filter below.
        /// </summary>
        private const int DefaultRecentlyCount = 500;

        // Helpers
        private static Dictionary<int, string> dictMonthToString;
        private static Dictionary<string, int> dictStringToMonth;

        // Timer
        private System.Threading.Timer timerCheckForUpdates;
        private bool isCheckingForUpdates;
        private int lockInt;

        // IDisposable
        private bool isDisposed;

        /// <summary>
        /// Initializes the search folders.
        /// </summary>
        private void InitializeSearchFolders()
        {
            // Each media type registers its own subtree first; the folders shared across types
            // follow.
            InitializeSearchFoldersPhotos();
            InitializeSearchFoldersVideos();
            InitializeSearchFoldersMovies();
            InitializeSearchFoldersTVShows();
            InitializeSearchFoldersMusic();

            // The All Files filter returns its source unchanged, so every file of the source
            // passes.
            SetFilesFilterQuery(UPnPUris.AllFiles, (mediaLibrary1, source1) => source1);

            // The slideshow list depends only on the library, not on the file source.
            SetSubFolderQuery(UPnPUris.Slideshows, (mediaLibrary1) => GetSlideshows(mediaLibrary1, UPnPUris.Slideshows));

            SetSubFolderQuery(UPnPUris.TemporaryItems, () =>
            {
                // Same lock as AddTemporaryItem, so the dictionary cannot change while it is read.
                lock (lockTemporaryItems)
                {
                    // ToList runs inside the lock; without it the deferred Select would enumerate
                    // the dictionary after the lock is released.
                    return dictTemporaryItems.Select(item => item.Value.data).ToList();
                }
            });

            // Folder view over all media types, unlike the per-type Folder views registered below.
            SetSubFolderQuery(UPnPUris.Folder, (mediaLibrary1, source1) => GetParentFolders(mediaLibrary1, source1, UPnPUris.Folder, MediaSupportType.All));

            // Each root child is a virtual folder whose display name and media class come from its
            // URI.
            SetSubFolderQuery(UPnPUris.Root, () => GetCurrentRootUris().Select(uri => new UPnPData(new UPnPVirtualFolderItem(uri, UPnPUris.GetDisplayNameForUri(uri), UPnPUris.GetUPnPMediaClassForUri(uri)), uri)).ToList());
            // Search from the root covers exactly the same enabled top-level folders the root
            // lists.
            SetSearchQuerySubFolderUris(UPnPUris.Root, () => GetCurrentRootUris());
        }

        /// <summary>
        /// Order is fixed: Photos, Videos, Slideshows, Music, Movies, TVShows. Slideshows depend on
        /// the MultiScreen license feature rather than on MediaSupport. Example: MediaSupport of
        /// Photo plus Music without that feature yields [Photos, Music].
        /// </summary>
        private List<Uri> GetCurrentRootUris()
        {
            List<Uri> uris = new();
            // Flag test: any set bit of Photo in MediaSupport enables the folder.
            if ((MediaSupport & MediaSupportType.Photo) != 0)
            {
                uris.Add(UPnPUris.Photos);
            }
            if ((MediaSupport & MediaSupportType.Video) != 0)
            {
                uris.Add(UPnPUris.Videos);
            }
            if (Olymp.Sdk.Helper.LicenseHelper.IsFeatureAvailable(Ellemex.License.LicenseLimitationId.MultiScreen))
            {
                uris.Add(UPnPUris.Slideshows);
            }
            if ((MediaSupport & MediaSupportType.Music) != 0)
            {
                uris.Add(UPnPUris.Music);
            }
            if ((MediaSupport & MediaSupportType.Movies) != 0)
            {
                uris.Add(UPnPUris.Movies);
            }
            if ((MediaSupport & MediaSupportType.TVShows) != 0)
            {
                uris.Add(UPnPUris.TVShows);
            }
            return uris;
        }

        /// <summary>
        /// Folders that list dynamic subfolders (albums, artists, genres, playlists, folders) each
        /// also get a grouping query under the same URI.
        /// </summary>
        private void InitializeSearchFoldersMusic()
        {
            SetSubFolders(UPnPUris.Music, [UPnPUris.Music_Albums, UPnPUris.Music_Artists, UPnPUris.Music_Genres, UPnPUris.Music_Titles,
            UPnPUris.Music_Marked, UPnPUris.Music_Rated, UPnPUris.Music_RecentlyPlayed, UPnPUris.Music_RecentlyAdded,
            UPnPUris.Music_Playlist, UPnPUris.Music_Folder], false);
            // A search under Music runs only over the Titles folder.
            SetSearchQuerySubFolderUris(UPnPUris.Music, new Uri[] { UPnPUris.Music_Titles });

            // Only the Rated folders pass true as the last argument; the main music folder passes
            // false.
            SetSubFolders(UPnPUris.Music_Rated, [UPnPUris.Music_Rated_1Star, UPnPUris.Music_Rated_2Star, UPnPUris.Music_Rated_3Star, UPnPUris.Music_Rated_4Star, UPnPUris.Music_Rated_5Star], true);

            SetSubFolderQuery(UPnPUris.Music_Albums, GetMusicAlbumFolders);
            SetGroupingQuery(UPnPUris.Music_Albums, GroupFilesByMusicAlbum);

            SetSubFolderQuery(UPnPUris.Music_Artists, GetMusicArtistFolders);
            SetGroupingQuery(UPnPUris.Music_Artists, GroupFilesByMusicArtist);

            SetSubFolderQuery(UPnPUris.Music_Genres, GetMusicGenreFolders);
            SetGroupingQuery(UPnPUris.Music_Genres, GroupFilesByMusicGenre);

            SetFilesFilterQuery(UPnPUris.Music_Titles, FilterMusicTitleFiles);

            SetFilesFilterQuery(UPnPUris.Music_Marked, (mediaLibrary1, source1) => FilterFilesByMarked(mediaLibrary1, source1, MediaSupportType.Music));

            // One folder per star value from 1 to 5, each filtered with false as the last
            // argument.
            SetFilesFilterQuery(UPnPUris.Music_Rated_1Star, source1 => FilterFilesByRatedStar(source1, MediaSupportType.Music, 1, false));
            SetFilesFilterQuery(UPnPUris.Music_Rated_2Star, source1 => FilterFilesByRatedStar(source1, MediaSupportType.Music, 2, false));
            SetFilesFilterQuery(UPnPUris.Music_Rated_3Star, source1 => FilterFilesByRatedStar(source1, MediaSupportType.Music, 3, false));
            SetFilesFilterQuery(UPnPUris.Music_Rated_4Star, source1 => FilterFilesByRatedStar(source1, MediaSupportType.Music, 4, false));
            SetFilesFilterQuery(UPnPUris.Music_Rated_5Star, source1 => FilterFilesByRatedStar(source1, MediaSupportType.Music, 5, false));

            // 28 days and 500 items; Added and Played differ only in the RecentlyType passed.
            SetFilesFilterQuery(UPnPUris.Music_RecentlyAdded, (mediaLibrary1, source1) => FilterFilesByRecently(mediaLibrary1, source1, MediaSupportType.Music, RecentlyType.Added, DefaultRecentlyDays, DefaultRecentlyCount));
            SetFilesFilterQuery(UPnPUris.Music_RecentlyPlayed, (mediaLibrary1, source1) => FilterFilesByRecently(mediaLibrary1, source1, MediaSupportType.Music, RecentlyType.Played, DefaultRecentlyDays, DefaultRecentlyCount));

            // Playlists are albums of type MusicPlaylist, listed and grouped like the video
            // albums.
            SetSubFolderQuery(UPnPUris.Music_Playlist, (mediaLibrary1, source1) => GetAlbumFolders(mediaLibrary1, source1, AlbumType.MusicPlaylist, UPnPUris.Music_Playlist, MediaSupportType.Music));
            SetGroupingQuery(UPnPUris.Music_Playlist, (Ellemex.Framework.MediaLibrary.MediaLibrary mediaLibrary1, IQueryable<Ellemex.Framework.MediaLibrary.File> source1) => GroupFilesByAlbum(mediaLibrary1, source1, MediaSupportType.Music));

            SetSubFolderQuery(UPnPUris.Music_Folder, (mediaLibrary1, source1) => GetParentFolders(mediaLibrary1, source1, UPnPUris.Music_Folder, MediaSupportType.Music));
            SetGroupingQuery(UPnPUris.Music_Folder, (Ellemex.Framework.MediaLibrary.MediaLibrary mediaLibrary1, IQueryable<Ellemex.Framework.MediaLibrary.File> source1) => GroupFilesByParentFolder(mediaLibrary1, source1, MediaSupportType.Music));
        }

        /// <summary>
        /// Mirrors the music tree, with Timeline, Place and Smart Album in place of albums, artists
        /// and genres.
        /// </summary>
        private void InitializeSearchFoldersVideos()
        {
            SetSubFolders(UPnPUris.Videos, [UPnPUris.Videos_Timeline, UPnPUris.Videos_Place,
            UPnPUris.Videos_Marked, UPnPUris.Videos_Rated, UPnPUris.Videos_RecentlyPlayed, UPnPUris.Videos_RecentlyAdded,
            UPnPUris.Videos_SmartAlbum, UPnPUris.Videos_Album, UPnPUris.Videos_Folder], false);
            // A search under Videos runs only over the Timeline folder.
            SetSearchQuerySubFolderUris(UPnPUris.Videos, new Uri[] { UPnPUris.Videos_Timeline });

            SetSubFolders(UPnPUris.Videos_Rated, [UPnPUris.Videos_Rated_1Star, UPnPUris.Videos_Rated_2Star, UPnPUris.Videos_Rated_3Star, UPnPUris.Videos_Rated_4Star, UPnPUris.Videos_Rated_5Star], true);

            SetSubFolderQuery(UPnPUris.Videos_Timeline, (IQueryable<Ellemex.Framework.MediaLibrary.File> source1) => GetTimelineFolders(source1, MediaSupportType.Video, UPnPUris.Videos_Timeline));
            // Timeline subfolders and grouping are both built by year and month over video files.
            SetGroupingQuery(UPnPUris.Videos_Timeline, (IQueryable<Ellemex.Framework.MediaLibrary.File> source1) => GroupFilesByYearAndMonth(source1, MediaSupportType.Video));

            SetSubFolderQuery(UPnPUris.Videos_Place, (Ellemex.Framework.MediaLibrary.MediaLibrary mediaLibrary1) => GetPlacesFolders(mediaLibrary1, UPnPUris.Videos_Place, MediaSupportType.Video));
            SetGroupingQuery(UPnPUris.Videos_Place, (Ellemex.Framework.MediaLibrary.MediaLibrary mediaLibrary1, IQueryable<Ellemex.Framework.MediaLibrary.File> source1) => GroupFilesByPlace(mediaLibrary1, source1, MediaSupportType.Video));

            SetFilesFilterQuery(UPnPUris.Videos_Marked, (mediaLibrary1, source1) => FilterFilesByMarked(mediaLibrary1, source1, MediaSupportType.Video));

            SetFilesFilterQuery(UPnPUris.Videos_Rated_1Star, source1 => FilterFilesByRatedStar(source1, MediaSupportType.Video, 1, false));
            SetFilesFilterQuery(UPnPUris.Videos_Rated_2Star, source1 => FilterFilesByRatedStar(source1, MediaSupportType.Video, 2, false));
            SetFilesFilterQuery(UPnPUris.Videos_Rated_3Star, source1 => FilterFilesByRatedStar(source1, MediaSupportType.Video, 3, false));
            SetFilesFilterQuery(UPnPUris.Videos_Rated_4Star, source1 => FilterFilesByRatedStar(source1, MediaSupportType.Video, 4, false));
            SetFilesFilterQuery(UPnPUris.Videos_Rated_5Star, source1 => FilterFilesByRatedStar(source1, MediaSupportType.Video, 5, false));

            SetFilesFilterQuery(UPnPUris.Videos_RecentlyAdded, (mediaLibrary1, source1) => FilterFilesByRecently(mediaLibrary1, source1, MediaSupportType.Video, RecentlyType.Added, DefaultRecentlyDays, DefaultRecentlyCount));
            SetFilesFilterQuery(UPnPUris.Videos_RecentlyPlayed, (mediaLibrary1, source1) => FilterFilesByRecently(mediaLibrary1, source1, MediaSupportType.Video, RecentlyType.Played, DefaultRecentlyDays, DefaultRecentlyCount));

            // Smart albums get a subfolder query but no grouping query here.
            SetSubFolderQuery(UPnPUris.Videos_SmartAlbum, (Ellemex.Framework.MediaLibrary.MediaLibrary mediaLibrary1) => GetSmartAlbumFolders(mediaLibrary1, MediaSupportType.Video, UPnPUris.Videos_SmartAlbum));

            // Video albums use AlbumType.VideoPhotoAlbum, the type other than playlists.
            SetSubFolderQuery(UPnPUris.Videos_Album, (mediaLibrary1, source1) => GetAlbumFolders(mediaLibrary1, source1, AlbumType.VideoPhotoAlbum, UPnPUris.Videos_Album, MediaSupportType.Video));
            SetGroupingQuery(UPnPUris.Videos_Album, (Ellemex.Framework.MediaLibrary.MediaLibrary mediaLibrary1, IQueryable<Ellemex.Framework.MediaLibrary.File> source1) => GroupFilesByAlbum(mediaLibrary1, source1, MediaSupportType.Video));

            SetSubFolderQuery(UPnPUris.Videos_Folder, (mediaLibrary1, source1) => GetParentFolders(mediaLibrary1, source1, UPnPUris.Videos_Folder, MediaSupportType.Video));
            SetGroupingQuery(UPnPUris.Videos_Folder, (Ellemex.Framework.MediaLibrary.MediaLibrary mediaLibrary1, IQueryable<Ellemex.Framework.MediaLibrary.File> source1) => GroupFilesByParentFolder(mediaLibrary1, source1, MediaSupportType.Video));
        }

        /// <summary>
        /// Movies use their own listing, watchlist and parent-folder methods instead of the shared
        /// ones.
        /// </summary>
        private void InitializeSearchFoldersMovies()
        {
            SetSubFolders(UPnPUris.Movies, [UPnPUris.Movies_AllMovies, UPnPUris.Movies_Marked, UPnPUris.Movies_RecentlyViewed,
            UPnPUris.Movies_RecentlyAdded, UPnPUris.Movies_LatelyReleased, UPnPUris.Movies_Watchlist, UPnPUris.Movies_Folder], false);
            // A search under Movies runs only over All Movies.
            SetSearchQuerySubFolderUris(UPnPUris.Movies, new Uri[] { UPnPUris.Movies_AllMovies });

            SetFilesFilterQuery(UPnPUris.Movies_AllMovies, (mediaLibrary1, source1) => GetMovies(mediaLibrary1, source1));

            SetFilesFilterQuery(UPnPUris.Movies_Marked, (mediaLibrary1, source1) => FilterFilesByMarked(mediaLibrary1, source1, MediaSupportType.Movies));

            SetFilesFilterQuery(UPnPUris.Movies_RecentlyAdded, (mediaLibrary1, source1) => FilterFilesByRecently(mediaLibrary1, source1, MediaSupportType.Movies, RecentlyType.Added, DefaultRecentlyDays, DefaultRecentlyCount));
            // Recently Viewed is the Played variant of the recent filter.
            SetFilesFilterQuery(UPnPUris.Movies_RecentlyViewed, (mediaLibrary1, source1) => FilterFilesByRecently(mediaLibrary1, source1, MediaSupportType.Movies, RecentlyType.Played, DefaultRecentlyDays, DefaultRecentlyCount));
            // Lately Released passes 730 days instead of 28, with the same 500 count.
            SetFilesFilterQuery(UPnPUris.Movies_LatelyReleased, (mediaLibrary1, source1) => FilterFilesByLatelyReleased(mediaLibrary1, source1, MediaSupportType.Movies, RecentlyType.LatelyReleased, DefaultRecentlyReleaseDays, DefaultRecentlyCount));

            SetSubFolderQuery(UPnPUris.Movies_Watchlist, (mediaLibrary1, source1) => GetMovieWatchlistFolders(mediaLibrary1, source1, UPnPUris.Movies_Watchlist));
            SetGroupingQuery(UPnPUris.Movies_Watchlist, (Ellemex.Framework.MediaLibrary.MediaLibrary mediaLibrary1, IQueryable<Ellemex.Framework.MediaLibrary.File> source1) => GroupMovieFilesByWatchlist(mediaLibrary1, source1));

            SetSubFolderQuery(UPnPUris.Movies_Folder, (mediaLibrary1, source1) => GetMovieParentFolders(mediaLibrary1, source1, UPnPUris.Movies_Folder, MediaSupportType.Movies));
            SetGroupingQuery(UPnPUris.Movies_Folder, (Ellemex.Framework.MediaLibrary.MediaLibrary mediaLibrary1, IQueryable<Ellemex.Framework.MediaLibrary.File> source1) => GroupMovieFilesByParentFolder(mediaLibrary1, source1, MediaSupportType.Movies));
        }

        /// <summary>
        /// Publishes an item that is not reached through the folders, such as a file outside the
        /// library or a slideshow, under the temporary folder. Each item gets the next number, and
        /// only the last MaxTemporaryItems items are kept.
        /// </summary>
        public VirtualUri AddTemporaryItem(IUPnPMediaItem item)
        {
            // Same lock as the TemporaryItems listing, so counter, insert and removal happen as
            // one step.
            lock (lockTemporaryItems)
            {
                // Invariant culture keeps the number text the same on every system locale.
                var virtualUri = new VirtualUri(UPnPUris.TemporaryItems, tempItemsCounter.ToString(CultureInfo.InvariantCulture));
                // The indexer overwrites any entry already under this URI instead of throwing.
                dictTemporaryItems[virtualUri] = new TemporaryItem { data = new UPnPData(item, virtualUri) };
                // Drops the entry numbered MaxTemporaryItems below the new one. Example: with the
                // counter at 150, item 150 is added and item 50 removed, leaving 51 to 150. Below
                // 100 the number is negative, nothing matches and Remove does nothing.
                dictTemporaryItems.Remove(new Uri(UPnPUris.TemporaryItems, (tempItemsCounter - MaxTemporaryItems).ToString(CultureInfo.InvariantCulture)));
                // Incremented after use, so the URI just built carries the number before the
                // increment.
                tempItemsCounter++;
                return virtualUri;
            }
        }

        /// <summary>
        /// Each library file (key, absolute file URI) gets the virtual URI of that file in the All
        /// Files folder, which GetObjectByUri reads back by the key alone, so it serves every file
        /// of the library that a browse lists. The result is keyed by the absolute file URI.
        /// </summary>
        public Dictionary<string, VirtualUri> FindVirtualUrisForFileIds(IEnumerable<Tuple<long, string>> fileIds)
        {
            // Empty input yields an empty dictionary.
            var virtualUris = new Dictionary<string, VirtualUri>();
            foreach (var fileId in fileIds)
            {
                // Item1 is the numeric file id, Item2 the key; a repeated key keeps the URI from
                // its last occurrence.
                virtualUris[fileId.Item2] = GetVirtualUriForFileId(UPnPUris.AllFiles, fileId.Item1);
            }
            return virtualUris;
        }

        /// <summary>
        /// Bound on how many temporary items stay reachable at once.
        /// </summary>
        private const int MaxTemporaryItems = 100;
    }
}
