/*
 * Builds the folder-level UPnP containers for a media browse, one container per distinct tag that
 * LastFolderSection derives from a drive name joined with a folder name. Each Get method filters
 * files by media support type, collects their folder keys, joins those folders to drives with a
 * non-empty DriveName, and turns the resulting tags into an ordered, deduplicated sequence. That
 * sequence first goes to SetSearchQuerySubFolderUris and then to SetFilesFilterQueriesForFolders,
 * together with a callback that filters files for one tag. The Group methods apply the same drive
 * and tag rules to individual file keys.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using Ellemex.Framework.MediaLibrary;

#endregion

namespace Elnolin.Plugins.DLNA.Data
{
	#region class UPnPDataProvider

	// Helpers to query the pictures, music, video, folders from media library
    public sealed partial class UPnPDataProvider : IDisposable
	{
		#region provider helpers

		/// <summary>
		/// Works on whatever file set the caller passes in; the movie and TV show variants below
		/// differ only in the file set they start from and in the per-tag filter callback they
		/// supply.
		/// </summary>
		List<UPnPData> GetParentFolders(MediaLibrary mediaLibrary, IQueryable<File> source, Uri parentFolderUri, MediaSupportType mediaSupportType)
		{
			// This remains an IQueryable and is not run here; it is composed into the folder query
			// below through Contains.
			IQueryable<long> folderPKs = FilterByMediaSupportType(source, mediaSupportType).Select(f => f.FKFolder).Distinct();

			// Folders on a drive whose DriveName is null or empty produce no row, so they never
			// get a container; GroupFilesByParentFolder drops them in the same way.
			var folders = from folder in mediaLibrary.Entities.Folder where folderPKs.Contains(folder.PKFolder) from drive in mediaLibrary.Entities.Drive where drive.PKDrive == folder.FKDrive && drive.DriveName != null && drive.DriveName.Length > 0 select new { Drive = drive, Folder = folder };
			// ToList runs the database query, and LastFolderSection is then applied in memory.
			// Distinct comes after that mapping, so two different folders that yield the same tag
			// become a single container. The result is deferred and is recomputed each time it is
			// enumerated.
			IOrderedEnumerable<string> distinctFolderTags = folders.ToList().Select(item => LastFolderSection(item.Drive.DriveName + item.Folder.FolderName)).Distinct().OrderBy(lfs => lfs);
			// Standard UPnP ContentDirectory class for a generic container.
			var itemClass = "object.container";

			// The sub-folder search URIs are built from the same tag sequence that is passed to
			// the entry builder below.
			SetSearchQuerySubFolderUris(parentFolderUri, GetSubFolderSearchUris(parentFolderUri, distinctFolderTags));

			// The callback captures mediaSupportType and is given the library, a file source and
			// one tag when a folder's files are requested.
			return SetFilesFilterQueriesForFolders(parentFolderUri, distinctFolderTags, itemClass, (mediaLibrary1, source1, folderTag1) =>
			{
				return FilterFilesByParentFolder(mediaLibrary1, source1, folderTag1, mediaSupportType);
			});
		}
		

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "source")]
		List<UPnPData> GetMovieParentFolders(MediaLibrary mediaLibrary, IQueryable<File> source, Uri parentFolderUri, MediaSupportType mediaSupportType)
		{
			// The file set comes from GetMovies with a null second argument, not from source.
			IQueryable<File> movies = GetMovies(mediaLibrary, null);
			IQueryable<long> folderPKs = FilterByMediaSupportType(movies, mediaSupportType).Select(f => f.FKFolder).Distinct();

			var folders = from folder in mediaLibrary.Entities.Folder where folderPKs.Contains(folder.PKFolder) from drive in mediaLibrary.Entities.Drive where drive.PKDrive == folder.FKDrive && drive.DriveName != null && drive.DriveName.Length > 0 select new { Drive = drive, Folder = folder };
			IOrderedEnumerable<string> distinctFolderTags = folders.ToList().Select(item => LastFolderSection(item.Drive.DriveName + item.Folder.FolderName)).Distinct().OrderBy(lfs => lfs);
			var itemClass = "object.container";

			SetSearchQuerySubFolderUris(parentFolderUri, GetSubFolderSearchUris(parentFolderUri, distinctFolderTags));

			return SetFilesFilterQueriesForFolders(parentFolderUri, distinctFolderTags, itemClass, (mediaLibrary1, source1, folderTag1) =>
			{
				return FilterMovieFilesByParentFolder(mediaLibrary1, source1, folderTag1, mediaSupportType);
			});
		}


		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "source")]
		List<UPnPData> GetTVShowParentFolders(MediaLibrary mediaLibrary, IQueryable<File> source, Uri parentFolderUri, MediaSupportType mediaSupportType)
		{
			// The file set comes from GetTVShows with a null second argument, not from source.
			IQueryable<File> tvShows = GetTVShows(mediaLibrary, null);
			IQueryable<long> folderPKs = FilterByMediaSupportType(tvShows, mediaSupportType).Select(f => f.FKFolder).Distinct();

			var folders = from folder in mediaLibrary.Entities.Folder where folderPKs.Contains(folder.PKFolder) from drive in mediaLibrary.Entities.Drive where drive.PKDrive == folder.FKDrive && drive.DriveName != null && drive.DriveName.Length > 0 select new { Drive = drive, Folder = folder };
			IOrderedEnumerable<string> distinctFolderTags = folders.ToList().Select(item => LastFolderSection(item.Drive.DriveName + item.Folder.FolderName)).Distinct().OrderBy(lfs => lfs);
			var itemClass = "object.container";

			SetSearchQuerySubFolderUris(parentFolderUri, GetSubFolderSearchUris(parentFolderUri, distinctFolderTags));

			return SetFilesFilterQueriesForFolders(parentFolderUri, distinctFolderTags, itemClass, (mediaLibrary1, source1, folderTag1) =>
			{
				return FilterTVShowsFilesByParentFolder(mediaLibrary1, source1, folderTag1, mediaSupportType);
			});
		}

		/// <summary>
		/// Groups the files of the given media support type by the last folder name, as
		/// FilterFilesByParentFolder matches them. Files on a drive without a name get no group.
		/// </summary>
		IEnumerable<IGrouping<GroupKey, long>> GroupFilesByParentFolder(MediaLibrary mediaLibrary, IQueryable<File> source, MediaSupportType mediaSupportType)
		{
			// Produces one row per file, joined to its folder and to that folder's drive; files on
			// drives whose name is null or empty drop out.
			var filesAndFolders = from f in FilterByMediaSupportType(source, mediaSupportType) from folder in mediaLibrary.Entities.Folder where folder.PKFolder == f.FKFolder from drive in mediaLibrary.Entities.Drive where drive.PKDrive == folder.FKDrive && drive.DriveName != null && drive.DriveName.Length > 0 select new { f.PKFile, drive.DriveName, folder.FolderName };
			// Grouping happens in memory after ToList, keyed by a GroupKey with a null SuperKey
			// and the file's tag; each group holds PKFile values.
			return filesAndFolders.ToList().GroupBy(item => new GroupKey { SuperKey = null, Key = LastFolderSection(item.DriveName + item.FolderName) }, item => item.PKFile);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "source")]
		IEnumerable<IGrouping<GroupKey, long>> GroupMovieFilesByParentFolder(MediaLibrary mediaLibrary, IQueryable<File> source, MediaSupportType mediaSupportType)
		{
			// The source argument is not used; as in GetMovieParentFolders the files are all movies.
			return GroupFilesByParentFolder(mediaLibrary, GetMovies(mediaLibrary, null), mediaSupportType);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "source")]
		IEnumerable<IGrouping<GroupKey, long>> GroupTVShowFilesByParentFolder(MediaLibrary mediaLibrary, IQueryable<File> source, MediaSupportType mediaSupportType)
		{
			// The source argument is not used; as in GetTVShowParentFolders the files are all TV shows.
			return GroupFilesByParentFolder(mediaLibrary, GetTVShows(mediaLibrary, null), mediaSupportType);
		}

		#endregion
	}

	#endregion
}
