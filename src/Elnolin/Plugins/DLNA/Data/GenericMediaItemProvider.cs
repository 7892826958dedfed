using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Nero.Framework.MediaLibrary;
using Nero.MediaLibrary;
using System.Data.Objects;
using System.Globalization;
using System.Diagnostics;
using System.Windows.Threading;

namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// Provides generic media items from the media library
    /// </summary>
    public class GenericMediaItemProvider : IGenericMediaItemProvider
    {
        /// <summary>
        /// The req data's table
        /// </summary>
        private enum TableName
        {
            /// <summary>
            /// Names are matched case-insensitively against the token after FROM in the query.
            /// Unknown is the no-match result.
            /// </summary>
            Unknown = 0,
            File,
            Folder,
            Playlist,
            PlaylistFile
        };

        private LibraryAdapter libraryAdapter;

        /// <summary>
        /// Gets the library adapter.
        /// </summary>
        /// <value>The library adapter.</value>
        public LibraryAdapter LibraryAdapter
        {
            get
            {
                return this.libraryAdapter;
            }

            private set
            {
                if (value != this.libraryAdapter)
                {
                    this.libraryAdapter = value;
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericMediaItemProvider"/> class.
        /// </summary>
        public GenericMediaItemProvider()
            : this(MediaLibraries.LocalLibrary)
        {
        }

        /// <summary>
        /// Maps each table to its loader. The map is filled once by LoadTableFuncDic.
        /// </summary>
        private IDictionary<TableName, Func<string, ObjectParameter[], IList<IGenericMediaItem>>> tableFuncDic
            = new Dictionary<TableName, Func<string, ObjectParameter[], IList<IGenericMediaItem>>>();

        private bool isLoaded = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericMediaItemProvider"/> class.
        /// </summary>
        /// <param name="library">The library.</param>
        public GenericMediaItemProvider(LibraryAdapter library)
        {
            // The property is assigned before the null check, as in DBDataRecordProvider.
            this.LibraryAdapter = library;
            if (null == this.LibraryAdapter)
            {
                throw new ArgumentNullException("library");
            }

            LoadTableFuncDic();
        }

        private void LoadTableFuncDic()
        {
            // Repeat calls do nothing once the map has been filled.
            if (isLoaded)
            {
                return;
            }

            tableFuncDic.Clear();
            tableFuncDic.Add(TableName.File, GetFile);
            tableFuncDic.Add(TableName.Folder, GetFolder);
            tableFuncDic.Add(TableName.Playlist, GetPlaylist);
            tableFuncDic.Add(TableName.PlaylistFile, GetPlaylistFile);

            isLoaded = true;
        }

        /// <summary>
        /// Searches Generdic items in the database
        /// </summary>
        /// <param name="queryString">A valid query string in Entity SQL.</param>
        /// <param name="parameters">The ObjectParameter[] object that represents a list of parameters to use for the query.This parameter is optional.</param>
        /// <returns>List of records matching the specified criteria</returns>
        public IList<IGenericMediaItem> Search(string queryString, params ObjectParameter[] parameters)
        {
            // A null queryString fails inside GetTableName, on ToUpperInvariant, before any
            // loader's null check runs.
            TableName tableName = GetTableName(queryString);
            if ((tableName == TableName.Unknown) || !this.tableFuncDic.ContainsKey(tableName))
            {
                // An unrecognised table gives an empty list, never null.
                return new List<IGenericMediaItem>();
            }

            Func<string, ObjectParameter[], IList<IGenericMediaItem>> func = this.tableFuncDic[tableName];
            return func(queryString, parameters);
        }

        /// <summary>
        /// Gets the file.
        /// </summary>
        /// <param name="sql">The SQL including the proper "Select" elements,add including "From" "Where".</param>
        /// <param name="parameters">The ObjectParameter[] object that represents a list of parameters to use for the query.This parameter is optional.</param>
        /// <returns>List of files matching the specified criteria</returns>
        /// <exception cref="System.ArgumentNullException">sql is null or empty.</exception>
        /// <exception cref="T:System.InvalidOperationException">An error occurred executing the query.</exception>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private IList<IGenericMediaItem> GetFile(string sql, params ObjectParameter[] parameters)
        {
            if (string.IsNullOrEmpty(sql))
            {
                throw new ArgumentNullException("sql");
            }

            // Starts as an empty array, so a swallowed query error still returns an empty list and
            // not null.
            IList<IGenericMediaItem> mediaItemsEnumberable = new IGenericMediaItem[0];
            this.LibraryAdapter.Invoke(
                (MediaLibrary medialLibrary) =>
                {
                    try
                    {
                        IEnumerable<File> files = medialLibrary.Entities.CreateQuery<File>(sql, parameters);
                        // Each file shares this provider's adapter. ToList runs the query inside
                        // the Invoke callback.
                        mediaItemsEnumberable = files.Select(file => (IGenericMediaItem)new GenericFile(file, this.LibraryAdapter)).ToList();
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning(string.Format(CultureInfo.InvariantCulture, " -- DLNA -- Execute sql:{0} , occure error:{1}", sql, ex.Message));
                    }
                },
                DispatcherPriority.Normal);
            return mediaItemsEnumberable;
        }

        /// <summary>
        /// Gets the folder.
        /// </summary>
        /// <param name="sql">The SQL including the proper "Select" elements,add including "From" "Where".</param>
        /// <param name="parameters">The ObjectParameter[] object that represents a list of parameters to use for the query.This parameter is optional.</param>
        /// <returns>List of folder matching the specified criteria</returns>
        /// <exception cref="System.ArgumentNullException">sql is null or empty.</exception>
        private IList<IGenericMediaItem> GetFolder(string sql, params ObjectParameter[] parameters)
        {
            if (string.IsNullOrEmpty(sql))
            {
                throw new ArgumentNullException("sql");
            }

            // Unlike GetFile, there is no catch here, and the result stays null if the delegate
            // does not complete.
            IList<IGenericMediaItem> mediaItemsEnumberable = null;
            this.LibraryAdapter.Invoke(
                (MediaLibrary medialLibrary) =>
                {
                    IEnumerable<Folder> folderInformers = medialLibrary.Entities.CreateQuery<Folder>(sql, parameters);
                    // DriveName and FolderName are joined with no separator. The joined string
                    // must parse as an absolute URI, or the Uri constructor throws.
                    mediaItemsEnumberable = folderInformers.Select(folder => (IGenericMediaItem)new GenericFolder(new Uri(string.Format(CultureInfo.InvariantCulture, "{0}{1}", folder.Drive.DriveName, folder.FolderName)))).ToList();
                },
                DispatcherPriority.Normal);
            return mediaItemsEnumberable;
        }

        /// <summary>
        /// Gets the playlist.
        /// </summary>
        /// <param name="sql">The SQL including the proper "Select" elements,add including "From" "Where".</param>
        /// <param name="parameters">The ObjectParameter[] object that represents a list of parameters to use for the query.This parameter is optional.</param>
        /// <returns>List of playlist matching the specified criteria</returns>
        /// <exception cref="System.ArgumentNullException">sql is null or empty.</exception>
        private IList<IGenericMediaItem> GetPlaylist(string sql, params ObjectParameter[] parameters)
        {
            if (string.IsNullOrEmpty(sql))
            {
                throw new ArgumentNullException("sql");
            }

            IList<IGenericMediaItem> mediaItemsEnumberable = null;
            this.LibraryAdapter.Invoke(
                (MediaLibrary medialLibrary) =>
                {
                    IEnumerable<Playlist> playlists = medialLibrary.Entities.CreateQuery<Playlist>(sql, parameters);
                    // The one-argument GenericPlaylist constructor takes its adapter from the
                    // current thread, which here is the thread running the Invoke callback.
                    mediaItemsEnumberable = playlists.Select(item => (IGenericMediaItem)new GenericPlaylist(item)).ToList();
                },
                DispatcherPriority.Normal);
            return mediaItemsEnumberable;
        }

        /// <summary>
        /// Gets the playlist file.
        /// </summary>
        /// <param name="queryString">The SQL including the proper "Select" elements,add including "From" "Where".</param>
        /// <param name="parameters">The ObjectParameter[] object that represents a list of parameters to use for the query.This parameter is optional.</param>
        /// <returns>List of playlist file matching the specified criteria</returns>
        /// <exception cref="System.ArgumentNullException">sql is null or empty.</exception>
        private IList<IGenericMediaItem> GetPlaylistFile(string queryString, params ObjectParameter[] parameters)
        {
            if (string.IsNullOrEmpty(queryString))
            {
                throw new ArgumentNullException("queryString");
            }

            IList<IGenericMediaItem> mediaItemsEnumberable = new List<IGenericMediaItem>();
            this.LibraryAdapter.Invoke(
                (MediaLibrary medialLibrary) =>
                {
                    IEnumerable<PlaylistFile> playlistFiles = medialLibrary.Entities.CreateQuery<PlaylistFile>(queryString, parameters);
                    // GenericPlaylistFile reaches the GenericFile constructor that reads the
                    // adapter from the current thread and rethrows on failure.
                    mediaItemsEnumberable = playlistFiles.Select(item => (IGenericMediaItem)new GenericPlaylistFile(item)).ToList();
                },
                DispatcherPriority.Normal);
            return mediaItemsEnumberable;
        }

        private static TableName GetTableName(string sql)
        {
            // Brackets become spaces so quoted names match. For example, "select value f from
            // [File] as f" yields the tokens SELECT, VALUE, F, FROM, FILE, AS, F.
            sql = sql.ToUpperInvariant().Replace('[', ' ').Replace(']', ' ').Trim();
            string[] tableValues = sql.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string tableNameString = string.Empty;
            for (int i = 0; i < tableValues.Length; i++)
            {
                // Only the first FROM counts. A qualified name such as "X.FILE" does not parse and
                // gives Unknown.
                if (tableValues[i] == "FROM")
                {
                    // A FROM with nothing after it gives Unknown.
                    if (i + 1 > tableValues.Length - 1)
                    {
                        break;
                    }

                    tableNameString = tableValues[i + 1];
                    break;
                }
            }

            TableName tableName = TableName.Unknown;
            if (string.IsNullOrEmpty(tableNameString))
            {
                return tableName;
            }

            try
            {
                // Enum.Parse also accepts numeric strings, so a token of "2" maps to Folder. A
                // non-matching name throws ArgumentException, which leaves Unknown.
                tableName = (TableName)Enum.Parse(typeof(TableName), tableNameString, true);
            }
            catch (ArgumentException)
            {
            }

            return tableName;
        }
    }
}
