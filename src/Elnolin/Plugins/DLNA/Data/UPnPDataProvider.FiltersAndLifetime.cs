/*
 * Builds the Entity Framework file queries that pick library files by media kind, by link to a
 * movie or TV show, and by the last section of their parent folder's path, and it runs this
 * class's lifetime. The constructor makes an idle timer, then subscribes to library change and
 * settings events. Each event either calls TriggerCheckForUpdates directly or recomputes
 * MediaSupport and calls it on a change. TriggerCheckForUpdates fires the timer once, and the
 * timer runs CheckForFolderUpdates. TriggerCheckForUpdates and Dispose share one lock and the
 * isDisposed flag, so no timer change can follow Dispose. A static constructor also fills two
 * lookups between month numbers 1 to 12 and month names.
 */
namespace Elnolin.Plugins.DLNA.Data
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Configuration;
    using System.Data.Entity.Core.Objects;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading;
    using Ellemex.Framework.MediaLibrary;
    using MediaKind = Ellemex.Framework.SmmContracts.MediaLibrary.MediaKind;

    public sealed partial class UPnPDataProvider : IDisposable
    {
        public event EventHandler<ContainerChangedEventArgs> ContainerChangedEventHandler;

        /// <summary>
        /// Both month maps are filled once, from the UI culture current when the type is first
        /// used, so a later change of UI culture leaves them as they are.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.DateTime.ToString(System.String,System.IFormatProvider)", Justification = "I need the translated UI name of the month, not the culture dependent formatting")]
        static UPnPDataProvider()
        {
            // dictMonthToString goes from number to name and dictStringToMonth from name back to
            // number; both hold keys 1 to 12 only.
            dictMonthToString = new Dictionary<int, string>();
            dictStringToMonth = new Dictionary<string, int>();
            for (int i = 1; i <= 12; i++)
            {
                // The month's name in the UI culture's own calendar, which need not hold year 1.
                string monthName = CultureInfo.CurrentUICulture.DateTimeFormat.GetMonthName(i);
                dictMonthToString.Add(i, monthName);
                dictStringToMonth.Add(monthName, i);
            }
        }

        /// <summary>
        /// A number outside 1 to 12 gives an empty string and 0 gives the same; a name not in the
        /// map gives month 1, so an unknown name is read as the first month rather than failing.
        /// </summary>
        private static string MonthToString(int n) { string v; return dictMonthToString.TryGetValue(n, out v) ? v : ""; }
        private static int StringToMonth(string s) { int v; return dictStringToMonth.TryGetValue(s, out v) ? v : 1; }

        #region filter by media type

        /// <summary>
        /// Keeps the files of the kinds set in mediaSupportType. Movies and TV shows are videos, so
        /// either flag keeps video files as Video does. None keeps no file.
        /// </summary>
        private IQueryable<File> FilterByMediaSupportType(IQueryable<File> source, MediaSupportType mediaSupportType)
        {
            // The three flags are worked out once, outside the query, so the predicate only tests
            // captured booleans against each file's MediaKind; for example Photo | Music keeps
            // picture and music files and drops every video.
            bool isPicture = (mediaSupportType & MediaSupportType.Photo) != 0;
            bool isVideo = (mediaSupportType & (MediaSupportType.Video | MediaSupportType.Movies | MediaSupportType.TVShows)) != 0;
            bool isMusic = (mediaSupportType & MediaSupportType.Music) != 0;
            return source.Where(f => (isPicture && f.MediaKind == MediaKind.Picture) || (isVideo && f.MediaKind == MediaKind.Video) || (isMusic && f.MediaKind == MediaKind.Music));
        }

        /// <summary>
        /// The data types a client asks for use the bits of MediaKind_Picture, MediaKind_Video and
        /// MediaKind_Audio (higher bits such as 256 say other things and are not kinds). With no
        /// kind bit set every file is kept.
        /// </summary>
        private IQueryable<File> FilterByDlnaDataType(IQueryable<File> source, int dlnaDataType)
        {
            // Only the three kind bits survive the mask, so a value of 256 alone masks to None and
            // returns the source unfiltered.
            var mediaSupportType = (MediaSupportType)dlnaDataType & (MediaSupportType.MediaKind_Picture | MediaSupportType.MediaKind_Video | MediaSupportType.MediaKind_Audio);
            return (mediaSupportType == MediaSupportType.None) ? source : FilterByMediaSupportType(source, mediaSupportType);
        }

        private IEnumerable<File> FilterByDlnaDataType(IEnumerable<File> files, int dlnaDataType)
        {
            // The in-memory files are wrapped with AsQueryable, so the same predicate runs with
            // LINQ to Objects; nothing is filtered until the result is enumerated.
            return FilterByDlnaDataType(files.AsQueryable(), dlnaDataType);
        }

        /// <summary>
        /// All files of the library that are neither a movie nor an episode of a TV show.
        /// </summary>
        private IQueryable<File> ExcludeMoviesAndTVShow(MediaLibrary mediaLibrary)
        {
            // The Any inside Where becomes a correlated subquery, so a file with even one
            // MovieAndTVShowFile row is left out, whatever its season and episode.
            return mediaLibrary.Entities.File.Where(f => !mediaLibrary.Entities.MovieAndTVShowFile.Any(mf => mf.FKFile == f.PKFile));
        }

        /// <summary>
        /// The movies of the library that pass the default filter: files linked to a movie or show
        /// with neither a season nor an episode. The passed source is ignored, because the file
        /// set of the other folders has movies and TV shows taken out.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "source")]
        private IQueryable<File> GetMovies(MediaLibrary mediaLibrary, IQueryable<File> source)
        {
            // Season and Episode count as missing when null or empty. Because Any tests each link
            // row, a file with one row lacking both and another row with a season matches here and
            // in GetTVShows.
            return FilterFilesDefault(mediaLibrary.Entities.File).Where(f => mediaLibrary.Entities.MovieAndTVShowFile.Any(mf => mf.FKFile == f.PKFile && (mf.Season == null || mf.Season == "") && (mf.Episode == null || mf.Episode == "")));
        }

        /// <summary>
        /// The TV show episodes of the library that pass the default filter: files linked to a show
        /// with a season or an episode. The passed source is ignored, as for GetMovies.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "source")]
        private IQueryable<File> GetTVShows(MediaLibrary mediaLibrary, IQueryable<File> source)
        {
            // This is the exact opposite test per link row: a row with a season, an episode or
            // both makes the file an episode.
            return FilterFilesDefault(mediaLibrary.Entities.File).Where(f => mediaLibrary.Entities.MovieAndTVShowFile.Any(mf => mf.FKFile == f.PKFile && ((mf.Season != null && mf.Season != "") || (mf.Episode != null && mf.Episode != ""))));
        }
        #endregion

        #region filter by parent folder name

        private IQueryable<File> FilterFilesByParentFolder(MediaLibrary mediaLibrary, IQueryable<File> source, string parentFolderName, MediaSupportType mediaSupportType)
        {
            // The SelectMany with the key test in Where acts as an inner join of folders to their
            // drives, and drives with a null or empty name are dropped, so their folders can never
            // match.
            var drivesAndFolder = mediaLibrary.Entities.Folder.SelectMany(fo => mediaLibrary.Entities.Drive, (fo, drive) => new { fo = fo, drive = drive })
                                                       .Where(h => h.drive.PKDrive == h.fo.FKDrive && h.drive.DriveName != null && h.drive.DriveName.Length > 0)
                                                       .Select(h => new { PKFolder = h.fo.PKFolder, FolderName = h.fo.FolderName, DriveName = h.drive.DriveName });

            // AsEnumerable moves the rest into memory because LastFolderSection is a .NET method
            // the database cannot run. The drive name is joined directly in front of the folder
            // name, and the section is compared with ordinal, case-sensitive string equality. The
            // sequence is not materialized here; it is read when the returned query runs.
            IEnumerable<long> folderPKsWithMatchingLastSection = drivesAndFolder.AsEnumerable().Where(fo => LastFolderSection(fo.DriveName + fo.FolderName) == parentFolderName).Select(fo => fo.PKFolder);

            // The media kind filter comes first, then the folder match, and results are sorted by
            // file name.
            return FilterByMediaSupportType(source, mediaSupportType).Where(f => folderPKsWithMatchingLastSection.Contains( f.FKFolder) ).OrderBy(f => f.FileName);
        }

        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "source")]
        private IQueryable<File> FilterMovieFilesByParentFolder(MediaLibrary mediaLibrary, IQueryable<File> source, string parentFolderName, MediaSupportType mediaSupportType)
        {
            // The source parameter is not read: the candidates are the movies from GetMovies,
            // which already pass the default filter, and the folder match below repeats the steps
            // of FilterFilesByParentFolder.
            var movieFiles = GetMovies(mediaLibrary, null);

            var drivesAndFolder = mediaLibrary.Entities.Folder.SelectMany(fo => mediaLibrary.Entities.Drive, (fo, drive) => new { fo = fo, drive = drive })
                                                       .Where(h => h.drive.PKDrive == h.fo.FKDrive && h.drive.DriveName != null && h.drive.DriveName.Length > 0)
                                                       .Select(h => new { PKFolder = h.fo.PKFolder, FolderName = h.fo.FolderName, DriveName = h.drive.DriveName });

            IEnumerable<long> folderPKsWithMatchingLastSection = drivesAndFolder.AsEnumerable().Where(fo => LastFolderSection(fo.DriveName + fo.FolderName) == parentFolderName).Select(fo => fo.PKFolder);

            return FilterByMediaSupportType(movieFiles, mediaSupportType).Where(f => folderPKsWithMatchingLastSection.Contains(f.FKFolder)).OrderBy(f => f.FileName);
        }

        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "source")]
        private IQueryable<File> FilterTVShowsFilesByParentFolder(MediaLibrary mediaLibrary, IQueryable<File> source, string parentFolderName, MediaSupportType mediaSupportType)
        {
            // Here movieFiles holds the TV show episodes from GetTVShows; the rest matches
            // FilterMovieFilesByParentFolder step for step.
            var movieFiles = GetTVShows(mediaLibrary, null);

            var drivesAndFolder = mediaLibrary.Entities.Folder.SelectMany(fo => mediaLibrary.Entities.Drive, (fo, drive) => new { fo = fo, drive = drive })
                                                       .Where(h => h.drive.PKDrive == h.fo.FKDrive && h.drive.DriveName != null && h.drive.DriveName.Length > 0)
                                                       .Select(h => new { PKFolder = h.fo.PKFolder, FolderName = h.fo.FolderName, DriveName = h.drive.DriveName });

            IEnumerable<long> folderPKsWithMatchingLastSection = drivesAndFolder.AsEnumerable().Where(fo => LastFolderSection(fo.DriveName + fo.FolderName) == parentFolderName).Select(fo => fo.PKFolder);

            return FilterByMediaSupportType(movieFiles, mediaSupportType).Where(f => folderPKsWithMatchingLastSection.Contains(f.FKFolder)).OrderBy(f => f.FileName);
        }
#endregion

        #region 整頓

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private LibraryAdapter LibraryAdapter {
            // Each access reads the current local library again. When none is set it throws
            // InvalidOperationException, so construction fails at AddLibraryChangedEvents.
            get {
                var lib = Ellemex.MediaLibrary.MediaLibraries.LocalLibrary;
                if (lib == null) throw new InvalidOperationException("LibraryAdapter");
                return lib;
            }
        }


        private Dictionary<Uri, FuncFilesFilterQuery> folderUriFuncFilterQuery = new Dictionary<Uri, FuncFilesFilterQuery>();
        private Dictionary<Uri, FuncSearch> folderUriFuncSearchDic = new Dictionary<Uri, FuncSearch>();

        private Dictionary<Uri, FuncGetUris> dictSubFolderSearchUris = new Dictionary<Uri, FuncGetUris>();
        private Dictionary<Uri, GroupFilesForSubfolder> dictGroupFilesQuery = new Dictionary<Uri,GroupFilesForSubfolder>();


        /// <summary>
        /// ConcurrentDictionary lets several threads read and write these maps without an outside
        /// lock, unlike the plain dictionaries above.
        /// </summary>
        private ConcurrentDictionary<Uri, RememberedFilePKs> dictRememberedFilePKs = new ConcurrentDictionary<Uri, RememberedFilePKs>();
        private ConcurrentDictionary<Uri, RememberedFolderUris> dictRememberedFolderUris = new ConcurrentDictionary<Uri, RememberedFolderUris>();
        private TimeSpan MaximumTimeSinceLastBrowsingForUpdateCheck = TimeSpan.MaxValue;

        private Dictionary<Uri, TemporaryItem> dictTemporaryItems = new Dictionary<Uri, TemporaryItem>();
        private object lockTemporaryItems = new object();
        private long tempItemsCounter = 1;
        private TimeSpan timeToWaitBetweenChecks = TimeSpan.FromMilliseconds(50);

        #endregion

        #region "update server content"

        /// <summary>
        /// Starts as None in the constructor and changes only in UpdateServerContentSetting, so no
        /// media kind is served before settings are first loaded.
        /// </summary>
        private MediaSupportType MediaSupport { get; set; }

        [SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase")]
        public UPnPDataProvider()
        {
            MediaSupport = MediaSupportType.None;
            // The Timer constructor with only a callback never fires by itself; it waits until
            // TriggerCheckForUpdates calls Change. It is made before the library subscription so a
            // change event raised at once finds a timer.
            timerCheckForUpdates = new Timer((o) => { CheckForFolderUpdates(); });
            AddLibraryChangedEvents();
            InitializeSearchFolders();
            // Settings events are hooked last; MediaSupport stays None until SettingsLoaded or
            // SettingsSaving arrives.
            Elnolin.Plugins.DLNA.Properties.Settings.Default.SettingsLoaded += new SettingsLoadedEventHandler(MediaServerSettingsLoaded);
            Elnolin.Plugins.DLNA.Properties.Settings.Default.SettingsSaving += new SettingsSavingEventHandler(MediaServerSettingsChanged);
        }

        /// <summary>
        /// Enum ToString gives the member name, lowercased with invariant rules, so these hold
        /// "music", "picture" and "video" in every culture.
        /// </summary>
        private readonly string MediaKind_Music = MediaKind.Music.ToString().ToLowerInvariant();
        private readonly string MediaKind_Picture = MediaKind.Picture.ToString().ToLowerInvariant();
        private readonly string MediaKind_Video = MediaKind.Video.ToString().ToLowerInvariant();

        private object lockCheckForUpdates = new object();
        /// <summary>
        /// Created unset; only Dispose sets it, and it stays set because it is never reset.
        /// </summary>
        private ManualResetEventSlim stopCheckForUpdates = new ManualResetEventSlim(false);

        private void UpdateServerContentSetting()
        {
            MediaSupportType oldSupport = MediaSupport;

            // The flags are built up in a long and cast once. For example, with only photos and
            // music selected the result is MediaKind_Picture | MediaKind_Audio.
            long mediaSupport = 0;

            if (Elnolin.Plugins.DLNA.Properties.Settings.Default.IsPhotoSelected)
                mediaSupport |= (long)MediaSupportType.MediaKind_Picture;
            if (Elnolin.Plugins.DLNA.Properties.Settings.Default.IsVideoSelected)
                mediaSupport |= (long)MediaSupportType.MediaKind_Video;
            if (Elnolin.Plugins.DLNA.Properties.Settings.Default.IsMoviesSelected)
                mediaSupport |= (long)MediaSupportType.Media_Subtype_Movie;
            if (Elnolin.Plugins.DLNA.Properties.Settings.Default.IsTVShowsSelected)
                mediaSupport |= (long)MediaSupportType.Media_Subtype_TVShow;
            if (Elnolin.Plugins.DLNA.Properties.Settings.Default.IsMusicSelected)
                mediaSupport |= (long)MediaSupportType.MediaKind_Audio;

            MediaSupport = (MediaSupportType)mediaSupport;

            // Only a real change starts a check, so saving settings with the same choices does
            // not. A first load with any kind selected differs from None and starts one.
            if (oldSupport != MediaSupport)
                TriggerCheckForUpdates();


        }

        /// <summary>
        /// A change in the library starts a check of the browsed folders.
        /// </summary>
        private void AddLibraryChangedEvents()
        {
            LibraryAdapter.LibraryChanged += LibraryChanged;
        }

        private void LibraryChanged(object sender, EventArgs e)
        {
            TriggerCheckForUpdates();
        }

        private void MediaServerSettingsLoaded(object sender, SettingsLoadedEventArgs e)
        {
            UpdateServerContentSetting();
        }

        private void MediaServerSettingsChanged(object sender, CancelEventArgs e)
        {
            UpdateServerContentSetting();
        }

        /// <summary>
        /// Runs one check of the browsed folders now, on the timer's thread. After Dispose it does
        /// nothing.
        /// </summary>
        private void TriggerCheckForUpdates()
        {
            lock (lockCheckForUpdates)
            {
                if (!isDisposed)
                {
                    // A zero due time with an infinite period runs the callback once, at once, on
                    // a thread-pool thread. A call made while a check is running starts another
                    // callback, which may run alongside it. The isDisposed test under the lock
                    // prevents a Change on a disposed timer, which would throw
                    // ObjectDisposedException.
                    timerCheckForUpdates.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
                }
            }
        }

        /// <summary>
        /// Stops a running check at its next step, stops the timer, the settings and library events.
        /// Later browses get empty lists.
        /// </summary>
        public void Dispose()
        {
            // This is the same lock as TriggerCheckForUpdates, so a trigger either finishes before
            // the flag is set or sees it and does nothing. A second Dispose returns here.
            lock (lockCheckForUpdates)
            {
                if (isDisposed)
                {
                    return;
                }
                isDisposed = true;
                // The stop event is set before the timer goes, so a callback already running can
                // see it. Timer.Dispose without arguments does not wait for that callback to end.
                stopCheckForUpdates.Set();
                timerCheckForUpdates.Dispose();
            }
            // A new delegate instance still removes the handler, because delegates compare equal
            // when target and method match.
            Elnolin.Plugins.DLNA.Properties.Settings.Default.SettingsLoaded -= new SettingsLoadedEventHandler(MediaServerSettingsLoaded);
            Elnolin.Plugins.DLNA.Properties.Settings.Default.SettingsSaving -= new SettingsSavingEventHandler(MediaServerSettingsChanged);
            LibraryAdapter.LibraryChanged -= LibraryChanged;
        }

        #endregion
    }
}
