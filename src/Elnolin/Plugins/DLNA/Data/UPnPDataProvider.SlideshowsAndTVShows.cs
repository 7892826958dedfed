/*
 * Builds UPnP listings for manual slideshows and for TV show folders. Slideshows are listed only
 * when the photo presentation feature is licensed. The TV show methods take a filtered set of
 * files (marked, all, or recent) and map it through the MovieAndTVShowFile link rows to the shows,
 * sorted by name. They emit one virtual folder per show, and register a sub-folder query under
 * that folder's URI, so opening it later calls GetTVShowsSeasons with the same file set and show
 * key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

using Ellemex.Framework.MediaLibrary;
using Ellemex.License;

using Elnolin.Plugins.DLNA.Helper;
using Olymp.Sdk.Helper;

namespace Elnolin.Plugins.DLNA.Data
{
    public sealed partial class UPnPDataProvider : IDisposable
    {
        #region Get *
        private List<UPnPData> GetSlideshows(MediaLibrary mediaLibrary, Uri slideShowsUri)
        {
            // Without the PhotoPresentation license the slideshow container comes back empty
            // rather than failing.
            if (!LicenseHelper.IsFeatureAvailable(LicenseLimitationId.PhotoPresentation))
            {
                return new List<UPnPData>();
            }

            // AsEnumerable moves the Kind filter and the item construction into memory. Kind is
            // stored as an int, so the enum is cast for the comparison, and each URI is derived
            // from the slideshow's key.
            return (from s in mediaLibrary.Entities.Slideshow.AsEnumerable()
                    where s.Kind == (int)SlideshowKind.Manually
                    select new UPnPData(new UPnPSlideshowItem(s, s.Name, LibraryAdapter), GetVirtualUriForSlideShowId(slideShowsUri, s.PKSlideshow))).ToList();
        }

#pragma warning disable CA1801 // Review unused parameters
        /// <summary>
        /// Lists one folder per TV show that owns at least one file in the chosen set. bMarked
        /// picks both the file source and the parent URI.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "source1")]
        private List<UPnPData> GetTVShowsFolder(MediaLibrary mediaLibrary, IQueryable<File> source1, bool bMarked)
        {
            var upnpData = new List<UPnPData>();

            // When bMarked is true, files are filtered to marked TV show files. Otherwise
            // GetTVShows supplies the whole TV show file set.
            var alltvshows = bMarked == true ? FilterFilesByMarked(mediaLibrary, source1, MediaSupportType.TVShows) : GetTVShows(mediaLibrary, source1);

            // Get Folder
            if (alltvshows != null)
            {
                // Each Any check below scans this list linearly, so matching costs link rows times
                // files.
                List<File> tvshows = alltvshows.ToList();

                // Get folder titles
                var movieAndTVShowFiles = mediaLibrary.Entities.MovieAndTVShowFile.Select(item => item);

                // Select only the tvshow react videofile
                var selectedFile = movieAndTVShowFiles.ToList().Where(item => tvshows.Any(file => file.PKFile == item.FKFile)).ToList();

                // Find the tvshow react file
                var selectedShows =
                    mediaLibrary.Entities.MovieAndTVShow.OrderBy(movieTv => movieTv.Name)
                        .ToList()
                        .Where(item => selectedFile.Any(file => file.FKMovieAndTVShow == item.PKMovieAndTVShow));

                // The foreach variable is fresh on every pass, so each delegate below captures its
                // own show and URI.
                foreach (var item in selectedShows.ToList())
                {
                    var showName = item.Name;
                    // The key is appended so shows with the same name get distinct URIs, e.g.
                    // "Lost" with key 12 gives "Lost12/". The trailing slash lets season URIs
                    // resolve beneath it. Each list has its own URIs, so its show and season
                    // folders keep its own files.
                    var virtualUri = new Uri(bMarked ? UPnPUris.TVShows_Marked : UPnPUris.TVShows_AllTVShows, Uri.EscapeUriString(showName + item.PKMovieAndTVShow.ToString(CultureInfo.InvariantCulture) + "/"));
                    // The show key and TVShows container type let later requests tell which show
                    // this folder stands for.
                    var folder = new UPnPVirtualFolderItem(virtualUri, showName) { MovieAndTVShow = item.PKMovieAndTVShow, ContainerType = DLNAStreamHelper.TVShowType.TVShows, };
                    upnpData.Add(new UPnPData(folder, virtualUri));

                    // The deferred query ignores its source argument and passes the captured
                    // alltvshows, so seasons are drawn from the same filtered files that produced
                    // this folder.
                    SetSubFolderQuery(virtualUri, delegate (MediaLibrary mediaLibrary1, IQueryable<File> source)
                    {
                        return GetTVShowsSeasons(mediaLibrary1, alltvshows, virtualUri, item.PKMovieAndTVShow);
                    });
                }
            }

            // Empty when the filter returns null or no show links to any selected file.
            return upnpData;
        }

        /// <summary>
        /// Same folder building as GetTVShowsFolder, but files come from FilterTVShowsByRecently
        /// using the recency type, day window and maximum count.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "test")]
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "source1")]
        private List<UPnPData> GetTVShowsFoldersByRecentlyType(MediaLibrary mediaLibrary, IQueryable<File> source1, RecentlyType recentlyType, int nDays, int nMaxCount)
        {
            var upnpData = new List<UPnPData>();

            var alltvshows = FilterTVShowsByRecently(mediaLibrary, source1, recentlyType, nDays, nMaxCount);

            // Get Folder
            if (alltvshows != null)
            {
                List<File> tvshows = alltvshows.ToList();

                // Get folder titles
                var movieAndTVShowFiles = mediaLibrary.Entities.MovieAndTVShowFile.Select(item => item);

                // Select only the tvshow react videofile
                var selectedFile = movieAndTVShowFiles.ToList().Where(item => tvshows.Any(file => file.PKFile == item.FKFile)).ToList();

                // Find the tvshow react file
                var selectedShows =
                    mediaLibrary.Entities.MovieAndTVShow.OrderBy(movieTv => movieTv.Name)
                        .ToList()
                        .Where(item => selectedFile.Any(file => file.FKMovieAndTVShow == item.PKMovieAndTVShow));

                foreach (var item in selectedShows.ToList())
                {
                    var showName = item.Name;
                    // Added maps to RecentlyAdded and Played maps to RecentlyViewed. Any other
                    // value falls to LatelyReleased, so each recency list keeps its own URI tree.
                    var parentUri = recentlyType switch { RecentlyType.Added => UPnPUris.TVShows_RecentlyAdded, RecentlyType.Played => UPnPUris.TVShows_RecentlyViewed, _ => UPnPUris.TVShows_LatelyReleased };
                    // The key is appended the same way as in GetTVShowsFolder, so same-named shows
                    // stay distinct and season URIs resolve under the trailing slash.
                    var virtualUri = new Uri(parentUri, Uri.EscapeUriString(showName + item.PKMovieAndTVShow.ToString(CultureInfo.InvariantCulture) + "/"));
                    var folder = new UPnPVirtualFolderItem(virtualUri, showName) { MovieAndTVShow = item.PKMovieAndTVShow, ContainerType = DLNAStreamHelper.TVShowType.TVShows, };
                    upnpData.Add(new UPnPData(folder, virtualUri));

                    // Seasons are resolved from this recency-filtered set, not from the source
                    // passed at request time.
                    SetSubFolderQuery(virtualUri, delegate (MediaLibrary mediaLibrary1, IQueryable<File> source)
                    {
                        return GetTVShowsSeasons(mediaLibrary1, alltvshows, virtualUri, item.PKMovieAndTVShow);
                    });
                }
            }

            // Empty when no recent file links to a show.
            return upnpData;
        }
#pragma warning restore CA1801 // Review unused parameters
        #endregion Get *
    }
}
