/*
 * Builds the smart-album and music folder listings of the DLNA data provider, pairing each folder
 * with a filter that picks its files from a file query. Smart albums are read from the SmartAlbum
 * and SmartAlbumTag tables and grouped by name with their tag types. They are then split into
 * combined, person, location and normal-tag albums, and each group gets a filter that narrows
 * files by the album's tag values. Music folders come from the album, artist and genre names of
 * music files, with empty names replaced by localized unknown names, and grouping helpers collect
 * file keys under the same names. Each folder builder registers its search subfolders with
 * SetSearchQuerySubFolderUris before building folders with SetFilesFilterQueriesForFolders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Diagnostics.CodeAnalysis;
using System.Collections;
using Ellemex.Framework.MediaLibrary;
using Elnolin.Plugins.DLNA.Resources;
using System.Data.Entity;

namespace Elnolin.Plugins.DLNA.Data
{
    public sealed partial class UPnPDataProvider : IDisposable
    {
        #region Smart Album

        /// <summary>
        /// Narrows to the media type, then keeps ratings of at least nRating or exactly nRating.
        /// With nRating 3 and isRatingGreaterOrEqual true, files rated 3 and 5 pass and a file
        /// rated 2 does not. Files without a creation time are then dropped and the rest are
        /// ordered newest first.
        /// </summary>
        private IQueryable<File> FilterFilesByRatedStar(IQueryable<File> source, MediaSupportType supportType, int nRating, bool isRatingGreaterOrEqual)
        {
            IQueryable<File> results = FilterByMediaSupportType(source, supportType);
            if (isRatingGreaterOrEqual)
            {
                results = results.Where(f => f.Rating >= nRating);
            }
            else
            {
                results = results.Where(f => f.Rating == nRating);
            }
            return results.Where(f => f.ItemCreationTime.HasValue).OrderByDescending(f => f.ItemCreationTime);
        }

        // A map for smart album names and types
        // Key is smartAlbumName, value is album types
        private List<UPnPData> GetSmartAlbumFolders(MediaLibrary mediaLibrary, MediaSupportType supportType, Uri parentFolderUri)
        {
            // Maps each album name to its tag types. The query below is distinct over name and tag
            // type, so a type appears at most once per name. For example, an album tagged by
            // person and location gets the list Person, Location.
            Dictionary<string, IList<int>> smartAlbumNames = new Dictionary<string, IList<int>>();

            // Add Smart Album result in to smartAlbumNames dictionary
            SmartAlbumMediaKindType smartAlbumType = GetSmartAlbumMediaKindType(supportType);

            // Only albums with AlbumType 8, the media kind of supportType and a non-empty name are
            // read. ToList runs the query once, before the loop.
            foreach (var saType in (from sa in mediaLibrary.Entities.SmartAlbum
                                   from sat in mediaLibrary.Entities.SmartAlbumTag
                                   where
                                     sa.PKSmartAlbum == sat.FKSmartAlbum &&
                                     sa.AlbumType == 8 &&
                                     sa.MediaKindType == (int)smartAlbumType &&
                                     sa.Name != null && sa.Name.Length > 0
                                   select new { sa.Name, sat.TagType }).Distinct().ToList())
            {
                // The first row seen for a name creates its list, and later rows for that name
                // append to it.
                if (!smartAlbumNames.ContainsKey(saType.Name))
                {
                    smartAlbumNames[saType.Name] = new List<int>();
                }

                smartAlbumNames[saType.Name].Add(saType.TagType);
            }

            // Handle combine tag filtering
            IList<string> combineTagSmartAlbumNames = new List<string>();

            // Common handling
            IList<string> smartAlbumPerson = new List<string>();
            IList<string> smartAlbumLocation = new List<string>();
            IList<string> smartAlbumTag = new List<string>();

            foreach (KeyValuePair<string, IList<int>> smartAlbumName in smartAlbumNames)
            {
                // A name with more than one tag type is a combined album. It is listed only if its
                // combined filter, run over every library file, finds at least one file, so empty
                // combined albums stay hidden. Single-type albums are listed without that check,
                // and a single type other than Person, Location or Normal is not listed.
                if (smartAlbumName.Value.Count > 1)
                {
                    if (FilterSmartAlbumFilesByAlbumName(mediaLibrary, mediaLibrary.Entities.File, smartAlbumName.Key, smartAlbumName.Value, supportType).Count() > 0)
                    {
                        combineTagSmartAlbumNames.Add(smartAlbumName.Key);
                    }
                }
                else
                {
                    int tag = smartAlbumName.Value.First();
                    if (tag == (int)SmartAlbumTagType.Person)
                    {
                        smartAlbumPerson.Add(smartAlbumName.Key);
                    }
                    else if (tag == (int)SmartAlbumTagType.Location)
                    {
                        smartAlbumLocation.Add(smartAlbumName.Key);
                    }
                    else if (tag == (int)SmartAlbumTagType.Normal)
                    {
                        smartAlbumTag.Add(smartAlbumName.Key);
                    }
                }
            }

            // Union drops duplicate names before the search subfolder URIs for the parent are
            // registered. This happens before any folder is built.
            SetSearchQuerySubFolderUris(parentFolderUri, GetSubFolderSearchUris(parentFolderUri, combineTagSmartAlbumNames.Union(smartAlbumLocation).Union(smartAlbumPerson).Union(smartAlbumTag)));

            List<UPnPData> folders = new List<UPnPData>();
            // The combined filter looks up smartAlbumNames by the folder name when it is called.
            // It therefore works only for names taken from combineTagSmartAlbumNames, which all
            // come from that dictionary.
            folders.AddRange(
                //// For combine tags
                SetFilesFilterQueriesForFolders(
                    parentFolderUri,
                    combineTagSmartAlbumNames,
                    UPnPUris.GetUPnPMediaClassForUri(parentFolderUri),
                    (mediaLibrary1, source1, albumName1) => FilterSmartAlbumFilesByAlbumName(mediaLibrary1, source1, albumName1, smartAlbumNames[albumName1], supportType))
                );

            folders.AddRange(
                //// For Person
                SetFilesFilterQueriesForFolders(
                    parentFolderUri,
                    smartAlbumPerson,
                    UPnPUris.GetUPnPMediaClassForUri(parentFolderUri),
                    (mediaLibrary1, source1, albumName1) => FilterSmartAlbumFilesByPersonTag(mediaLibrary1, source1, albumName1, supportType))
                );

            folders.AddRange(
                //// For Location
                SetFilesFilterQueriesForFolders(
                    parentFolderUri,
                    smartAlbumLocation,
                    UPnPUris.GetUPnPMediaClassForUri(parentFolderUri),
                    (mediaLibrary1, source1, albumName1) => FilterSmartAlbumFilesByGeoTag(mediaLibrary1, source1, albumName1, supportType))
                );

            folders.AddRange(
                //// For Tag
                SetFilesFilterQueriesForFolders(
                    parentFolderUri,
                    smartAlbumTag,
                    UPnPUris.GetUPnPMediaClassForUri(parentFolderUri),
                    (mediaLibrary1, source1, albumName1) => FilterSmartAlbumFilesByNormalTag(mediaLibrary1, source1, albumName1, supportType))
                );

            // Sort by display name
            return folders.OrderBy(r => r.DisplayName).ToList();
        }

        /// <summary>
        /// Applies the filter of each tag type in turn, so a file must satisfy every type the album
        /// has. An album with Person and Location keeps only files that show a named person and lie
        /// at a named place. An empty type list returns source unchanged.
        /// </summary>
        private IQueryable<File> FilterSmartAlbumFilesByAlbumName(MediaLibrary mediaLibrary, IQueryable<File> source, string albumName, IList<int> albumType, MediaSupportType supportType)
        {
            IQueryable<File> results = source;
            if (albumType.Contains((int)SmartAlbumTagType.Person))
            {
                results = FilterSmartAlbumFilesByPersonTag(mediaLibrary, results, albumName, supportType);
            }

            if (albumType.Contains((int)SmartAlbumTagType.Location))
            {
                results = FilterSmartAlbumFilesByGeoTag(mediaLibrary, results, albumName, supportType);
            }

            if (albumType.Contains((int)SmartAlbumTagType.Normal))
            {
                results = FilterSmartAlbumFilesByNormalTag(mediaLibrary, results, albumName, supportType);
            }

            return results;
        }

        private IQueryable<File> FilterSmartAlbumFilesByPersonTag(MediaLibrary mediaLibrary, IQueryable<File> source, string albumName, MediaSupportType supportType)
        {
            // A file matches when one of its faces is a person the album names.
            IQueryable<string> personNames = GetSmartAlbumTagValues(mediaLibrary, albumName, SmartAlbumTagType.Person, supportType);
            // personNames stays a deferred query, so the tag values are composed into this file
            // query rather than fetched on their own.
            return FilterByMediaSupportType(source, supportType).Where(f => mediaLibrary.Entities.Face.Any(face => face.FKFile == f.PKFile && mediaLibrary.Entities.Person2.Any(p => p.PKPerson2 == face.FKPerson2 && personNames.Contains(p.PersonName))));
        }

        private IQueryable<File> FilterSmartAlbumFilesByGeoTag(MediaLibrary mediaLibrary, IQueryable<File> source, string albumName, MediaSupportType supportType)
        {
            // A file matches when its place is one the album names.
            IQueryable<string> places = GetSmartAlbumTagValues(mediaLibrary, albumName, SmartAlbumTagType.Location, supportType);
            // Location must equal one of the tag values exactly.
            return FilterByMediaSupportType(source, supportType).Where(f => places.Contains(f.Location));
        }

        private IQueryable<File> FilterSmartAlbumFilesByNormalTag(MediaLibrary mediaLibrary, IQueryable<File> source, string albumName, MediaSupportType supportType)
        {
            // A file matches when it carries one of the album's tags. Tags the recognition gave
            // (AI tags) do not count.
            IQueryable<string> tagNames = GetSmartAlbumTagValues(mediaLibrary, albumName, SmartAlbumTagType.Normal, supportType);
            // As with the other tag filters, tagNames is composed into this query and is not
            // loaded first.
            return FilterByMediaSupportType(source, supportType).Where(f => mediaLibrary.Entities.FileTag.Any(ft => ft.FKFile == f.PKFile && mediaLibrary.Entities.Tag.Any(t => t.PKTag == ft.FKTag && !t.IsAITag && tagNames.Contains(t.Name))));
        }

        /// <summary>
        /// Any support type other than Video, Movies or TVShows, Music included, maps to Picture.
        /// </summary>
        private static SmartAlbumMediaKindType GetSmartAlbumMediaKindType(MediaSupportType supportType)
        {
            switch (supportType)
            {
                case MediaSupportType.Video:
                    return SmartAlbumMediaKindType.Video;
                case MediaSupportType.Movies:
                    return SmartAlbumMediaKindType.Movie;
                case MediaSupportType.TVShows:
                    return SmartAlbumMediaKindType.TVShow;
                default:
                    return SmartAlbumMediaKindType.Picture;
            }
        }

        /// <summary>
        /// The values of the tags of one type that the smart album of this name and media type
        /// carries, found as GetSmartAlbumFolders finds the album.
        /// </summary>
        private IQueryable<string> GetSmartAlbumTagValues(MediaLibrary mediaLibrary, string albumName, SmartAlbumTagType tagType, MediaSupportType supportType)
        {
            // The enum values are turned into ints before the query, so the query compares plain
            // int values.
            int nMediaKindType = (int)GetSmartAlbumMediaKindType(supportType);
            int nTagType = (int)tagType;

            // The match is by name, so if several albums share a name and media kind, their tag
            // values come back together. Nothing runs until the caller enumerates.
            return from sa in mediaLibrary.Entities.SmartAlbum
                   from sat in mediaLibrary.Entities.SmartAlbumTag
                   where
                     sa.PKSmartAlbum == sat.FKSmartAlbum &&
                     sa.AlbumType == 8 &&
                     sa.MediaKindType == nMediaKindType &&
                     sa.Name == albumName &&
                     sat.TagType == nTagType
                   select sat.Value;
        }
        #endregion

        #region Music

        /// <summary>
        /// A null or empty name takes the default. A name of only spaces is kept as it is.
        /// </summary>
        private string GetName(string name, string defaultName)
        {
            if (!String.IsNullOrEmpty(name))
            {
                return name;
            }
            else
            {
                return defaultName;
            }
        }

        #region Album

        private string GetAlbumName(string name)
        {
            return GetName(name, Strings.IDS_PLUGIN_DLNA_UNKNOWN_ALBUM);
        }

        private List<UPnPData> GetMusicAlbumFolders(IQueryable<File> source)
        {
            // AsEnumerable moves the work into memory, so the unknown-name substitution runs in C#
            // over every music file. All files without an album fall into one unknown-album
            // folder.
            IEnumerable<string> albumNames = FilterByMediaSupportType(source, MediaSupportType.Music).AsEnumerable().Select(f => GetAlbumName(f.Album)).Distinct().OrderBy(item => item);
            // Titles is registered as the only search subfolder of the albums container.
            SetSearchQuerySubFolderUris(UPnPUris.Music_Albums, new Uri[] { UPnPUris.Music_Titles });
            return SetFilesFilterQueriesForFolders(UPnPUris.Music_Albums, albumNames, "object.container.album.musicAlbum", FilterMusicAlbumFilesByAlbumName);
        }

        /// <summary>
        /// Compares against the same substituted names the folder list uses, so a file with an
        /// empty album matches the unknown-album folder. Filtering and sorting run in memory, and
        /// AsQueryable only wraps the sorted sequence, so further operators also run in memory.
        /// </summary>
        private IQueryable<File> FilterMusicAlbumFilesByAlbumName(MediaLibrary mediaLibrary, IQueryable<File> source, string albumName)
        {
            // Sort same order as 3D Museum
            // By Album, Disk/Track Number, Media Title
            return FilterByMediaSupportType(source, MediaSupportType.Music).AsEnumerable().Where(f => GetAlbumName(f.Album) == albumName).OrderBy(f => f.DiskNumber).ThenBy(f => f.TrackNumber).ThenBy(f => f.Title).AsQueryable();
        }

        /// <summary>
        /// The pairs are materialized with ToList before grouping. SuperKey is null because albums
        /// form a single level. Each group holds the PKFile values of one album name.
        /// </summary>
        private IEnumerable<IGrouping<GroupKey, long>> GroupFilesByMusicAlbum(IQueryable<File> source)
        {
            return FilterByMediaSupportType(source, MediaSupportType.Music).AsEnumerable().Select(f => new { f.PKFile, Album = GetAlbumName(f.Album) }).ToList().GroupBy(item => new GroupKey{ SuperKey = null, Key = item.Album }, item => item.PKFile);
        }
        #endregion

        #region Artist

        private string GetArtistName(string name)
        {
            return GetName(name, Strings.IDS_PLUGIN_DLNA_UNKNOWN_ARTIST);
        }

        private List<UPnPData> GetMusicArtistFolders(IQueryable<File> source)
        {
            // Built like the album list: names are substituted in memory, de-duplicated and
            // sorted, so all files without an artist fall into one unknown-artist folder.
            IEnumerable<string> artists = FilterByMediaSupportType(source, MediaSupportType.Music).AsEnumerable().Select(f => GetArtistName(f.Artist)).Distinct().OrderBy(item => item);
            SetSearchQuerySubFolderUris(UPnPUris.Music_Artists, new Uri[] { UPnPUris.Music_Titles });
            return SetFilesFilterQueriesForFolders(UPnPUris.Music_Artists, artists, "object.container.person.musicArtist", FilterMusicArtistFilesByArtistName);
        }

        /// <summary>
        /// Matches the substituted artist name and orders the hits by AlbumArtist. The work runs in
        /// memory, like the album filter.
        /// </summary>
        private IQueryable<File> FilterMusicArtistFilesByArtistName(IQueryable<File> source, string artistName)
        {
            return FilterByMediaSupportType(source, MediaSupportType.Music).AsEnumerable().Where(f => GetArtistName(f.Artist) == artistName).OrderBy(f => f.AlbumArtist).AsQueryable();
        }

        private IEnumerable<IGrouping<GroupKey, long>> GroupFilesByMusicArtist(IQueryable<File> source)
        {
            // Built like the album grouping: one level, with file keys collected under each
            // substituted artist name.
            return FilterByMediaSupportType(source, MediaSupportType.Music).AsEnumerable().Select(f => new { f.PKFile, Artist = GetArtistName(f.Artist) }).ToList().GroupBy(item => new GroupKey { SuperKey = null, Key = item.Artist }, item => item.PKFile);
        }
        #endregion

        #region Genre

        private string GetGenreName(string name)
        {
            return GetName(name, Strings.IDS_PLUGIN_DLNA_UNKNOWN_GENRE);
        }

        private List<UPnPData> GetMusicGenreFolders(IQueryable<File> source)
        {
            // Uses the same in-memory name substitution as albums and artists, so all files
            // without a genre fall into one unknown-genre folder.
            IEnumerable<string> genres = FilterByMediaSupportType(source, MediaSupportType.Music).AsEnumerable().Select(f => GetGenreName(f.Genre)).Distinct().OrderBy(item => item);
            SetSearchQuerySubFolderUris(UPnPUris.Music_Genres, new Uri[] { UPnPUris.Music_Titles });
            return SetFilesFilterQueriesForFolders(UPnPUris.Music_Genres, genres, "object.container.genre.musicGenre", FilterMusicGenreFilesByGenreName);
        }

        private IQueryable<File> FilterMusicGenreFilesByGenreName(IQueryable<File> source, string genreName)
        {
            // Unlike the album and artist filters, the matching files are returned without any
            // ordering.
            return FilterByMediaSupportType(source, MediaSupportType.Music).AsEnumerable().Where(f => GetGenreName(f.Genre) == genreName).AsQueryable();
        }

        private IEnumerable<IGrouping<GroupKey, long>> GroupFilesByMusicGenre(IQueryable<File> source)
        {
            // Built like the album grouping, with files keyed under each substituted genre name.
            return FilterByMediaSupportType(source, MediaSupportType.Music).AsEnumerable().Select(f => new { f.PKFile, Genre = GetGenreName(f.Genre) }).ToList().GroupBy(item => new GroupKey { SuperKey = null, Key = item.Genre }, item => item.PKFile);
        }
        #endregion

        #region Music Title

        private IQueryable<File> FilterMusicTitleFiles(IQueryable<File> source)
        {
            // Stays a query, with no move into memory. Titles sort by Title, and a file with an
            // empty or null title sorts by its FileName instead.
            return FilterByMediaSupportType(source, MediaSupportType.Music).OrderBy(f => (String.IsNullOrEmpty(f.Title) ? f.FileName : f.Title));
        }
        #endregion
        #endregion
    }
}
