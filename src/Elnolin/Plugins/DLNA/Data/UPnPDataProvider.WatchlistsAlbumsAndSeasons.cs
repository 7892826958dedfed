#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Ellemex.Framework.MediaLibrary;
using System.Collections.Concurrent;
using File = Ellemex.Framework.MediaLibrary.File;
using Elnolin.Plugins.DLNA.Helper;

#pragma warning disable CS0168 // Variable is declared but never used

namespace Elnolin.Plugins.DLNA.Data
{
    public sealed partial class UPnPDataProvider : IDisposable
    {
        /// <summary>
        /// One folder per TV show with an episode on the named watchlist, ordered by show name.
        /// Each folder's seasons list only the episodes on that watchlist. Only playlists of type 8
        /// with exactly this name count.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "source1")]
        private List<UPnPData> GetTVShowsFoldersByWatchlist(MediaLibrary mediaLibrary,
            IQueryable<File> source1,
            string watchlist)
        {
            var virtualData = new List<UPnPData>();

            // A null result gives an empty list.
            var files = GetTVShows(mediaLibrary, source1);

            if (files != null)
            {
                var playlist = mediaLibrary.Entities.Playlist.Where(pl => pl.Name == watchlist)
                    .Where(pl => pl.TypeAsNumber == 8);

                // This joins playlist files to the matching playlists. It stays a query until the
                // directories below are listed.
                var playlistfile = mediaLibrary.Entities.PlaylistFile
                    .SelectMany(plfile => playlist, (plfile, pl) => new { plfile, pl })
                    .Where(h => h.pl.PKPlaylist == h.plfile.FKPlaylist)
                    .Select(h => h.plfile);

                // This is still an unexecuted query. The season subfolders run it again each time
                // they are opened.
                var selectedTVShows = files.Where(item => playlistfile.Any(file => file.FKFile == item.PKFile));

                var movieAndTVShowFiles = mediaLibrary.Entities.MovieAndTVShowFile.Select(
                    item => item);
                var selectedFile =
                    movieAndTVShowFiles.Where(item => playlistfile.Any(file => file.FKFile == item.FKFile));

                // The query runs once here, so each show below is a fixed entity that its folder's
                // delegate can hold.
                var directories =
                    mediaLibrary.Entities.MovieAndTVShow.OrderBy(movieTv => movieTv.Name)
                        .Where(item => selectedFile.Any(file => file.FKMovieAndTVShow == item.PKMovieAndTVShow))
                        .ToList();

                foreach (var item in directories)
                {
                    var name = item.Name;
                    // Under the watchlist's own folder, so a show on two watchlists lists the
                    // episodes of each in its folder.
                    var virtualUri = new Uri(new Uri(UPnPUris.TVShows_Watchlist, Uri.EscapeDataString(watchlist) + "/"),
                        Uri.EscapeUriString(name + item.PKMovieAndTVShow.ToString(CultureInfo.InvariantCulture) + "/"));
                    // A null class gives a plain "object.container".
                    var virtualFolderItem = new UPnPVirtualFolderItem(virtualUri, name, null)
                    {
                        MovieAndTVShow = item.PKMovieAndTVShow,
                        ContainerType = DLNAStreamHelper.TVShowType.TVShows
                    };
                    virtualData.Add(new UPnPData(virtualFolderItem, virtualUri));
                    // The delegate captures this iteration's item and virtualUri, because foreach
                    // makes a fresh variable per iteration. It ignores its own source and always
                    // uses the watchlist's files.
                    SetSubFolderQuery(virtualUri, delegate (MediaLibrary mediaLibrary1, IQueryable<File> source)
                    {
                        return GetTVShowsSeasons(mediaLibrary1, selectedTVShows, virtualUri, item.PKMovieAndTVShow);
                    });
                }
            }

            return virtualData;
        }

        /// <summary>
        /// One folder for each watchlist that holds a TV show episode, in alphabetical order. Each
        /// lists the shows of its episodes.
        /// </summary>
        private List<UPnPData> GetTVShowWatchlistFolders(MediaLibrary mediaLibrary, IQueryable<File> source1)
        {
            // The group keys are distinct, non-empty watchlist names, so each watchlist gets one
            // folder.
            var watchlists = GroupFilesByWatchlist(mediaLibrary, GetTVShows(mediaLibrary, source1)).Select(g => g.Key.Key).OrderBy(name => name).ToList();
            var folders = new List<UPnPData>();
            foreach (var watchlist in watchlists)
            {
                // EscapeDataString also escapes '/', so a name like "A/B" stays one segment. The
                // trailing "/" makes the show URIs resolve beneath this folder instead of
                // replacing its last segment.
                var uri = new Uri(UPnPUris.TVShows_Watchlist, Uri.EscapeDataString(watchlist) + "/");
                folders.Add(new UPnPData(new UPnPVirtualFolderItem(uri, watchlist, UPnPUris.GetUPnPMediaClassForUri(UPnPUris.TVShows_Watchlist)), uri));
                // Each lambda captures its own watchlist name.
                SetSubFolderQuery(uri, (mediaLibrary1, source2) => GetTVShowsFoldersByWatchlist(mediaLibrary1, source2, watchlist));
            }
            return folders;
        }

        /// <summary>
        /// One folder for each watchlist that holds a movie, in alphabetical order.
        /// </summary>
        private List<UPnPData> GetMovieWatchlistFolders(MediaLibrary mediaLibrary, IQueryable<File> source1, Uri parentFolderUri)
        {
            var watchlists = GroupMovieFilesByWatchlist(mediaLibrary, source1).Select(g => g.Key.Key).OrderBy(name => name).ToList();

            SetSearchQuerySubFolderUris(parentFolderUri, GetSubFolderSearchUris(parentFolderUri, watchlists));

            return SetFilesFilterQueriesForFolders(parentFolderUri, watchlists, UPnPUris.GetUPnPMediaClassForUri(parentFolderUri), (mediaLibrary1, source2, watchlist1) =>
            {
                // This uses the same rule as the grouping: a movie belongs if it is on any type 8
                // playlist with this name.
                return GetMovies(mediaLibrary1, source2).Where(f => mediaLibrary1.Entities.PlaylistFile.Any(plfile => plfile.FKFile == f.PKFile && mediaLibrary1.Entities.Playlist.Any(pl => pl.PKPlaylist == plfile.FKPlaylist && pl.TypeAsNumber == 8 && pl.Name == watchlist1)));
            });
        }

        private IEnumerable<IGrouping<GroupKey, long>> GroupMovieFilesByWatchlist(MediaLibrary mediaLibrary, IQueryable<File> source1)
        {
            return GroupFilesByWatchlist(mediaLibrary, GetMovies(mediaLibrary, source1));
        }

        /// <summary>
        /// Everything up to ToList runs as one database query. The empty-name filter, Distinct and
        /// GroupBy run in memory. Distinct drops repeated file and name pairs, so a file on two
        /// playlists with the same name appears once in that group.
        /// </summary>
        private IEnumerable<IGrouping<GroupKey, long>> GroupFilesByWatchlist(MediaLibrary mediaLibrary, IQueryable<File> files)
        {
            // A file on several watchlists is in the group of each.
            return files
                .SelectMany(f => mediaLibrary.Entities.PlaylistFile, (f, plfile) => new { f.PKFile, plfile.FKFile, plfile.FKPlaylist })
                .Where(h => h.PKFile == h.FKFile)
                .SelectMany(h => mediaLibrary.Entities.Playlist, (h, pl) => new { h.PKFile, h.FKPlaylist, pl.PKPlaylist, pl.TypeAsNumber, pl.Name })
                .Where(h => h.PKPlaylist == h.FKPlaylist && h.TypeAsNumber == 8)
                .Select(h => new { h.PKFile, h.Name })
                .ToList()
                .Where(item => !item.Name.IsNullOrEmpty())
                .Distinct()
                .GroupBy(item => new GroupKey { SuperKey = null, Key = item.Name }, item => item.PKFile);
        }

        /// <summary>
        /// One folder for each playlist of the album type that holds a file of the media type, in
        /// alphabetical order.
        /// </summary>
        private List<UPnPData> GetAlbumFolders(MediaLibrary mediaLibrary, IQueryable<File> source1, AlbumType albumType, Uri parentFolderUri, MediaSupportType mediaSupportType)
        {
            var albums = GroupFilesByAlbum(mediaLibrary, source1, albumType, mediaSupportType).Select(g => g.Key.Key).OrderBy(name => name).ToList();
            // The enum value is compared with the stored TypeAsNumber, so it must equal the
            // playlist type number.
            var playlistType = (int)albumType;

            SetSearchQuerySubFolderUris(parentFolderUri, GetSubFolderSearchUris(parentFolderUri, albums));

            return SetFilesFilterQueriesForFolders(parentFolderUri, albums, UPnPUris.GetUPnPMediaClassForUri(parentFolderUri), (mediaLibrary1, source2, album1) =>
            {
                return FilterByMediaSupportType(source2, mediaSupportType).Where(f => mediaLibrary1.Entities.PlaylistFile.Any(plfile => plfile.FKFile == f.PKFile && mediaLibrary1.Entities.Playlist.Any(pl => pl.PKPlaylist == plfile.FKPlaylist && pl.TypeAsNumber == playlistType && pl.Name == album1)));
            });
        }

        /// <summary>
        /// Music goes by its playlists, photos and videos by their albums.
        /// </summary>
        private IEnumerable<IGrouping<GroupKey, long>> GroupFilesByAlbum(MediaLibrary mediaLibrary, IQueryable<File> source1, MediaSupportType mediaSupportType)
        {
            // Every type other than Music uses VideoPhotoAlbum.
            return GroupFilesByAlbum(mediaLibrary, source1, (mediaSupportType == MediaSupportType.Music) ? AlbumType.MusicPlaylist : AlbumType.VideoPhotoAlbum, mediaSupportType);
        }

        private IEnumerable<IGrouping<GroupKey, long>> GroupFilesByAlbum(MediaLibrary mediaLibrary, IQueryable<File> source1, AlbumType albumType, MediaSupportType mediaSupportType)
        {
            var playlistType = (int)albumType;
            // This is the same pipeline as GroupFilesByWatchlist, with the playlist type taken
            // from albumType.
            return FilterByMediaSupportType(source1, mediaSupportType)
                .SelectMany(f => mediaLibrary.Entities.PlaylistFile, (f, plfile) => new { f.PKFile, plfile.FKFile, plfile.FKPlaylist })
                .Where(h => h.PKFile == h.FKFile)
                .SelectMany(h => mediaLibrary.Entities.Playlist, (h, pl) => new { h.PKFile, h.FKPlaylist, pl.PKPlaylist, pl.TypeAsNumber, pl.Name })
                .Where(h => h.PKPlaylist == h.FKPlaylist && h.TypeAsNumber == playlistType)
                .Select(h => new { h.PKFile, h.Name })
                .ToList()
                .Where(item => !item.Name.IsNullOrEmpty())
                .Distinct()
                .GroupBy(item => new GroupKey { SuperKey = null, Key = item.Name }, item => item.PKFile);
        }

        /// <summary>
        /// One folder per season of the show that has at least one file in source1, ordered by
        /// season. Seasons are compared as strings.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "resultfile")]
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "source1")]
        private List<UPnPData> GetTVShowsSeasons(MediaLibrary mediaLibrary, IQueryable<File> source1, Uri parentUri,
            long movieAndTVShow)
        {
            var virtualData = new List<UPnPData>();
            var sourceList =
                mediaLibrary.Entities.MovieAndTVShowFile.Where(tvshow => tvshow.FKMovieAndTVShow == movieAndTVShow)
                    .OrderBy(tvshow => tvshow.Season)
                    .ToList();
            // This runs one source1.Any query per episode of the show.
            var selectedFile = sourceList.Where(item => source1.Any(@file => @file.PKFile == item.FKFile)).ToList();
            // A season matches a file when both seasons are null or empty, or when they are equal.
            foreach (var item in
                   mediaLibrary.Entities.TVShowSeason.Where(season => season.FKMovieAndTVShow == movieAndTVShow)
                       .OrderBy(season => season.Season)
                       .ToList()
                       .Where(item => selectedFile.Any(@file => @file.Season.IsNullOrEmpty() && item.Season.IsNullOrEmpty() || @file.Season == item.Season)))
            {
                var name = item.Name;
                if (name.IsNullOrEmpty())
                {
                    // With an empty season the name becomes "Unknown ".
                    name = "Unknown " + item.Season;
                }
                var virtualUri = new Uri(parentUri, Uri.EscapeUriString(name + "/"));
                var virtualFolderItem = new UPnPVirtualFolderItem(virtualUri, name, null);
                virtualFolderItem.MovieAndTVShow = item.FKMovieAndTVShow;
                virtualFolderItem.Season = item.Season;
                virtualFolderItem.ContainerType = DLNAStreamHelper.TVShowType.Season;
                virtualData.Add(new UPnPData(virtualFolderItem, virtualUri));
                SetFilesFilterQuery(virtualUri, delegate (MediaLibrary mediaLibrary1, IQueryable<File> source)
                {
                    // This uses source1, the files passed in, not the delegate's source.
                    return FilterFilesByEpisode(mediaLibrary1, source1, movieAndTVShow, item.Season);
                });
            }

            return virtualData;
        }

        /// <summary>
        /// Splits on '/', '\\' and ':' and drops empty parts. For example, "C:\\Media\\TV\\" gives
        /// "TV". The result is null when no part is left, as for "" or "\\". A null folder throws.
        /// </summary>
        private static string LastFolderSection(string folder)
        {
            var split = folder.Split('/', '\\', ':').Where(s => !s.IsNullOrEmpty());
            return split.Any() ? split.Last() : null;
        }
    }
}
