using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using Ellemex.Framework.MediaLibrary;
using Elnolin.Plugins.DLNA.Helper;
using MediaController.PlayTo.DLNA;

namespace Elnolin.Plugins.DLNA.Data
{
    public sealed partial class UPnPDataProvider : IDisposable
    {
        #region methods
        /// <summary>
        /// The top of the virtual tree; CheckForFolderUpdates also starts its walk from this URI.
        /// </summary>
        public Uri GetRootUri()
        {
            return UPnPUris.Root;
        }

        /// <summary>
        /// A folder URI gives the folder itself, named by its display name or else by its last
        /// segment. Any other URI gives the file or item it points to, or null when there is none.
        /// </summary>
        public UPnPData GetObjectByUri(Uri uri)
        {
            if (GetIsFolderByUri(uri))
            {
                var name = UPnPUris.GetDisplayNameForUri(uri) ?? Uri.UnescapeDataString(uri.Segments.Last().TrimEnd('/'));
                return new UPnPData(new UPnPVirtualFolderItem(uri, name, UPnPUris.GetUPnPMediaClassForUri(uri)), uri);
            }
            // Any URI that is not a registered folder, including one not registered yet, is read
            // as an item URI; GetFileByUri gives null unless the last segment is a number.
            return GetFileByUri(uri);
        }

        /// <summary>
        /// The subfolders a search under this folder runs over, as registered when the folder was
        /// set up or last browsed. A folder with none registered gives an empty list.
        /// </summary>
        public IEnumerable<Uri> GetSearchDirectoryUrisForUri(Uri uri)
        {
            // The stored delegate is called on every request, so the list is built when it is
            // asked for.
            FuncGetUris funcGetUris;
            if (dictSubFolderSearchUris.TryGetValue(uri, out funcGetUris))
            {
                return funcGetUris();
            }
            return new List<Uri>();
        }

        /// <summary>
        /// Browses one URI. For a file-filter folder it lists the matching files, for a
        /// subfolder-query folder it lists what that query returns, and for any other URI it gives
        /// the single item or nothing. containerChanged becomes true only when an earlier snapshot
        /// of the folder exists and differs from the new one, so the first browse of a folder is
        /// never reported as changed. If bit 256 of dlnaDataType is set, a file-filter folder gives
        /// an empty list, and a subfolder-query folder skips its snapshot, so containerChanged
        /// stays false.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1500:VariableNamesShouldNotMatchFieldNames", MessageId = "CS$<>8__locals2")]
        [SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode")]
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "2#")]
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        public List<UPnPData> GetSearchDirectoryEnumeratorByFolderUri(Uri uri, int dlnaDataType, out bool containerChanged)
        {
            containerChanged = false;
            List<UPnPData> queryList = new List<UPnPData>();

            // Null, empty or disposed: an empty list with containerChanged false.
            if ((null == uri) || (uri.AbsoluteUri.IsNullOrEmpty()) || isDisposed) { return queryList; }

            if (GetIsFolderByUri(uri))
            {
                FuncFilesFilterQuery folderQuery = null;
                if (folderUriFuncFilterQuery.TryGetValue(uri, out folderQuery))
                {
                    // With bit 256 set, nothing is queried and queryList stays empty for this
                    // folder.
                    if ((dlnaDataType & 256) == 0)
                    {
                        bool changed = false;
                        // Query, snapshot, sort and item creation all run inside one
                        // LibraryAdapter.Invoke at Normal priority. changed is a local because an
                        // out parameter cannot be assigned inside a lambda.
                        queryList = LibraryAdapter.Invoke(mediaLibrary =>
                        {
                            // exclude Movies und TVShow here (already filtered by IsVideoData)...
                            IQueryable<File> filesQuery = null;

                            // Movies and TV shows folders pass a null source, so their registered
                            // filter must build its own query. All other folders start from every
                            // file except movies and TV shows, after the default filters.
                            if (!UPnPUris.Movies.IsBaseOf(uri) && !UPnPUris.TVShows.IsBaseOf(uri))
                            {
                                filesQuery = ExcludeMoviesAndTVShow(mediaLibrary);
                                filesQuery = FilterFilesDefault(filesQuery);
                            }
                            filesQuery = folderQuery(mediaLibrary, filesQuery);
                            IEnumerable<File> files = filesQuery.ToList();
                            // Keys are taken before the dlnaDataType filter, so the snapshot
                            // compares with what the background check computes, which does not
                            // filter by type.
                            var newRememberedFilePKs = files.Select(f => f.PKFile).ToList();
                            RememberedFilePKs rememberedFilePKs;
                            // The sets differ in either direction, e.g. old {1,2,3} and new
                            // {2,3,4} differ by 1 and 4. Order and duplicates do not count.
                            if (dictRememberedFilePKs.TryGetValue(uri, out rememberedFilePKs) && rememberedFilePKs.FilePKs.Except(newRememberedFilePKs).Union(newRememberedFilePKs.Except(rememberedFilePKs.FilePKs)).Any()) { changed = true; }
                            var newRememberedFilePKsItem = new RememberedFilePKs {AddedTime = DateTime.UtcNow, FilePKs = newRememberedFilePKs};
                            // AddOrUpdate keeps whichever snapshot has the later AddedTime, so a
                            // snapshot from an earlier, slower query cannot replace a newer one.
                            dictRememberedFilePKs.AddOrUpdate(uri, newRememberedFilePKsItem, (oldUri, oldValue) => { return  (newRememberedFilePKsItem.AddedTime > oldValue.AddedTime) ? newRememberedFilePKsItem : oldValue; });
                            // The type filter runs after the snapshot. Prefix matching below means
                            // folders nested under a listed folder get the same order. With a
                            // nullable time key, items without a time come last in descending
                            // order, and folders that match no prefix keep the query's order.
                            files = FilterByDlnaDataType(files, dlnaDataType);

                            // Timeline, RatedStuff, PersonGroup and Album should be ordered by DESC, not ascending
                            if (uri.AbsoluteUri.StartsWith(UPnPUris.Photos_Timeline.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Photos_Face.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Photos_AITags.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Photos_Place.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Photos_Marked.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Photos_Rated_1Star.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Photos_Rated_2Star.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Photos_Rated_3Star.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Photos_Rated_4Star.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Photos_Rated_5Star.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Photos_SmartAlbum.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Photos_Album.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Photos_PersonGroup.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||

                                uri.AbsoluteUri.StartsWith(UPnPUris.Videos_Timeline.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Videos_Marked.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Videos_Place.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Videos_Rated_1Star.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Videos_Rated_2Star.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Videos_Rated_3Star.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Videos_Rated_4Star.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Videos_Rated_5Star.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Videos_SmartAlbum.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                uri.AbsoluteUri.StartsWith(UPnPUris.Videos_Album.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                            {
                                // sort by Nullable<DateTime> creation time...
                                files = files.OrderByDescending(f => f.ItemCreationTime);
                            }
                            else if (uri.AbsoluteUri.StartsWith(UPnPUris.Photos_RecentlyAdded.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                     uri.AbsoluteUri.StartsWith(UPnPUris.Videos_RecentlyAdded.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                     uri.AbsoluteUri.StartsWith(UPnPUris.Movies_RecentlyAdded.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                     uri.AbsoluteUri.StartsWith(UPnPUris.Music_RecentlyAdded.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                            {
                                // sort by DateTime record added time...
                                files = files.OrderByDescending(f => f.RecordAddedTime);
                            }
                            else if (uri.AbsoluteUri.StartsWith(UPnPUris.Photos_RecentlyModified.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                            {
                                // sort by DateTime file modification time...
                                files = files.OrderByDescending(f => f.FileModificationTime);
                            }
                            else if (uri.AbsoluteUri.StartsWith(UPnPUris.Music_RecentlyPlayed.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                     uri.AbsoluteUri.StartsWith(UPnPUris.Movies_RecentlyViewed.AbsoluteUri, StringComparison.OrdinalIgnoreCase) ||
                                     uri.AbsoluteUri.StartsWith(UPnPUris.Videos_RecentlyPlayed.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                            {
                                // Note: Should not be ordered by descending, but timefield "File.LastPlayedTime" is set to latest playing date (which is fine for "Most recently played" folder)
                                // sort by Nullable<DateTime> last play time...
                                files = files.OrderByDescending(f => f.LastPlayedTime);
                            }

                            // video type...
                            var videoType = DLNAStreamHelper.VideoType.Video;
                            // This is the same mapping GetFileByUri uses, so an item gets the same
                            // video type whether it is browsed or fetched alone.
                            if (UPnPUris.Movies.IsBaseOf(uri)) { videoType = DLNAStreamHelper.VideoType.Movies; }
                            else if (UPnPUris.TVShows.IsBaseOf(uri)) { videoType = DLNAStreamHelper.VideoType.TVShows; }

                            files.ToList();
                            // Each item's URI is the folder URI plus its file key, which
                            // GetFileByUri parses back. ToList builds the items while still inside
                            // Invoke.
                            return files.AsEnumerable().Select(f => new UPnPData(new UPnPFileItem(f, LibraryAdapter, videoType), GetVirtualUriForFileId(uri, f.PKFile))).ToList();
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                        containerChanged = changed;
                    }
                }
                else
                {
                    FuncSearch searchQuery;
                    RememberedFolderUris rememberedFolderUris;
                    // Reached when a subfolder query is registered instead of a file filter. This
                    // branch always starts from the default non-movie source, even below Movies or
                    // TV shows.
                    if (folderUriFuncSearchDic.TryGetValue(uri, out searchQuery))
                    {
                        bool changed = false;
                        queryList = LibraryAdapter.Invoke(mediaLibrary => {
                            IQueryable<File> filesQuery = ExcludeMoviesAndTVShow(mediaLibrary);
                            filesQuery = FilterFilesDefault(filesQuery);

                            if ((dlnaDataType & 256) == 0)
                            {
                                // The URIs are taken from the query before FilterByDlnaDataType,
                                // matching the unfiltered snapshot used by the background check.
                                // The ToList stops the two Except calls from re-running
                                // searchQuery.
                                var newRememberedFolderUris = searchQuery(mediaLibrary, filesQuery).Select(item => item.VirtualUri);
                                newRememberedFolderUris = newRememberedFolderUris.ToList();
                                // As with files, changed needs an earlier snapshot and a
                                // difference in either direction between the two URI sets.
                                if (dictRememberedFolderUris.TryGetValue(uri, out rememberedFolderUris) && rememberedFolderUris.FolderUris.Except(newRememberedFolderUris).Union(newRememberedFolderUris.Except(rememberedFolderUris.FolderUris)).Any()) { changed = true; }
                                var newRememberedFolderUrisItem = new RememberedFolderUris { AddedTime = DateTime.UtcNow, FolderUris = newRememberedFolderUris.ToList() };
                                dictRememberedFolderUris.AddOrUpdate(uri, newRememberedFolderUrisItem, (oldUri, oldVal) => {return (newRememberedFolderUrisItem.AddedTime > oldVal.AddedTime) ? newRememberedFolderUrisItem : oldVal;});
                            }

                            filesQuery = FilterByDlnaDataType(filesQuery, dlnaDataType);
                            // searchQuery runs a second time, now with the type-filtered query, to
                            // build the returned items.
                            return searchQuery(mediaLibrary, filesQuery);
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                        containerChanged = changed;
                    }
                }
            }
            else
            {
                // Not a folder: one file, slideshow or temporary item, added only when found.
                // containerChanged stays false.
                var oneFile = GetFileByUri(uri);
                if (oneFile != null) { queryList.Add(oneFile); }
            }

            return queryList;
        }

        /// <summary>
        /// One check of the browsed folders from the root, which reports the folders it finds
        /// changed. One check runs at a time: a check asked for while another runs returns at once.
        /// </summary>
        private void CheckForFolderUpdates()
        {
            // lockInt guards isCheckingForUpdates; a caller that finds it taken leaves the check to
            // the one that holds it.
            if (Interlocked.CompareExchange(ref lockInt, 1, 0) != 0) { return; }
            // The flag is tested and set while lockInt is held, so two callers cannot both pass.
            // lockInt is released before the long walk, so later callers return quickly on the
            // flag.
            try
            {
                if (isCheckingForUpdates) { return; }
                isCheckingForUpdates = true;
            }
            finally
            {
                Interlocked.Exchange(ref lockInt, 0);
            }
            try
            {
                // Every folder found changed anywhere in the walk is collected here and reported
                // in a single event.
                var updatedUris = new HashSet<Uri>();
                // The root gets no parent data, so the walk begins with the root's own query.
                CheckForFolderUpdates(UPnPUris.Root, null, DateTime.UtcNow, updatedUris);
                if (updatedUris.Count > 0)
                {
                    ContainerChangedEventHandler?.Invoke(this, new ContainerChangedEventArgs { ChangedUris = updatedUris });
                }
            }
            finally
            {
                // Cleared even if the walk throws, so later checks are not locked out.
                isCheckingForUpdates = false;
            }
        }

        /// <summary>
        /// Checks one folder against its snapshot, adds it to updatedUris when it differs, and
        /// recurses into its subfolders. groupedObjects carries data the parent already computed
        /// for this folder, timed by timeOfGroupedObjectsQuery. When it is null, the folder runs
        /// its own query after a pause of timeToWaitBetweenChecks. Folders with no snapshot are
        /// skipped, and folders browsed longer ago than MaximumTimeSinceLastBrowsingForUpdateCheck
        /// are not re-queried. A signalled stopCheckForUpdates ends the walk at the next test or
        /// pause.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode")]
        private void CheckForFolderUpdates(Uri baseUri, object groupedObjects, DateTime timeOfGroupedObjectsQuery, HashSet<Uri> updatedUris)
        {
            // A zero timeout only tests whether stop has been signalled.
            if (stopCheckForUpdates.Wait(TimeSpan.FromMilliseconds(0))) { return; }
            FuncFilesFilterQuery folderQuery = null;
            FuncSearch searchQuery = null;
            GroupFilesForSubfolder funcGrouping = null;
            if (GetIsFolderByUri(baseUri))
            {
                // A grouping function is used only without parent data. A grouped folder that
                // receives its parent's group goes on to its filter or search branch instead.
                if (groupedObjects == null && dictGroupFilesQuery.TryGetValue(baseUri, out funcGrouping))
                {
                    RememberedFolderUris rememberedFolderUris;
                    if (dictRememberedFolderUris.TryGetValue(baseUri, out rememberedFolderUris))
                    {
                        // Stale snapshot: this folder and everything below it are skipped.
                        if (DateTime.UtcNow - rememberedFolderUris.AddedTime > MaximumTimeSinceLastBrowsingForUpdateCheck) { return; }
                        // groupedObjects is always null here, so this always pauses
                        // timeToWaitBetweenChecks and returns if stop is signalled during the
                        // pause.
                        if (stopCheckForUpdates.Wait((groupedObjects == null) ? timeToWaitBetweenChecks : TimeSpan.FromMilliseconds(0))) { return; }
                        IEnumerable<Uri> groupedRememberedFolderUris = new List<Uri>();
                        var groupingQueryTime = DateTime.UtcNow;
                        // One grouping query at Background priority gives the contents of every
                        // subfolder at once, so the children receive their data and need no
                        // queries of their own.
                        var resultObject = LibraryAdapter.Invoke<object>(mediaLibrary =>
                        {
                            IQueryable<File> recursiveFileQuery = ExcludeMoviesAndTVShow(mediaLibrary);
                            recursiveFileQuery = FilterFilesDefault(recursiveFileQuery);
                            return funcGrouping(mediaLibrary, recursiveFileQuery);
                        }, System.Windows.Threading.DispatcherPriority.Background);
                        // The result takes one of two shapes: groups of file keys, which the
                        // file-filter branch accepts as IEnumerable<long>, or groups of key
                        // groups, which the subfolder-query branch accepts. Any other result
                        // leaves the subfolder list empty.
                        var resultingGroup = resultObject as IEnumerable<IGrouping<GroupKey, long>>;
                        var resultingSubGroup = resultObject as IEnumerable<IGrouping<GroupKey, IGrouping<GroupKey, long>>>;
                        if (resultingGroup != null)
                        {
                            // A child URI is the escaped key plus "/", the same form
                            // SetFilesFilterQueriesForFolders builds from a name. This is a lazy
                            // projection, evaluated again on each later use.
                            groupedRememberedFolderUris = resultingGroup.Select(grp => new Uri(baseUri, Uri.EscapeDataString(grp.Key.Key) + "/"));
                            foreach (var item in resultingGroup) { CheckForFolderUpdates(new Uri(baseUri, Uri.EscapeDataString(item.Key.Key) + "/"), item, groupingQueryTime, updatedUris); }
                        }
                        else if (resultingSubGroup != null)
                        {
                            groupedRememberedFolderUris = resultingSubGroup.Select(grp => new Uri(baseUri, Uri.EscapeDataString(grp.Key.Key) + "/"));
                            foreach (var item in resultingSubGroup) { CheckForFolderUpdates(new Uri(baseUri, Uri.EscapeDataString(item.Key.Key) + "/"), item, groupingQueryTime, updatedUris); }
                        }

                        // A snapshot without a URI list skips the subfolder comparison and the
                        // walk into vanished subfolders.
                        if (rememberedFolderUris.FolderUris != null)
                        {
                            // The set of subfolders differs from the snapshot: store the new set,
                            // timed at the grouping query, and report this folder.
                            if (rememberedFolderUris.FolderUris.Except(groupedRememberedFolderUris).Union(groupedRememberedFolderUris.Except(rememberedFolderUris.FolderUris)).Any())
                            {
                                var newRememberedFolderUris = new RememberedFolderUris {AddedTime = groupingQueryTime, FolderUris = groupedRememberedFolderUris.ToList()};
                                dictRememberedFolderUris.AddOrUpdate(baseUri, newRememberedFolderUris, (keyUri, oldVal) => { return (newRememberedFolderUris.AddedTime > oldVal.AddedTime) ? newRememberedFolderUris : oldVal; });
                                updatedUris.Add(baseUri);
                            }

                            // Subfolders missing from the new grouping receive no data, so each is
                            // checked on its own. A file-filter folder there runs its own query
                            // and can report that it is now empty.
                            var folderUrisWithoutFilesAnymore = rememberedFolderUris.FolderUris.Except(groupedRememberedFolderUris);
                            foreach (var folderUri in folderUrisWithoutFilesAnymore) { CheckForFolderUpdates(folderUri, null, groupingQueryTime, updatedUris); }
                        }
                    }
                }
                else if (folderUriFuncFilterQuery.TryGetValue(baseUri, out folderQuery))
                {
                    RememberedFilePKs rememberedFilePKs;
                    // Only a folder that has been browsed at least once has a snapshot to compare
                    // against.
                    if (dictRememberedFilePKs.TryGetValue(baseUri, out rememberedFilePKs))
                    {
                        if (DateTime.UtcNow - rememberedFilePKs.AddedTime > MaximumTimeSinceLastBrowsingForUpdateCheck) { return; }
                        // With parent data there is no query to run, so there is no pause.
                        if (stopCheckForUpdates.Wait((groupedObjects == null) ? timeToWaitBetweenChecks : TimeSpan.FromMilliseconds(0))) { return; }
                        // The data is either a parent's group of keys or the key list this method
                        // passes to itself below.
                        var resultingGroup = groupedObjects as IEnumerable<long>;
                        if (resultingGroup != null)
                        {
                            var recursiveFilePksInFolder = resultingGroup.AsEnumerable();
                            // Same symmetric difference as in a browse, e.g. snapshot {5,6} and
                            // keys {6,7} differ by 5 and 7, so the folder is reported.
                            if (recursiveFilePksInFolder.Except(rememberedFilePKs.FilePKs).Union(rememberedFilePKs.FilePKs.Except(recursiveFilePksInFolder)).Any())
                            {
                                // Timed at when the keys were queried, not now, so AddOrUpdate
                                // keeps a browse snapshot made after that query.
                                var newRememberedFilePKs = new RememberedFilePKs { AddedTime = timeOfGroupedObjectsQuery, FilePKs = recursiveFilePksInFolder.ToList() };
                                dictRememberedFilePKs.AddOrUpdate(baseUri, newRememberedFilePKs, (keyUri, oldVal) => { return (newRememberedFilePKs.AddedTime > oldVal.AddedTime) ? newRememberedFilePKs : oldVal; });
                                updatedUris.Add(baseUri);
                            }
                        }
                        else
                        {
                            // No parent data: run the folder's own filter on the same source a
                            // browse uses, then recurse with the key list so the comparison above
                            // does the work. The recursion happens inside Invoke.
                            LibraryAdapter.Invoke(mediaLibrary =>
                            {
                                IQueryable<File> filesQuery = (UPnPUris.Movies.IsBaseOf(baseUri) || UPnPUris.TVShows.IsBaseOf(baseUri)) ? null : FilterFilesDefault(ExcludeMoviesAndTVShow(mediaLibrary));
                                filesQuery = folderQuery(mediaLibrary, filesQuery);
                                CheckForFolderUpdates(baseUri, filesQuery.Select(f => f.PKFile).ToList(), DateTime.UtcNow, updatedUris);
                            }, System.Windows.Threading.DispatcherPriority.Background);
                        }
                    }
                }
                else if (folderUriFuncSearchDic.TryGetValue(baseUri, out searchQuery))
                {
                    // Subfolder-query folder: its snapshot is the list of child URIs.
                    RememberedFolderUris rememberedFolderUris;
                    if (dictRememberedFolderUris.TryGetValue(baseUri, out rememberedFolderUris))
                    {
                        // Staleness is checked only before the query below, not before this pause.
                        if (stopCheckForUpdates.Wait((groupedObjects == null) ? timeToWaitBetweenChecks : TimeSpan.FromMilliseconds(0))) { return; }
                        // Set when a grouping parent passes one of its sub-groups, whose inner
                        // keys name this folder's children.
                        var resultingGroup = groupedObjects as IGrouping<GroupKey, IGrouping<GroupKey, long>>;
                        if (resultingGroup != null)
                        {
                            IEnumerable<Uri> groupedRememberedFolderUris = resultingGroup.Select(grp => new Uri(baseUri, Uri.EscapeDataString(grp.Key.Key) + "/"));
                            if (rememberedFolderUris.FolderUris.Except(groupedRememberedFolderUris).Union(groupedRememberedFolderUris.Except(rememberedFolderUris.FolderUris)).Any())
                            {
                                var newRememberedFolderUris = new RememberedFolderUris { AddedTime = timeOfGroupedObjectsQuery, FolderUris = groupedRememberedFolderUris.ToList() };
                                dictRememberedFolderUris.AddOrUpdate(baseUri, newRememberedFolderUris, (keyUri, oldVal) => { return (newRememberedFolderUris.AddedTime > oldVal.AddedTime) ? newRememberedFolderUris : oldVal; });
                                updatedUris.Add(baseUri);
                            }
                            // Each child receives its inner IGrouping<GroupKey, long>, an
                            // IEnumerable<long> as the file-filter branch casts groupedObjects to.
                            foreach (var item in resultingGroup.Select(grp => new { Uri = new Uri(baseUri, Uri.EscapeDataString(grp.Key.Key) + "/"), Group = grp })) { CheckForFolderUpdates(item.Uri, item.Group, timeOfGroupedObjectsQuery, updatedUris); }
                        }
                        else
                        {
                            // No parent data: query only while the snapshot is fresh; a stale one
                            // leaves this list empty.
                            IEnumerable<Uri> groupedRememberedFolderUris = new List<Uri>();
                            if (DateTime.UtcNow - rememberedFolderUris.AddedTime <= MaximumTimeSinceLastBrowsingForUpdateCheck)
                            {
                                // The time is taken before the query runs, so a browse that
                                // finishes during the query keeps its later snapshot in
                                // AddOrUpdate.
                                var newRememberedFolderUrisAddedTime = DateTime.UtcNow;
                                groupedRememberedFolderUris = LibraryAdapter.Invoke<List<Uri>>(mediaLibrary =>
                                {
                                    IQueryable<File> recursiveFileQuery = ExcludeMoviesAndTVShow(mediaLibrary);
                                    recursiveFileQuery = FilterFilesDefault(recursiveFileQuery);
                                    // The same source as a browse of this folder, without the
                                    // dlnaDataType filter, so the URIs compare with the browse
                                    // snapshot.
                                    return searchQuery(mediaLibrary, recursiveFileQuery).Select(item => item.VirtualUri).ToList();
                                }, System.Windows.Threading.DispatcherPriority.Background);
                                if (rememberedFolderUris.FolderUris.Except(groupedRememberedFolderUris).Union(groupedRememberedFolderUris.Except(rememberedFolderUris.FolderUris)).Any())
                                {
                                    var newRememberedFolderUris = new RememberedFolderUris {AddedTime = newRememberedFolderUrisAddedTime, FolderUris = groupedRememberedFolderUris.ToList()};
                                    dictRememberedFolderUris.AddOrUpdate(baseUri, newRememberedFolderUris, (oldUri, val) =>{return (newRememberedFolderUris.AddedTime > val.AddedTime) ? newRememberedFolderUris : val;});
                                    updatedUris.Add(baseUri);
                                }
                            }

                            // Children from both the new list and the remembered list are checked
                            // without parent data, so removed children can report themselves. With
                            // a stale snapshot, only the remembered children are walked.
                            foreach (var item in groupedRememberedFolderUris.Union(rememberedFolderUris.FolderUris)) { CheckForFolderUpdates(item, null, DateTime.UtcNow, updatedUris); }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A URI is a folder when a file filter or a subfolder query is registered for it. Files,
        /// slideshows, temporary items and URIs not known (yet) are not.
        /// </summary>
        private bool GetIsFolderByUri(Uri uri)
        {
            return folderUriFuncFilterQuery.ContainsKey(uri) || folderUriFuncSearchDic.ContainsKey(uri);
        }

        /// <summary>
        /// Reads a URI made by AddTemporaryItem, GetVirtualUriForSlideShowId or
        /// GetVirtualUriForFileId back: the last segment is the number of the item and the rest is
        /// its folder. A slideshow is looked up among those the slideshow folder lists, and a
        /// number not found gives null.
        /// </summary>
        private UPnPData GetFileByUri(Uri uri)
        {
            var folderUri = new Uri(uri, "./");
            long itemId;
            // NumberStyles.None accepts digits only. A folder URI, whose last segment ends in "/",
            // a sign, spaces, or a value too large for long all give null.
            if (!long.TryParse(uri.Segments.Last(), NumberStyles.None, CultureInfo.InvariantCulture, out itemId)) { return null; }

            if (folderUri == UPnPUris.TemporaryItems)
            {
                // dictTemporaryItems is read under lockTemporaryItems and keyed by the full URI,
                // not by the number.
                lock (lockTemporaryItems)
                {
                    TemporaryItem temporaryItem;
                    return dictTemporaryItems.TryGetValue(uri, out temporaryItem) ? temporaryItem.data : null;
                }
            }

            if (folderUri == UPnPUris.Slideshows)
            {
                // Slideshows are listed again and matched on the whole URI, in the form
                // GetVirtualUriForSlideShowId builds.
                return LibraryAdapter.Invoke(mediaLibrary => GetSlideshows(mediaLibrary, UPnPUris.Slideshows).FirstOrDefault(data => data.VirtualUri == uri), System.Windows.Threading.DispatcherPriority.Normal);
            }

            // The same video type as a browse of the folder would give the file.
            var videoType = DLNAStreamHelper.VideoType.Video;
            // Apart from choosing the video type, the folder part does not narrow the lookup; the
            // file is found by its key alone.
            if (UPnPUris.Movies.IsBaseOf(uri)) { videoType = DLNAStreamHelper.VideoType.Movies; }
            else if (UPnPUris.TVShows.IsBaseOf(uri)) { videoType = DLNAStreamHelper.VideoType.TVShows; }

            // The file passes the same filters as a browse of its folder: no hidden file, and none
            // of a kind that is not shared.
            return LibraryAdapter.Invoke(mediaLibrary =>
            {
                // AsEnumerable moves to in-memory work before UPnPFileItem is built. An unknown
                // key, or one removed by the default filters, gives null.
                return FilterFilesDefault(mediaLibrary.Entities.File).Where(f => f.PKFile == itemId).AsEnumerable().Select(f => new UPnPData(new UPnPFileItem(f, LibraryAdapter, videoType), uri)).FirstOrDefault();
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// The URI of a file inside a folder is the folder URI, which ends in "/", plus the key of
        /// the file, e.g. "nmh:///Photos/Marked/42".
        /// </summary>
        private VirtualUri GetVirtualUriForFileId(Uri folderUri, long fileId)
        {
            return new VirtualUri(folderUri, fileId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Same form as file URIs, with a slideshow number after the slideshows folder.
        /// GetFileByUri finds the slideshow by comparing whole URIs.
        /// </summary>
        private VirtualUri GetVirtualUriForSlideShowId(Uri slideShowsUri, long slideShowId)
        {
            return new VirtualUri(slideShowsUri, slideShowId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Adapter for filters that need only the file source; the library argument is ignored.
        /// </summary>
        private void SetFilesFilterQuery(Uri rootUri, Func<IQueryable<File>, IQueryable<File>> func) { SetFilesFilterQuery(rootUri, (mediaLibrary1, source1) => { return func(source1); }); }
        /// <summary>
        /// Registering makes rootUri a folder for GetIsFolderByUri and for browsing. A later
        /// registration for the same URI replaces the earlier one.
        /// </summary>
        private void SetFilesFilterQuery(Uri rootUri, FuncFilesFilterQuery func) { folderUriFuncFilterQuery[rootUri] = func; }
        
        /// <summary>
        /// Adapter for name filters that need only the source and the name; the library argument is
        /// ignored.
        /// </summary>
        private List<UPnPData> SetFilesFilterQueriesForFolders(Uri rootUri, IEnumerable<string> names, string upnpMediaClass, Func<IQueryable<File>, string, IQueryable<File>> func)
        {
            return SetFilesFilterQueriesForFolders(rootUri, names, upnpMediaClass, (mediaLibrary1, source1, name1) => { return func(source1, name1); });
            
        }

        private List<UPnPData> SetFilesFilterQueriesForFolders(Uri rootUri, IEnumerable<string> names, string upnpMediaClass, Func<MediaLibrary, IQueryable<File>, string, IQueryable<File>> func)
        {
            var newVirtualFolders = new List<UPnPData>();
            foreach (var name in names)
            {
                // Copied per iteration, so each registered lambda captures its own name.
                var folderName = name;
                if (!string.IsNullOrEmpty(folderName))
                {
                    var uri = new Uri(rootUri, Uri.EscapeDataString(folderName) + "/");
                    var virtualFolder = new UPnPData(new UPnPVirtualFolderItem(uri, folderName, upnpMediaClass), uri);
                    newVirtualFolders.Add(virtualFolder);
                    SetFilesFilterQuery(uri, (mediaLibrary1, source1) => {return func(mediaLibrary1, source1, folderName);});
                }
                else
                {
                    // A null or empty name is reported through Trace.Fail and skipped, so it gets
                    // no folder and no filter.
                    Trace.Fail("Null or Empty string are not allowed for folder names");
                }
            }
            return newVirtualFolders;
        }
        /// <summary>
        /// Adapter for subfolder queries that need only the library; the file source is ignored.
        /// </summary>
        private void SetSubFolderQuery(Uri virtualUri, Func<MediaLibrary, List<UPnPData>> func) { SetSubFolderQuery(virtualUri, (mediaLibrary1, source1) => { return func(mediaLibrary1); }); }
        /// <summary>
        /// Adapter for subfolder queries that need only the file source; the library is ignored.
        /// </summary>
        private void SetSubFolderQuery(Uri virtualUri, Func<IQueryable<File>, List<UPnPData>> func) { SetSubFolderQuery(virtualUri, (mediaLibrary1, source1) => { return func(source1); }); }
        /// <summary>
        /// Registering makes the URI a folder. If a file filter is also registered for the same
        /// URI, browsing uses the filter first.
        /// </summary>
        private void SetSubFolderQuery(Uri virtualUri, FuncSearch func) { folderUriFuncSearchDic[virtualUri] = func; }

        #endregion
    }
}
