using System;
using System.Collections.Generic;
using System.Data.Common;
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
    /// DBDataRecordProvider
    /// </summary>
    public class DBDataRecordProvider : IDBDataRecordProvider
    {
        /// <summary>
        /// Gets the library adapter.
        /// </summary>
        /// <value>The library adapter.</value>
        public LibraryAdapter LibraryAdapter { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DBDataRecordProvider"/> class.
        /// </summary>
        public DBDataRecordProvider()
            : this(MediaLibraries.LocalLibrary)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DBDataRecordProvider"/> class.
        /// </summary>
        /// <param name="library">The library.</param>
        public DBDataRecordProvider(LibraryAdapter library)
        {
            // The property is assigned before the null check, so a null library throws here
            // instead of at the first Search.
            this.LibraryAdapter = library;
            if (null == this.LibraryAdapter)
            {
                throw new ArgumentNullException("library");
            }
        }

        /// <summary>
        /// Searches playback objects in the database
        /// </summary>
        /// <param name="queryString">A valid query string in Entity SQL.</param>
        /// <param name="parameters">The ObjectParameter[] object that represents a list of parameters to use for the query.This parameter is optional.</param>
        /// <returns>
        /// List of records matching the specified criteria
        /// </returns>
        /// <exception cref="System.ArgumentNullException">queryString</exception>
        /// <exception cref="T:System.InvalidOperationException">An error occurred executing the query.</exception>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public IList<DbDataRecord> Search(string queryString, params ObjectParameter[] parameters)
        {
            // An empty string is rejected the same way as null, and both raise
            // ArgumentNullException.
            if (string.IsNullOrEmpty(queryString))
            {
                throw new ArgumentNullException("queryString");
            }

            IList<DbDataRecord> records = null;
            // The query runs inside LibraryAdapter.Invoke at Normal priority. The delegate writes
            // to the captured records variable, which is read only after Invoke returns.
            this.LibraryAdapter.Invoke(
                (MediaLibrary medialLibrary) =>
                {
                    // Any query failure is logged as a warning and swallowed, so callers see no
                    // exception from the query itself.
                    try
                    {
                        // ToList forces the query to run inside the Invoke callback, so no lazy
                        // enumeration happens outside it.
                        records = medialLibrary.Entities.CreateQuery<DbDataRecord>(queryString, parameters).ToList();
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning(string.Format(CultureInfo.InvariantCulture, " -- DLNA -- Execute sql:{0} , occure error:{1}", queryString, ex.Message));
                    }
                },
                DispatcherPriority.Normal);
            // Null means the query failed. An empty list means it ran and matched nothing.
            return records;
        }
    }
}
