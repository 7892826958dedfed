/*
 * Builds the browsable folder levels and file filters that a UPnP/DLNA view of the media library
 * offers: a year-then-month timeline, faces, person groups, AI tags, places, favorites, recently
 * played, added or modified items, lately released shows and TV episodes. Each Get*Folders method
 * returns the folder items for one level. For every child URI it also registers a deferred query,
 * either a sub-folder producer or a files filter, together with the URIs used for search, and
 * these run only when that URI is browsed. A year's month folders can therefore be browsed only
 * after the year list has been built, because building it registers them. The Group* methods
 * project matching rows in the database and then group file keys in memory under GroupKey values.
 */
namespace Elnolin.Plugins.DLNA.Data;

using Helper;
using Ellemex.Framework.MediaLibrary;
using Properties;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Globalization;
using System.Linq;

public sealed partial class UPnPDataProvider : IDisposable
{
    /// <summary>
    /// Adapts a producer that needs neither the library nor the file source to the two-argument
    /// registration, ignoring both arguments.
    /// </summary>
    private void SetSubFolderQuery(Uri virtualUri, Func<List<UPnPData>> func)
    {
        SetSubFolderQuery(virtualUri, (mediaLibrary1, source1) => func());
    }

    /// <summary>
    /// The lambda captures data itself, so every browse of virtualUri gets this same list object
    /// rather than a rebuilt one.
    /// </summary>
    private void SetSubFolderQueryOnData(Uri virtualUri, List<UPnPData> data)
    {
        SetSubFolderQuery(virtualUri, () => data);
    }

    /// <summary>
    /// The indexer assignment replaces any grouping query already stored for virtualUri; func runs
    /// only later, with the library and source supplied at that time.
    /// </summary>
    private void SetGroupingQuery<T>(Uri virtualUri, Func<MediaLibrary, IQueryable<File>, T> func)
    {
        dictGroupFilesQuery[virtualUri] = (mediaLibrary1, source1) => func(mediaLibrary1, source1);
    }

    /// <summary>
    /// For groupings that depend only on the files; the library argument is dropped.
    /// </summary>
    private void SetGroupingQuery<T>(Uri virtualUri, Func<IQueryable<File>, T> func)
    {
        SetGroupingQuery<T>(virtualUri, (mediaLibrary1, source1) => func(source1));
    }

    /// <summary>
    /// Lists a fixed set of child folders under virtualUri and optionally makes them searchable as
    /// well.
    /// </summary>
    private void SetSubFolders(Uri virtualUri, IEnumerable<Uri> subFolderUris, bool addSearchSubFolders)
    {
        // Each child's display name and media class come from UPnPUris lookups keyed on that
        // child's own URI; ToList builds the items once, at registration time.
        var subFolders = subFolderUris.Select(sfu => new UPnPData(new UPnPVirtualFolderItem(sfu, UPnPUris.GetDisplayNameForUri(sfu), UPnPUris.GetUPnPMediaClassForUri(sfu)), sfu)).ToList();
        SetSubFolderQueryOnData(virtualUri, subFolders);
        if (addSearchSubFolders)
        {
            SetSearchQuerySubFolderUris(virtualUri, subFolderUris);
        }
    }

    private List<UPnPData> GetTimelineFolders(IQueryable<File> source, MediaSupportType mediaSupportType, Uri parentFolderUri)
    {
        // AsEnumerable pulls every filtered file into memory before the years are taken, and files
        // without a creation time produce no year folder; years come out newest first.
        var subfolderYears = FilterByMediaSupportType(source, mediaSupportType).AsEnumerable().
                                    Where(f => f.ItemCreationTime.HasValue).
                                    Select(f => f.ItemCreationTime!.Value.Year).
                                    Distinct().
                                    OrderByDescending(ye => ye);

        var folderList = new List<UPnPData>();

        foreach (var year in subfolderYears)
            {
            // The "G" format with the invariant culture gives plain digits, for example 1999
            // becomes "1999", independent of the server's locale.
            var sYearName = year.ToString("G", CultureInfo.InvariantCulture);
            // Resolved against the parent, so a parent ending in "/" such as ".../Timeline/" gives
            // ".../Timeline/1999/"; the trailing slash keeps the month URIs built later nested
            // under the year.
            var virtualUri = new Uri(parentFolderUri, sYearName + "/");
            folderList.Add(new UPnPData(new UPnPVirtualFolderItem(virtualUri, sYearName, null), virtualUri));
            // The foreach variable is fresh on each pass, so each year's lambda keeps its own
            // year; the month list is worked out only when that year folder is browsed.
            SetSubFolderQuery(virtualUri, source1 => GetTimelineFoldersForYear(source1, year, mediaSupportType, virtualUri));
        }
        return folderList;
    }

    private List<UPnPData> GetTimelineFoldersForYear(IQueryable<File> source, int year, MediaSupportType mediaSupportType, Uri parentFolderUri)
    {
        // Years below 1 or at 9999 return nothing, because for 9999 the upper bound year + 1 =
        // 10000 would make the DateTime constructor throw.
        if (year < DateTime.MinValue.Year || (year + 1) > DateTime.MaxValue.Year)
        {
            return new List<UPnPData>();
        }
        var filteredFiles = FilterByMediaSupportType(source, mediaSupportType);
        var minDate = new DateTime(year, 1, 1);
        var maxDate = new DateTime(year + 1, 1, 1);
        // The range [January 1 of year, January 1 of year + 1) keeps exactly one calendar year.
        // The result is a lazy sequence of month names, newest month first, so each of the two
        // calls below runs it over the files again.
        var subfolderMonths = filteredFiles.AsEnumerable().
                                    Where(f => f.ItemCreationTime.HasValue && f.ItemCreationTime.Value >= minDate && f.ItemCreationTime.Value < maxDate).
                                    Select(f => f.ItemCreationTime!.Value.Month).
                                    Distinct().
                                    OrderByDescending(mo => mo).
                                    Select(n => MonthToString(n));

        // The search URIs are built from the same month names as the folders, so search covers
        // exactly the listed months.
        SetSearchQuerySubFolderUris(parentFolderUri, GetSubFolderSearchUris(parentFolderUri, subfolderMonths));

        // Each month folder gets a filter that re-applies the media type together with this year
        // and that folder's month name.
        return SetFilesFilterQueriesForFolders(
            parentFolderUri,
            subfolderMonths,
            UPnPUris.GetUPnPMediaClassForUri(parentFolderUri),
            (source1, month) => FilterTimelineFilesByYearAndMonth(source1, year, month, mediaSupportType));
    }

    private IQueryable<File> FilterTimelineFilesByYearAndMonth(IQueryable<File> source, int year, string sMonth, MediaSupportType mediaSupportType)
    {
        // The same year bound as GetTimelineFoldersForYear, returning an empty in-memory query
        // instead of throwing.
        if (year < DateTime.MinValue.Year || (year + 1) > DateTime.MaxValue.Year)
        {
            return new List<File>().AsQueryable();
        }
        // StringToMonth turns the folder's month name back into its number, the reverse of
        // MonthToString above.
        var nMonth = StringToMonth(sMonth);
        var minDate = new DateTime(year, nMonth, 1);
        // The upper bound is the first day of the next month; for month 12 it rolls over to
        // January 1 of year + 1, since month 13 does not exist.
        var maxDate = (nMonth == 12) ? new DateTime(year + 1, 1, 1) : new DateTime(year, nMonth + 1, 1);
        // This stays an IQueryable, so the date range and the newest-first ordering are translated
        // into the database query instead of being run in memory.
        return FilterByMediaSupportType(source, mediaSupportType).Where(f => f.ItemCreationTime.HasValue && f.ItemCreationTime.Value >= minDate && f.ItemCreationTime.Value < maxDate).OrderByDescending(f => f.ItemCreationTime!.Value);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "startDate")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "dateReleased")]
    [System.Data.Entity.DbFunction("Model.Store", "LaterThan")]
    public static bool LaterThan(string dateReleased, DateTime startDate)
    {
        // Exists only as a marker that Entity Framework maps to the store function LaterThan
        // inside LINQ to Entities queries; calling it as ordinary code always throws.
        throw new NotSupportedException("Direct calls are not supported.");
    }

    private IEnumerable<IGrouping<GroupKey, IGrouping<GroupKey, long>>> GroupFilesByYearAndMonth(IQueryable<File> source, MediaSupportType mediaSupportType)
    {
        var filteredItems = FilterByMediaSupportType(source, mediaSupportType).Where(f => f.ItemCreationTime.HasValue);

        // Only the key, month and year are read from the database; the grouping then runs in
        // memory. The first GroupBy collects file keys per (year, month name). The second nests
        // those month groups under an outer key whose Key is the year string and whose SuperKey is
        // null.
        return filteredItems
                .Select(f => new { f.PKFile, Month = f.ItemCreationTime!.Value.Month, Year = f.ItemCreationTime!.Value.Year })
                .ToList()
                .GroupBy(item => new GroupKey { SuperKey = item.Year.ToString("G", CultureInfo.InvariantCulture), Key = MonthToString(item.Month) }, item => item.PKFile)
                .GroupBy(g => new GroupKey { SuperKey = null, Key = g.Key.SuperKey as string })
                ;
    }

    private List<UPnPData> GetFacesFolders(MediaLibrary mediaLibrary, Uri parentFolderUri)
    {
        // Names come from the whole Person2 table, not from the given files, so a person with no
        // face in them still gets a folder; identical names collapse into one.
        var subfolderNames = mediaLibrary.Entities.Person2.Where(p => p.PersonName.Length > 0).Select(p => p.PersonName).Distinct().OrderBy(pn => pn);

        SetSearchQuerySubFolderUris(parentFolderUri, GetSubFolderSearchUris(parentFolderUri, subfolderNames));

        // Each name folder filters its files through FilterFilesByPerson when browsed.
        return SetFilesFilterQueriesForFolders(
            parentFolderUri,
            subfolderNames,
            UPnPUris.GetUPnPMediaClassForUri(parentFolderUri),
            FilterFilesByPerson);
    }

    /// <summary>
    /// Matching is done by name, so several person records that share a name fill one folder; the
    /// Any clauses stay inside the query as correlated subqueries.
    /// </summary>
    private IQueryable<File> FilterFilesByPerson(MediaLibrary mediaLibrary, IQueryable<File> source, string personName)
    {
        // A file belongs to a person when one of its faces is that person's.
        return source.Where(f => mediaLibrary.Entities.Face.Any(face => face.FKFile == f.PKFile && mediaLibrary.Entities.Person2.Any(p => p.PKPerson2 == face.FKPerson2 && p.PersonName == personName)));
    }

    /// <summary>
    /// The SelectMany and Where pairs act as inner joins from file to face to person and run in the
    /// database; the empty-name check and Distinct run in memory, where anonymous types compare by
    /// value.
    /// </summary>
    private IEnumerable<IGrouping<GroupKey, long>> GroupFilesByFace(MediaLibrary mediaLibrary, IQueryable<File> source)
    {
        // A file with several faces of one person counts once for that person, as in
        // FilterFilesByPerson, and names that GetFacesFolders skips get no group.
        return source
                .SelectMany(f => mediaLibrary.Entities.Face, (f, face) => new { f.PKFile, FileFace = face.FKFile, face.FKPerson2 })
                .Where(h => h.PKFile == h.FileFace)
                .SelectMany(h => mediaLibrary.Entities.Person2, (h, p) => new { h.PKFile, h.FKPerson2, p.PKPerson2, p.PersonName })
                .Where(h => h.PKPerson2 == h.FKPerson2)
                .Select(h => new { h.PKFile, h.PersonName })
                .ToList()
                .Where(item => !string.IsNullOrEmpty(item.PersonName))
                .Distinct()
                .GroupBy(item => new GroupKey { SuperKey = null, Key = item.PersonName }, item => item.PKFile);
    }

    private List<UPnPData> GetPersonGroupFolders(MediaLibrary mediaLibrary, IQueryable<File> source, Uri parentFolderUri)
    {
        // One subfolder for each named group that has a person with a face in one of the files,
        // in alphabetical order.
        var subfolderNames = GroupFilesByPersonGroup(mediaLibrary, source).Select(g => g.Key.Key).OrderBy(name => name).ToList();

        SetSearchQuerySubFolderUris(parentFolderUri, GetSubFolderSearchUris(parentFolderUri, subfolderNames));

        // A file is kept when one of its faces belongs to a person whose group has this folder's
        // name; groups that share a name therefore merge.
        return SetFilesFilterQueriesForFolders(
            parentFolderUri,
            subfolderNames,
            UPnPUris.GetUPnPMediaClassForUri(parentFolderUri),
            (mediaLibrary1, source1, groupName1) => source1.Where(f => mediaLibrary1.Entities.Face.Any(face => face.FKFile == f.PKFile && mediaLibrary1.Entities.Person2.Any(p => p.PKPerson2 == face.FKPerson2 && mediaLibrary1.Entities.PersonGroup.Any(pg => pg.PKPersonGroup == p.FKPersonGroup && pg.Name == groupName1)))));
    }

    private IEnumerable<IGrouping<GroupKey, long>> GroupFilesByPersonGroup(MediaLibrary mediaLibrary, IQueryable<File> source)
    {
        // Joins file to face to person to group in the database. After the join, a file appears
        // once in each of its groups, however many faces from that group it has.
        return source
                .SelectMany(f => mediaLibrary.Entities.Face, (f, face) => new { f.PKFile, FileFace = face.FKFile, face.FKPerson2 })
                .Where(h => h.PKFile == h.FileFace)
                .SelectMany(h => mediaLibrary.Entities.Person2, (h, p) => new { h.PKFile, h.FKPerson2, p.PKPerson2, p.FKPersonGroup })
                .Where(h => h.PKPerson2 == h.FKPerson2)
                .SelectMany(h => mediaLibrary.Entities.PersonGroup, (h, pg) => new { h.PKFile, h.FKPersonGroup, pg.PKPersonGroup, pg.Name })
                .Where(h => h.PKPersonGroup == h.FKPersonGroup)
                .Select(h => new { h.PKFile, h.Name })
                .ToList()
                .Where(item => !string.IsNullOrEmpty(item.Name))
                .Distinct()
                .GroupBy(item => new GroupKey { SuperKey = null, Key = item.Name }, item => item.PKFile);
    }

    private List<UPnPData> GetAITagsFolders(MediaLibrary mediaLibrary, Uri parentFolderUri, MediaSupportType mediaSupportType)
    {
        // The folders come from the same files a browse passes on, so they match the groups of
        // GroupFilesByAITags.
        var subfolderNames = GroupFilesByAITags(mediaLibrary, FilterFilesDefault(ExcludeMoviesAndTVShow(mediaLibrary)), mediaSupportType).Select(g => g.Key.Key).OrderBy(name => name).ToList();

        SetSearchQuerySubFolderUris(parentFolderUri, GetSubFolderSearchUris(parentFolderUri, subfolderNames));

        // Only tags flagged IsAITag match; a user tag with the same name does not add files to the
        // folder.
        return SetFilesFilterQueriesForFolders(
            parentFolderUri,
            subfolderNames,
            UPnPUris.GetUPnPMediaClassForUri(parentFolderUri),
            (mediaLibrary1, source1, tagName1) => FilterByMediaSupportType(source1, mediaSupportType).Where(f => mediaLibrary1.Entities.FileTag.Any(ft => ft.FKFile == f.PKFile && mediaLibrary1.Entities.Tag.Any(t => t.PKTag == ft.FKTag && t.IsAITag && t.Name == tagName1))));
    }

    private IEnumerable<IGrouping<GroupKey, long>> GroupFilesByAITags(MediaLibrary mediaLibrary, IQueryable<File> source, MediaSupportType mediaSupportType)
    {
        // A file is in the group of each tag the recognition gave it.
        return FilterByMediaSupportType(source, mediaSupportType)
                .SelectMany(f => mediaLibrary.Entities.FileTag, (f, ft) => new { f.PKFile, ft.FKFile, ft.FKTag })
                .Where(h => h.PKFile == h.FKFile)
                .SelectMany(h => mediaLibrary.Entities.Tag, (h, t) => new { h.PKFile, h.FKTag, t.PKTag, t.IsAITag, t.Name })
                .Where(h => h.PKTag == h.FKTag && h.IsAITag)
                .Select(h => new { h.PKFile, h.Name })
                .ToList()
                .Where(item => !string.IsNullOrEmpty(item.Name))
                .Distinct()
                .GroupBy(item => new GroupKey { SuperKey = null, Key = item.Name }, item => item.PKFile);
    }

    private List<UPnPData> GetPlacesFolders(MediaLibrary mediaLibrary, Uri parentFolderUri, MediaSupportType mediaSupportType)
    {
        // As for the AI tags, the folders come from the files a browse passes on.
        var subfolderNames = GroupFilesByPlace(mediaLibrary, FilterFilesDefault(ExcludeMoviesAndTVShow(mediaLibrary)), mediaSupportType).Select(g => g.Key.Key).OrderBy(name => name).ToList();

        SetSearchQuerySubFolderUris(parentFolderUri, GetSubFolderSearchUris(parentFolderUri, subfolderNames));

        return SetFilesFilterQueriesForFolders(
            parentFolderUri,
            subfolderNames,
            UPnPUris.GetUPnPMediaClassForUri(parentFolderUri),
            (source1, place1) => FilterByMediaSupportType(source1, mediaSupportType).Where(f => f.Location == place1));
    }

    /// <summary>
    /// Each file has one Location, so it falls into exactly one group and no Distinct is needed.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "mediaLibrary")]
    private IEnumerable<IGrouping<GroupKey, long>> GroupFilesByPlace(MediaLibrary mediaLibrary, IQueryable<File> source, MediaSupportType mediaSupportType)
    {
        // Files without a place get no group.
        return FilterByMediaSupportType(source, mediaSupportType)
                .Where(f => f.Location != null && f.Location.Length > 0)
                .Select(f => new { f.PKFile, f.Location })
                .ToList()
                .GroupBy(item => new GroupKey { SuperKey = null, Key = item.Location }, item => item.PKFile);
    }

    private IQueryable<File> FilterFilesByMarked(MediaLibrary mediaLibrary1, IQueryable<File> source1, MediaSupportType supportType)
    {
        // Photo, video and music use the media type filter, while movies and TV shows come from
        // their own lookups.
        var filteredBySupportType = supportType switch
        {
            MediaSupportType.Photo or MediaSupportType.Video or MediaSupportType.Music => FilterByMediaSupportType(source1, supportType),
            MediaSupportType.Movies => GetMovies(mediaLibrary1, source1),
            MediaSupportType.TVShows => GetTVShows(mediaLibrary1, source1),
            _ => null,
        };
        // Only files whose IsFavorite is true and that have a creation time are kept, newest
        // creation first.
        return filteredBySupportType.Where(f => f.IsFavorite == true).Where(f => f.ItemCreationTime != null).OrderByDescending(f => f.ItemCreationTime);
    }

    private IQueryable<File> FilterFilesByRecently(MediaLibrary mediaLibrary1, IQueryable<File> source1, MediaSupportType supportType, RecentlyType recentlyType, int nDays, int nMaxCount)
    {
        // The window is measured back from the current UTC time, for example nDays = 30 keeps
        // items from the last 30 days up to now.
        var dateFrom = DateTime.UtcNow.AddDays(-nDays);
        var filteredBySupportType = supportType switch
        {
            MediaSupportType.Photo or MediaSupportType.Video or MediaSupportType.Music => FilterByMediaSupportType(source1, supportType),
            MediaSupportType.Movies => GetMovies(mediaLibrary1, source1),
            MediaSupportType.TVShows => GetTVShows(mediaLibrary1, source1),
            _ => null,
        };
        // Each kind compares its own timestamp column; any kind not listed, LatelyReleased
        // included, falls back to last played time.
        var filteredItems = recentlyType switch
        {
            RecentlyType.Played => filteredBySupportType.Where(f => f.LastPlayedTime >= dateFrom).OrderByDescending(f => f.LastPlayedTime),
            RecentlyType.Added => filteredBySupportType.Where(f => f.RecordAddedTime >= dateFrom).OrderByDescending(f => f.RecordAddedTime),
            RecentlyType.Modified => filteredBySupportType.Where(f => f.FileModificationTime >= dateFrom).OrderByDescending(f => f.FileModificationTime),
            _ => filteredBySupportType.Where(f => f.LastPlayedTime >= dateFrom).OrderByDescending(f => f.LastPlayedTime),
        };
        // Take runs after the descending sort, so it keeps the nMaxCount most recent items.
        return filteredItems.Take(nMaxCount);
    }

    private IQueryable<File> FilterTVShowsByRecently(MediaLibrary mediaLibrary1, IQueryable<File> source1, RecentlyType recentlyType, int nDays, int nMaxCount)
    {
        // Release dates need text parsing, so LatelyReleased takes its own path; every other kind
        // uses the timestamp columns of FilterFilesByRecently.
        return recentlyType == RecentlyType.LatelyReleased
            ? FilterFilesByLatelyReleased(mediaLibrary1, source1, MediaSupportType.TVShows, recentlyType, nDays, nMaxCount)
            : FilterFilesByRecently(mediaLibrary1, source1, MediaSupportType.TVShows, recentlyType, nDays, nMaxCount);
    }

    /// <summary>
    /// Keeps the files whose movie or show was released within the last nDays days, newest
    /// first and at most nMaxCount of them. The release date is stored as text, so it is read in
    /// memory; a date that does not parse never counts as recent.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "recentlyType")]
    private IQueryable<File> FilterFilesByLatelyReleased(MediaLibrary mediaLibrary1, IQueryable<File> source1, MediaSupportType supportType, RecentlyType recentlyType, int nDays, int nMaxCount)
    {
        var dateFrom = DateTime.UtcNow.AddDays(-nDays);
        var filteredBySupportType = supportType switch
        {
            MediaSupportType.Photo or MediaSupportType.Video or MediaSupportType.Music => FilterByMediaSupportType(source1, supportType),
            MediaSupportType.Movies => GetMovies(mediaLibrary1, source1),
            MediaSupportType.TVShows => GetTVShows(mediaLibrary1, source1),
            _ => null,
        };
        // The joins from file to show link to show run in the database. The rest runs in memory
        // after AsEnumerable, and AsQueryable only wraps that finished list, so any further
        // operators run in memory too. A file linked to two shows appears twice.
        return filteredBySupportType
                .SelectMany(f => mediaLibrary1.Entities.MovieAndTVShowFile, (f, mf) => new { f, mf.FKFile, mf.FKMovieAndTVShow })
                .Where(h => h.f.PKFile == h.FKFile)
                .SelectMany(h => mediaLibrary1.Entities.MovieAndTVShow, (h, m) => new { h.f, h.FKMovieAndTVShow, m.PKMovieAndTVShow, m.DateReleased })
                .Where(h => h.PKMovieAndTVShow == h.FKMovieAndTVShow)
                .Select(h => new { h.f, h.DateReleased })
                .AsEnumerable()
                .Select(h => new { h.f, Released = DateTime.TryParse(h.DateReleased, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var released) ? released : DateTime.MinValue })
                .Where(h => h.Released >= dateFrom)
                .OrderByDescending(h => h.Released)
                .Select(h => h.f)
                .Take(nMaxCount)
                .AsQueryable();
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "result")]
    private IQueryable<File> FilterFilesByEpisode(MediaLibrary mediaLibrary1, IQueryable<File> source1, long movieAndTVShow, string season)
    {
        // A season judged empty here selects the show's episodes whose Season is null or empty,
        // not every season.
        if (season.IsNullOrEmpty())
        {
            // The SelectMany with the key conditions in Where acts as a join from file to show
            // link, ordered by the link's Episode value.
            return source1.
                    SelectMany(f => mediaLibrary1.Entities.MovieAndTVShowFile, (f, tvshows) => new { f, tvshows }).
                    Where(h => h.tvshows.FKMovieAndTVShow == movieAndTVShow && h.f.PKFile == h.tvshows.FKFile && (h.tvshows.Season == null || h.tvshows.Season == "")).
                    OrderBy(h => h.tvshows.Episode).
                    Select(h => h.f);
        }
        // Any other season value must equal the stored Season exactly.
        return source1.
                SelectMany(f => mediaLibrary1.Entities.MovieAndTVShowFile, (f, tvshows) => new { f, tvshows }).
                Where(h => h.tvshows.FKMovieAndTVShow == movieAndTVShow && h.tvshows.Season == season && h.f.PKFile == h.tvshows.FKFile).
                OrderBy(h => h.tvshows.Episode).
                Select(h => h.f);
    }
}
