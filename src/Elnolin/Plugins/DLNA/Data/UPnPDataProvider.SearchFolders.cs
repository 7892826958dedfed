/*
 * Builds the virtual folder tree that the DLNA provider exposes for TV shows and photos. It does
 * this by registering, per folder URI, its child URIs, subfolder queries that list child folders,
 * grouping queries that split files into child folders, and file filters that narrow a folder's
 * files. The registrations land in dictionaries shared with the rest of the partial class, which
 * later look them up by URI. VerifyGroups walks that tree recursively, checking that each grouping
 * result matches the matching filter or search result, and raises Trace.Fail on a mismatch.
 */
namespace Elnolin.Plugins.DLNA.Data
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Linq.Expressions;
	using Ellemex.Framework.MediaLibrary;

	public sealed partial class UPnPDataProvider : IDisposable
	{
		/// <summary>
		/// Declares seven children under TVShows, each backed by a subfolder query; only the Folder
		/// child also gets a grouping query.
		/// </summary>
		private void InitializeSearchFoldersTVShows()
		{
			this.SetSubFolders(
				UPnPUris.TVShows,
				new[]
				{
					UPnPUris.TVShows_AllTVShows,
					UPnPUris.TVShows_Marked,
					UPnPUris.TVShows_RecentlyViewed,
					UPnPUris.TVShows_RecentlyAdded,
					UPnPUris.TVShows_LatelyReleased,
					UPnPUris.TVShows_Watchlist,
					UPnPUris.TVShows_Folder
				},
				false);

			// All TV shows and Marked differ only in the boolean passed to GetTVShowsFolder.
			this.SetSubFolderQuery(UPnPUris.TVShows_AllTVShows, (mediaLibrary, source) =>
			{
				return GetTVShowsFolder(mediaLibrary, source, false);
			});

			this.SetSubFolderQuery(UPnPUris.TVShows_Marked, (mediaLibrary, source) =>
			{
				return GetTVShowsFolder(mediaLibrary, source, true);
			});

			// The three recency folders share DefaultRecentlyCount and differ in RecentlyType;
			// LatelyReleased alone uses DefaultRecentlyReleaseDays instead of DefaultRecentlyDays.
			this.SetSubFolderQuery(UPnPUris.TVShows_RecentlyAdded, (mediaLibrary, source) =>
			{
				return GetTVShowsFoldersByRecentlyType(mediaLibrary, source, RecentlyType.Added, DefaultRecentlyDays, DefaultRecentlyCount);
			});

			this.SetSubFolderQuery(UPnPUris.TVShows_RecentlyViewed, (mediaLibrary, source) =>
			{
				return GetTVShowsFoldersByRecentlyType(mediaLibrary, source, RecentlyType.Played, DefaultRecentlyDays, DefaultRecentlyCount);
			});

			this.SetSubFolderQuery(UPnPUris.TVShows_LatelyReleased, (mediaLibrary, source) =>
			{
				return GetTVShowsFoldersByRecentlyType(mediaLibrary, source, RecentlyType.LatelyReleased, DefaultRecentlyReleaseDays, DefaultRecentlyCount);
			});

			this.SetSubFolderQuery(UPnPUris.TVShows_Watchlist, (mediaLibrary, source) =>
			{
				return GetTVShowWatchlistFolders(mediaLibrary, source);
			});

			this.SetSubFolderQuery(UPnPUris.TVShows_Folder, (mediaLibrary, source) =>
			{
				return GetTVShowParentFolders(mediaLibrary, source, UPnPUris.TVShows_Folder, MediaSupportType.TVShows);
			});

			// Folder is keyed by the same URI in both the subfolder and the grouping registry, so
			// the child URIs built from the grouping keys must equal those the subfolder query
			// returns, which is what VerifyGroups compares.
			this.SetGroupingQuery(UPnPUris.TVShows_Folder, (mediaLibrary, source) =>
			{
				return GroupTVShowFilesByParentFolder(mediaLibrary, source, MediaSupportType.TVShows);
			});
		}

		/// <summary>
		/// Declares twelve photo children. Some get subfolder plus grouping queries, others only a
		/// file filter, and Rated gets its own star children.
		/// </summary>
		private void InitializeSearchFoldersPhotos()
		{
			this.SetSubFolders(
				UPnPUris.Photos,
				new[]
				{
					UPnPUris.Photos_Timeline,
					UPnPUris.Photos_Face,
					UPnPUris.Photos_AITags,
					UPnPUris.Photos_Place,
					UPnPUris.Photos_Marked,
					UPnPUris.Photos_Rated,
					UPnPUris.Photos_RecentlyAdded,
					UPnPUris.Photos_RecentlyModified,
					UPnPUris.Photos_SmartAlbum,
					UPnPUris.Photos_Album,
					UPnPUris.Photos_PersonGroup,
					UPnPUris.Photos_Folder
				},
				false);

			// Only Timeline is registered as a search-query subfolder URI of Photos, stored as a
			// fixed list.
			this.SetSearchQuerySubFolderUris(UPnPUris.Photos, new[] { UPnPUris.Photos_Timeline });

			// Rated is the only parent here registered with true as the third SetSubFolders
			// argument; its five children are plain file filters.
			this.SetSubFolders(
				UPnPUris.Photos_Rated,
				new[]
				{
					UPnPUris.Photos_Rated_1Star,
					UPnPUris.Photos_Rated_2Star,
					UPnPUris.Photos_Rated_3Star,
					UPnPUris.Photos_Rated_4Star,
					UPnPUris.Photos_Rated_5Star
				},
				true);

			// These lambdas take only source, only mediaLibrary, or both, so they go to different
			// SetSubFolderQuery and SetGroupingQuery overloads.
			this.SetSubFolderQuery(UPnPUris.Photos_Timeline, source =>
			{
				return this.GetTimelineFolders(source, MediaSupportType.Photo, UPnPUris.Photos_Timeline);
			});

			this.SetGroupingQuery(UPnPUris.Photos_Timeline, source =>
			{
				return this.GroupFilesByYearAndMonth(source, MediaSupportType.Photo);
			});

			this.SetSubFolderQuery(UPnPUris.Photos_Face, (mediaLibrary) =>
			{
				return this.GetFacesFolders(mediaLibrary, UPnPUris.Photos_Face);
			});
			// Face and PersonGroup register an existing method group directly instead of wrapping
			// it in a lambda.
			this.SetGroupingQuery(UPnPUris.Photos_Face, this.GroupFilesByFace);

			this.SetSubFolderQuery(UPnPUris.Photos_AITags, (mediaLibrary) =>
			{
				return this.GetAITagsFolders(mediaLibrary, UPnPUris.Photos_AITags, MediaSupportType.Photo);
			});
			this.SetGroupingQuery(UPnPUris.Photos_AITags, (mediaLibrary,source) =>
			{
				return this.GroupFilesByAITags(mediaLibrary, source, MediaSupportType.Photo);
			});

			this.SetSubFolderQuery(UPnPUris.Photos_Place, (mediaLibrary) =>
			{
				return this.GetPlacesFolders(mediaLibrary, UPnPUris.Photos_Place, MediaSupportType.Photo);
			});
			this.SetGroupingQuery(UPnPUris.Photos_Place, (mediaLibrary, source) =>
			{
				return this.GroupFilesByPlace(mediaLibrary, source, MediaSupportType.Photo);
			});

			// File filters narrow a file query rather than producing child folders. VerifyGroups
			// applies them to the default file query and compares the result with a folder's
			// grouped file keys.
			this.SetFilesFilterQuery(UPnPUris.Photos_Marked, (mediaLibrary, source) =>
			{
				return this.FilterFilesByMarked(mediaLibrary, source, MediaSupportType.Photo);
			});

			// Each star folder passes its own star count, 1 to 5, with the same false flag.
			this.SetFilesFilterQuery(UPnPUris.Photos_Rated_1Star, source =>
			{
				return this.FilterFilesByRatedStar(source, MediaSupportType.Photo, 1, false);
			});

			this.SetFilesFilterQuery(UPnPUris.Photos_Rated_2Star, source =>
			{
				return this.FilterFilesByRatedStar(source, MediaSupportType.Photo, 2, false);
			});

			this.SetFilesFilterQuery(UPnPUris.Photos_Rated_3Star, source =>
			{
				return this.FilterFilesByRatedStar(source, MediaSupportType.Photo, 3, false);
			});

			this.SetFilesFilterQuery(UPnPUris.Photos_Rated_4Star, source =>
			{
				return this.FilterFilesByRatedStar(source, MediaSupportType.Photo, 4, false);
			});

			this.SetFilesFilterQuery(UPnPUris.Photos_Rated_5Star, source =>
			{
				return this.FilterFilesByRatedStar(source, MediaSupportType.Photo, 5, false);
			});

			this.SetFilesFilterQuery(UPnPUris.Photos_RecentlyAdded, (mediaLibrary, source) =>
			{
				return this.FilterFilesByRecently(mediaLibrary, source, MediaSupportType.Photo, RecentlyType.Added, DefaultRecentlyDays, DefaultRecentlyCount);
			});

			// RecentlyModified uses the same day and count limits as RecentlyAdded and differs
			// only in RecentlyType.Modified.
			this.SetFilesFilterQuery(UPnPUris.Photos_RecentlyModified, (mediaLibrary, source) =>
			{
				return this.FilterFilesByRecently(mediaLibrary, source, MediaSupportType.Photo, RecentlyType.Modified, DefaultRecentlyDays, DefaultRecentlyCount);
			});

			this.SetSubFolderQuery(UPnPUris.Photos_SmartAlbum, (mediaLibrary) =>
			{
				return this.GetSmartAlbumFolders(mediaLibrary, MediaSupportType.Photo, UPnPUris.Photos_SmartAlbum);
			});

			this.SetSubFolderQuery(UPnPUris.Photos_Album, (mediaLibrary, source) =>
			{
				return this.GetAlbumFolders(mediaLibrary, source, AlbumType.VideoPhotoAlbum, UPnPUris.Photos_Album, MediaSupportType.Photo);
			});
			this.SetGroupingQuery(UPnPUris.Photos_Album, (mediaLibrary, source) =>
			{
				return this.GroupFilesByAlbum(mediaLibrary, source, MediaSupportType.Photo);
			});

			this.SetSubFolderQuery(UPnPUris.Photos_PersonGroup, (mediaLibrary, source) =>
			{
				return this.GetPersonGroupFolders(mediaLibrary, source, UPnPUris.Photos_PersonGroup);
			});
			this.SetGroupingQuery(UPnPUris.Photos_PersonGroup, this.GroupFilesByPersonGroup);

			this.SetSubFolderQuery(UPnPUris.Photos_Folder, (mediaLibrary, source) =>
			{
				return this.GetParentFolders(mediaLibrary, source, UPnPUris.Photos_Folder, MediaSupportType.Photo);
			});
			this.SetGroupingQuery(UPnPUris.Photos_Folder, (mediaLibrary, source) =>
			{
				return this.GroupFilesByParentFolder(mediaLibrary, source, MediaSupportType.Photo);
			});
		}

		/// <summary>
		/// Recursively checks that groupedObjects for baseUri agrees with the filter or search
		/// query registered for that URI. A filter entry takes precedence over a search entry; URIs
		/// that are not folders are skipped.
		/// </summary>
		[SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		private void VerifyGroups(MediaLibrary mediaLibrary, Uri baseUri, object groupedObjects)
		{
			if (this.GetIsFolderByUri(baseUri))
			{
				FuncFilesFilterQuery filesFilterQuery = null;
				FuncSearch searchQuery = null;

				if (this.folderUriFuncFilterQuery.TryGetValue(baseUri, out filesFilterQuery))
				{
					// When groupedObjects is not a flat grouping of file keys, the cast yields
					// null and no check is made.
					IGrouping<GroupKey, long> groupFiles = groupedObjects as IGrouping<GroupKey, long>;
					if (groupFiles != null)
					{
						// Rebuilds the same baseline the groupings start from: movies and TV shows
						// excluded, default filtering, media support type, then this folder's
						// filter.
						IEnumerable<long> files = groupFiles.AsEnumerable();
						var filterLinq = this.ExcludeMoviesAndTVShow(mediaLibrary);
						filterLinq = this.FilterFilesDefault(filterLinq);
						filterLinq = this.FilterByMediaSupportType(filterLinq, this.MediaSupport);
						filterLinq = filesFilterQuery(mediaLibrary, filterLinq);
						IEnumerable<long> filterFiles = filterLinq.Select(f => f.PKFile);

						// Symmetric difference of file keys, treated as sets. Filter {1,2,3}
						// against group {2,3,4} leaves {1} and {4}, so the check fails; equal sets
						// pass whatever their order or duplicates.
						if ((filterFiles.Except(files)).Union(files.Except(filterFiles)).Any())
						{
							System.Diagnostics.Trace.Fail("Grouping does not match the files filter");
							return;
						}
					}
				}
				else if (this.folderUriFuncSearchDic.TryGetValue(baseUri, out searchQuery))
				{
					// subFolderGrouping stays null when this URI has no grouping function of its
					// own.
					GroupFilesForSubfolder subFolderGrouping = null;
					this.dictGroupFilesQuery.TryGetValue(baseUri, out subFolderGrouping);

					IGrouping<GroupKey, IGrouping<GroupKey, long>> groupedSubFolders = groupedObjects as IGrouping<GroupKey, IGrouping<GroupKey, long>>;
					// A folder that already received a nested grouping from its parent must not
					// also define its own grouping function.
					if ((groupedSubFolders != null) && (subFolderGrouping != null))
					{
						System.Diagnostics.Trace.Fail("There is a grouping function defined for a subfolder within a grouping");
					}

					if ((groupedSubFolders == null) && (subFolderGrouping != null))
					{
						System.Linq.IQueryable<Ellemex.Framework.MediaLibrary.File> filterLinq = this.ExcludeMoviesAndTVShow(mediaLibrary);
						filterLinq = this.FilterFilesDefault(filterLinq);
						filterLinq = this.FilterByMediaSupportType(filterLinq, this.MediaSupport);
						object groupFilesObject = subFolderGrouping(mediaLibrary, filterLinq);
						List<Uri> searchUris = searchQuery(mediaLibrary, filterLinq).Select(data => data.VirtualUri).ToList();

						// The grouping result may be nested or flat. The nested shape is tested
						// first, and an object matching neither is not checked further.
						IEnumerable<IGrouping<GroupKey, long>> subGroupFiles = groupFilesObject as IEnumerable<IGrouping<GroupKey, long>>;
						var subGroupedSubFolders = groupFilesObject as IEnumerable<IGrouping<GroupKey, IGrouping<GroupKey, long>>>;

						if (subGroupedSubFolders != null)
						{
							// Child URIs come from each escaped key plus a trailing slash,
							// resolved against baseUri. Key "2020" under ".../Timeline/" gives
							// ".../Timeline/2020/". Without the slash on baseUri, its last segment
							// would be replaced instead of extended.
							var subSearchUris = subGroupedSubFolders.Select(item => new Uri(baseUri, Uri.EscapeDataString(item.Key.Key) + "/"));
							if (searchUris.Except(subSearchUris).Union(subSearchUris.Except(searchUris)).Any())
							{
								System.Diagnostics.Trace.Fail("Grouping does not match the folders filter");
							}

							foreach (var fileByGroupKey in subGroupedSubFolders)
							{
								// Each child group is passed down so the child URI is checked
								// against its own filter or search query.
								VerifyGroups(mediaLibrary, new Uri(baseUri, Uri.EscapeDataString(fileByGroupKey.Key.Key) + "/"), fileByGroupKey);
							}
						}
						else if (subGroupFiles != null)
						{
							IEnumerable<Uri> subSearchUris = subGroupFiles.Select(item => new Uri(baseUri, Uri.EscapeDataString(item.Key.Key) + "/"));
							if (searchUris.Except(subSearchUris).Union(subSearchUris.Except(searchUris)).Any())
							{
								System.Diagnostics.Trace.Fail("Grouping does not match the folders filter");
							}

							foreach (var fileByGroupKey in subGroupFiles)
							{
								VerifyGroups(mediaLibrary, new Uri(baseUri, Uri.EscapeDataString(fileByGroupKey.Key.Key) + "/"), fileByGroupKey);
							}
						}
					}
					else
					{
						// Reached when a nested grouping came from the parent or when no grouping
						// function exists. Only the search result is then computed.
						System.Linq.IQueryable<Ellemex.Framework.MediaLibrary.File> filterLinq = this.ExcludeMoviesAndTVShow(mediaLibrary);
						filterLinq = this.FilterFilesDefault(filterLinq);
						filterLinq = this.FilterByMediaSupportType(filterLinq, this.MediaSupport);
						List<Uri> searchUris = searchQuery(mediaLibrary, filterLinq).Select(data => data.VirtualUri).ToList();

						if (groupedSubFolders != null)
						{
							IEnumerable<Uri> subSearchUris = groupedSubFolders.Select(item => new Uri(baseUri, Uri.EscapeDataString(item.Key.Key) + "/"));
							if (searchUris.Except(subSearchUris).Union(subSearchUris.Except(searchUris)).Any())
							{
								System.Diagnostics.Trace.Fail("Grouping does not match the folders filter");
							}

							foreach (var fileByGroupKey in groupedSubFolders)
							{
								VerifyGroups(mediaLibrary, new Uri(baseUri, Uri.EscapeDataString(fileByGroupKey.Key.Key) + "/"), fileByGroupKey);
							}
						}
						else
						{
							// With no groups to compare, each searched child is checked through
							// its own registrations only, since a null groupedObjects makes every
							// cast below fail.
							foreach (var searchUri in searchUris)
							{
								VerifyGroups(mediaLibrary, searchUri, null);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Uses the same escaped-name-plus-slash scheme as VerifyGroups, so the URIs match the ones
		/// it builds from grouping keys.
		/// </summary>
		private IEnumerable<Uri> GetSubFolderSearchUris(Uri parentUri, IEnumerable<string> subfolders)
		{
			return subfolders.Select(f => new Uri(parentUri, Uri.EscapeDataString(f) + "/"));
		}

		private void SetSearchQuerySubFolderUris(Uri parentUri, FuncGetUris func)
		{
			this.dictSubFolderSearchUris[parentUri] = func;
		}

		/// <summary>
		/// ToList enumerates searchUris once, so the stored function returns the same list on every
		/// call instead of re-running the caller's sequence.
		/// </summary>
		private void SetSearchQuerySubFolderUris(Uri parentUri, IEnumerable<Uri> searchUris)
		{
			List<Uri> uris = searchUris.ToList();

			SetSearchQuerySubFolderUris(parentUri, () => { return uris; });
		}

		private IQueryable<File> FilterFilesDefault(IQueryable<File> files)
		{
			// Keeps only files whose IsHidden is set and false, and whose StateInternal is set
			// with bit 64 clear; files with null values in either field are dropped.
			return this.FilterByMediaSupportType(files, this.MediaSupport).Where(f => f.IsHidden.HasValue && !(bool)f.IsHidden).Where(f => f.StateInternal.HasValue && ((f.StateInternal.Value & 64) == 0));
		}
	}
}
